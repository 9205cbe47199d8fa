/*
 * A StreamWriter for trace logs that writes a banner about the process, machine and client build
 * as soon as it is built, and a finish time from its finalizer. Both constructors turn on
 * AutoFlush before the banner is written. The banner and the footer each take a lock on the
 * instance.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace InterSystems.Data.IRISClient
{
  class ISCStreamWriter : StreamWriter
  {
    /// <summary>
    /// A single line feed. Each entry puts it first, so entries start a new line rather than ending
    /// one.
    /// </summary>
    static String ls = Convert.ToString((char)10);

    internal ISCStreamWriter(Stream output)
      : base(output)
    {
      // Set before dumpHeader so each banner line reaches the stream as it is written.
      AutoFlush = true;
      dumpHeader();
    }

    internal ISCStreamWriter(Stream stream, Encoding encoding): base(stream, encoding, 1024)
    {
      AutoFlush = true;
      dumpHeader();
    }

    ~ISCStreamWriter()
    {
      // The finalizer runs on the garbage collector's thread at an unknown time, possibly after
      // the writer was closed, which dumpFooter checks for.
      dumpFooter();
    }

    void dumpHeader()
    {
      lock (this)
			{
      Write(ls + "=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-");
      Write(ls + "\tStarted At:\t" + DateTime.Now.ToString("MMMM dd, yyyy h:mm:ss.ffffff tt"));
      Write(ls + "\tDefault Encoding:\t" + Encoding.Default.WebName + "\t\tCodePage:\t" + Encoding.Default.CodePage);
      Write(ls + "\tUser Name:\t" + MachineInfo.userName);
      Write(ls + "\tMachine Name:\t" + MachineInfo.hostName);
      Write(ls + "\tProvider Name:\t" + VersionInfo.IRISProvider);
      Write(ls + "\tProvider File Name:\t" + VersionInfo.IRISProviderFile);
      Write(ls + "\tProvider Path:\t" + VersionInfo.ProviderPath);
      Write(ls + "\tExecutable Name:\t" + MachineInfo.exeName);
      Write(ls + "\tExecutable Path:\t" + VersionInfo.ExePath);
      Write(ls + "\tClient Version:\t" + VersionInfo.ClientVersion);
      Write(ls + "\tCompiled At:\t" + VersionInfo.CompiledDate);
      Write(ls + "\tBuilt for Dot Net Version:\t" + VersionInfo.DotNetVersion);
      Write(ls + "\tRunning on OS Dot Net Version:\t" + MachineInfo.osDotNetVersion);
      Write(ls + "\tOS Architecture:\t" + MachineInfo.osArch);
      Write(ls + "\tOS Version:\t " + Environment.OSVersion.ToString());
      Write(ls + "\tNumber of Processors:\t" + MachineInfo.osProcessors);
      Write(ls + "\tProcess ID:\t" + Process.GetCurrentProcess().Id);
      Write(ls + "\tClient IP Addresses:\t");
      // Writes one indented line per client address. An empty array adds no lines after the label.
      for (int i = 0; i < MachineInfo.ipAddressArray.Length; i++)
      {
        Write(ls + "\t\t\t\t" + MachineInfo.ipAddressArray[i]);
      }
      Write(ls + "=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-=-" + ls + ls);
      Flush();
			}
    }

    void dumpFooter()
    {
			lock (this)
			{
      // If the stream is closed, the footer is appended through a new FileStream opened by the
      // base stream's file name. The cast requires the base stream to be a FileStream.
      if (!BaseStream.CanWrite)
      {
        StreamWriter sw = new StreamWriter(new FileStream(((FileStream)BaseStream).Name,			FileMode.Append, FileAccess.Write, FileShare.ReadWrite),
                  Encoding.Default);
        sw.Write(ls + "\tFinished At:\t" + DateTime.Now.ToString("MMMM dd, yyyy h:mm:ss.ffffff tt") + ls);
        sw.Close();
      }
      else
      {
        Write(ls + "\tFinished At:\t" + DateTime.Now.ToString("MMMM dd, yyyy h:mm:ss.ffffff tt") + ls);
      }
			}
    }


  }
}
