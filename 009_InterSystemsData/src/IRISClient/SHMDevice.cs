/*
 * Moves wire bytes through a native shared-memory channel instead of a socket. On every call it
 * picks the 64-bit or 32-bit native library by pointer size. XDEVshmExist checks that the library
 * is present and puts its folder on PATH. Connect then initializes and connects the channel, and
 * only a zero status marks it open. One SharedMemoryStream serves as input, output and GetStream
 * result, and it forwards Read and Write to this device, which calls the native read or write.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace InterSystems.Data.IRISClient
{
  internal class SHMDevice : Device
  {
    /// <summary>
    /// Each native entry point has two imports: the plain one for 64-bit processes and a *32 one,
    /// bound by EntryPoint to the 32-bit library with the Cdecl convention.
    /// </summary>
    [DllImport("xdevshm.dll")]
    public static extern short SharedMemory_Initialize(ref IntPtr pSharedMemory, uint xdev_id);
    [DllImport("xdevshm32.dll", EntryPoint = "SharedMemory_Initialize", CallingConvention = CallingConvention.Cdecl)]
    public static extern short SharedMemory_Initialize32(ref IntPtr pSharedMemory, uint xdev_id);

    [DllImport("xdevshm.dll")]
    public static extern short SharedMemory_InitializeWithName(ref IntPtr pSharedMemory, uint xdev_id, String name);
    [DllImport("xdevshm32.dll", EntryPoint = "SharedMemory_InitializeWithName", CallingConvention = CallingConvention.Cdecl)]
    public static extern short SharedMemory_InitializeWithName32(ref IntPtr pSharedMemory, uint xdev_id, String name);

    [DllImport("xdevshm.dll")]
    public static extern short SharedMemory_Connect(IntPtr pSharedMemory, uint flag, int timeout, ref int error);
    [DllImport("xdevshm32.dll", EntryPoint = "SharedMemory_Connect", CallingConvention = CallingConvention.Cdecl)]
    public static extern short SharedMemory_Connect32(IntPtr pSharedMemory, uint flag, int timeout, ref int error);

    [DllImport("xdevshm.dll")]
    public static extern short SharedMemory_ReadOffset(IntPtr pSharedMemory, byte[] buffer, int offset, ref int length, ref int error);
    [DllImport("xdevshm32.dll", EntryPoint = "SharedMemory_ReadOffset", CallingConvention = CallingConvention.Cdecl)]
    public static extern short SharedMemory_ReadOffset32(IntPtr pSharedMemory, byte[] buffer, int offset, ref int length, ref int error);

    [DllImport("xdevshm.dll")]
    public static extern short SharedMemory_WriteOffset(IntPtr pSharedMemory, byte[] buffer, int length, int offset, ref int error);
    [DllImport("xdevshm32.dll", EntryPoint = "SharedMemory_WriteOffset", CallingConvention = CallingConvention.Cdecl)]
    public static extern short SharedMemory_WriteOffset32(IntPtr pSharedMemory, byte[] buffer, int length, int offset, ref int error);

    [DllImport("xdevshm.dll")]
    public static extern short SharedMemory_Close(IntPtr pSharedMemory);
    [DllImport("xdevshm32.dll", EntryPoint = "SharedMemory_Close", CallingConvention = CallingConvention.Cdecl)]
    public static extern short SharedMemory_Close32(IntPtr pSharedMemory);

    /// <summary>
    /// sDir is concatenated directly, so it must end with a path separator; the library is looked
    /// for under its bin folder. When the library is found and sDir is not yet in PATH, sDir plus
    /// bin is appended to this process's PATH so the DllImport lookups can load it.
    /// </summary>
    public static bool XDEVshmExist(string sDir)
    {
      bool bExist;
      if (IntPtr.Size == 8)
        bExist = File.Exists(sDir + "bin\\XDEVshm.dll");
      else
        bExist = File.Exists(sDir + "bin\\XDEVshm32.dll");

      if (bExist)
      {
        string path = System.Environment.GetEnvironmentVariable("PATH");
        if (path.IndexOf(sDir) == -1)
          System.Environment.SetEnvironmentVariable("PATH", path + ";" + sDir + "bin\\");
      }

      return bExist;
    }

    //Channel SHM
    private IntPtr m_pSharedMemory = IntPtr.Zero;
    bool m_bIs64;
    bool m_bOpen;
    SharedMemoryStream m_Stream;
    internal SHMDevice(IRISADOConnection conn):base(conn)
    {
      m_bIs64 = IntPtr.Size == 8;
      m_Stream = new SharedMemoryStream(this);
      internalStream = m_Stream;
      ConnectionInfo = conn.ConnectionInfo;
    }

    /// <summary>
    /// Returns the native status, where zero means initialized and connected. The error value from
    /// the connect call is not returned. An empty iName selects the unnamed initializer. The
    /// connect timeout is the same 12 that ReceiveTimeout reports.
    /// </summary>
    internal int Connect(UInt32 iJobNumber, UInt32 iFlag, string iName="")
    {
      int error = 0;
      short err;
      if (m_bIs64)
      {
        if (iName == "")
          err = SharedMemory_Initialize(ref m_pSharedMemory, iJobNumber);
        else
          err = SharedMemory_InitializeWithName(ref m_pSharedMemory, iJobNumber, iName);
        if (err == 0)
          err = SharedMemory_Connect(m_pSharedMemory, iFlag, 12, ref error);
      }
      else
      {
        if (iName == "")
          err = SharedMemory_Initialize32(ref m_pSharedMemory, iJobNumber);
        else
          err = SharedMemory_InitializeWithName32(ref m_pSharedMemory, iJobNumber, iName);
        if (err == 0)
          err = SharedMemory_Connect32(m_pSharedMemory, iFlag, 12, ref error);
      }
      if (err == 0)
        m_bOpen = true;

      return err;
    }

    /// <summary>
    /// The value is fixed and the setter ignores assignments, so receive timeouts configured for
    /// sockets have no effect here.
    /// </summary>
    internal override int ReceiveTimeout
    {
      get
      {
        return 12;
      }
      set
      {
      }
    }

    internal Stream GetStream()
    {
      return m_Stream;
    }

    internal Stream outputStream
    {
      get
      {
        return m_Stream;
      }
    }

    internal Stream inputStream
    {
      get
      {
        return m_Stream;
      }
    }

    /// <summary>
    /// Throws IRISException before any native call when offset + count exceeds the buffer. While
    /// the channel is not open the write is skipped. A nonzero native code is logged with its error
    /// value and thrown as an IOException, a type OutStream.send handles as a communication error.
    /// </summary>
    internal void Write(byte[] buffer, int offset, int count)
    {
      int err = 0;
      short code = 0;
      if (buffer.Length < offset + count)
        throw new IRISException(
            new IRISError("Shared Memory Read. Insufficient buffer length = " + buffer.Length.ToString() +
            " need " + offset.ToString() + " + " + count.ToString()));

      if (m_bOpen)
      {
        if (m_bIs64)
          code = SharedMemory_WriteOffset(m_pSharedMemory, buffer, count, offset, ref err);
        else
          code = SharedMemory_WriteOffset32(m_pSharedMemory, buffer, count, offset, ref err);

        if (code != 0)
        {
          if (ConnectionParams.logFile != null)
            ConnectionParams.logFile.logPlain("Shared Memory Write ERROR = " + err.ToString());
          throw new IOException("Shared Memory Write Error: " + code.ToString());
        }
      }
    }

    /// <summary>
    /// count is passed by reference to the native read, which sets it to the number of bytes read,
    /// and that is the return value. A native failure is logged and returns 0, as does a closed
    /// channel.
    /// </summary>
    internal int Read([In, Out] byte[] buffer, int offset, int count)
    {
      int err = 0;
      short code = 0;
      if (buffer.Length < offset + count)
        throw new IRISException(
            new IRISError("Shared Memory Read. Insufficient buffer length = " + buffer.Length.ToString() +
            " need "+offset.ToString()+" + "+count.ToString()));

      if (m_bOpen)
      {
        if (m_bIs64)
          code = SharedMemory_ReadOffset(m_pSharedMemory, buffer, offset, ref count, ref err);
        else
          code = SharedMemory_ReadOffset32(m_pSharedMemory, buffer, offset, ref count, ref err);

        if (code != 0)
        {
          if (ConnectionParams.logFile != null)
            ConnectionParams.logFile.logPlain("Shared Memory Read ERROR = " + err.ToString());

          return 0;
        }
      }
      else
      {
        count = 0;
      }

      return count;
    }

    internal override void configurePoolConn()
    {
    }

    internal override bool active
    {
      get
      {
        return m_pSharedMemory != IntPtr.Zero;
      }
    }

    /// <summary>
    /// Does nothing unless the channel is open. base.Close runs while the native channel is still
    /// open. m_bOpen is cleared before the native close, so later Read and Write calls no longer
    /// reach the handle.
    /// </summary>
    internal override void Close(bool bSendDC = true)
    {
      if (m_bOpen)
      {
        base.Close(bSendDC);
        m_bOpen = false;
        if (m_bIs64)
          SharedMemory_Close(m_pSharedMemory);
        else
          SharedMemory_Close32(m_pSharedMemory);
      }
    }
  }

  /// <summary>
  /// Derives from MemoryStream but overrides Write, Read and ReadByte to forward to the device, so
  /// those calls never touch MemoryStream's own buffer.
  /// </summary>
  class SharedMemoryStream : MemoryStream
  {
    SHMDevice m_Device;
    internal SharedMemoryStream(SHMDevice device)
    {
      m_Device = device;
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
      m_Device.Write(buffer, offset, count);
    }
    public override int Read([In, Out] byte[] buffer, int offset, int count)
    {
        return m_Device.Read(buffer, offset, count);
    }
    /// <summary>
    /// A zero-byte read, whether from end of data or a failed native read, becomes -1, the Stream
    /// end-of-stream value.
    /// </summary>
    public override int ReadByte()
    {
      byte[] buffer = new byte[1];
      if (Read(buffer, 0, 1) == 0)
        return -1;

      return buffer[0];
    }
  }
}
