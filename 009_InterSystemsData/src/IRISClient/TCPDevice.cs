/*
 * Provides the socket-based device. It opens a TcpClient to the server, can wrap it in TLS with a
 * client certificate and its own host-name check, and exposes the result as the device's
 * internalStream. The client constructor connects by endpoint when the host parses as an IP
 * address and otherwise by name, trying a default socket and then an IPv6 one. The second
 * constructor adopts an already accepted socket. Socket options come from ConnectionParams; they
 * are applied before connecting and reapplied by configurePoolConn. Receive timeouts are kept in
 * seconds on the device and in milliseconds on the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.IO;

namespace InterSystems.Data.IRISClient {

  /**
   * TCP socket device implementation.
   */
  internal class TCPDevice : Device {
    TcpClient socket;
    System.Net.Security.SslStream sslStream = null;

    // The following method is invoked by the RemoteCertificateValidationDelegate.
    public static bool ValidateServerCertificate(
          object sender,
          System.Security.Cryptography.X509Certificates.X509Certificate certificate,
          System.Security.Cryptography.X509Certificates.X509Chain chain,
          System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
      // Accepts a certificate whose only problem is a name mismatch; any chain or availability
      // error rejects it. The host name is checked separately by CompareCertName when
      // serverHostNameVerification is on.
      if ((sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateNameMismatch) != SslPolicyErrors.None)
        return false;

      return true;
    }

    /// <summary>
    /// Create TCP socket to a remote endpoint.
    /// Or create TCPDevice from a listener socket accepted.
    /// Address is used when IPEndpoint is null
    /// </summary>
    internal TCPDevice(IPEndPoint ipEndPoint, IRISADOConnection conn) : base(conn)
    {
      // When no endpoint is given, one is built only if host is an IP literal. A DNS name leaves
      // ipEndPoint null and forces the host-name connect below.
      if (ipEndPoint == null)
      {
        IPAddress ipAdd = null;
        IPAddress.TryParse(ConnectionParams.host, out ipAdd);
        if (ipAdd != null)
          ConnectionInfo.ipEndPoint = new IPEndPoint(ipAdd, ConnectionParams.port);
      }
      else
        ConnectionInfo.ipEndPoint = ipEndPoint;

      if (socket == null)
      {
        if (ConnectionInfo.ipEndPoint != null)
        {
          try
          {
            // connectionTimeout is in seconds, so 10 becomes 10000 ms. A timeout is rethrown as
            // is, while any other endpoint failure retries by host name and port.
            Connect(ConnectionInfo.ipEndPoint, ConnectionParams.connectionTimeout * 1000);
          }
          catch (System.TimeoutException) { throw; }
          catch
          {
            Connect(ConnectionParams.host, ConnectionParams.port, ConnectionParams.connectionTimeout * 1000);
          }
        }
        else
          Connect(ConnectionParams.host, ConnectionParams.port, ConnectionParams.connectionTimeout * 1000);
      }

      // Only security level 10 turns on TLS; other levels use the plain network stream.
      if (ConnectionParams.securityLevel == 10)
      {
        sslStream = new System.Net.Security.SslStream(
          socket.GetStream(),
          false,
          new RemoteCertificateValidationCallback(ValidateServerCertificate),
          null
          );
        try
        {
          // Set ClientCertificates
          X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
          store.Open(OpenFlags.ReadOnly);
          // The true argument keeps only currently valid certificates from the current user's
          // personal store that carry this application policy.
          X509CertificateCollection certs = store.Certificates.Find(X509FindType.FindByApplicationPolicy, "1.3.6.1.5.5.7.3.2", true);
          if (ConnectionParams.logFile != null)
          {
            if (certs.Count > 0)
            {
              ConnectionParams.logFile.logApi("1st Client Certificate: " + certs[0].ToString());
            }
            else
            {
              ConnectionParams.logFile.logApi("No Client Certificate! ");
            }
          }

          // The target host is empty and revocation checking is off. Name checking is left to the
          // block below, because the validation callback lets name mismatches through.
          sslStream.AuthenticateAsClient("", certs, ConnectionParams.sslProtocols, false);

          // Server Name Verification
          // https://msdn.microsoft.com/en-us/library/hh567005.aspx
          if (ConnectionParams.serverHostNameVerification)
          {
            bool verified = false;
            if (sslStream.RemoteCertificate != null)
            {
              X509Certificate2 x509cert = new X509Certificate2(sslStream.RemoteCertificate.GetRawCertData());

              // Tries the first DNS alternative name, then each parsed alternative name. Only when
              // the certificate has no alternative names does it fall back to the subject's simple
              // name.
              string certNameInfo = x509cert.GetNameInfo(X509NameType.DnsFromAlternativeName, false);

              if (CompareCertName(certNameInfo))
                verified = true;
              else
              {
                string[] names = ParseSubjectAlternativeNames(x509cert);
                if (names != null)
                {
                  foreach (string name in names)
                  {
                    if (!verified)
                      verified = CompareCertName(name);
                  }
                }
                else
                {
                  certNameInfo = x509cert.GetNameInfo(X509NameType.SimpleName, false);
                  verified = CompareCertName(certNameInfo);
                }
              }
            }

            store.Close();

            if (!verified)
              throw new System.Security.Authentication.AuthenticationException("Server Certificate failed validation!");
          }
        }
        catch (AuthenticationException e)
        {
          // The failure is written to the console, the socket is closed, and the exception is
          // rethrown.
          Console.WriteLine("Exception: {0}", e.Message);
          if (e.InnerException != null)
          {
            Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
          }
          Console.WriteLine("Authentication failed - closing the connection.");
          socket.Close();
          throw;
        }
      }

      // GetStream returns the TLS stream when one was created and the raw network stream
      // otherwise; its finalizer is suppressed.
      ConnectionInfo.ipLocalEndPoint = (IPEndPoint)socket.Client.LocalEndPoint;
      internalStream = GetStream();
      GC.SuppressFinalize(internalStream);
    }

    /// <summary>
    /// Trims whitespace and trailing dots from both names. It then matches case-insensitively
    /// against the endpoint's IP text, the host name, or a leading *. wildcard covering exactly one
    /// label. For example, *.example.com matches host db.example.com, since the text after the
    /// host's first dot equals example.com. It does not match a.b.example.com or example.com.
    /// </summary>
    private Boolean CompareCertName(string inStr)
    {
      if (inStr == null || inStr == string.Empty)
        return false;

      string certName = inStr.Trim().TrimEnd('.');
      if (certName.Length == 0)
        return false;

      string host = ConnectionParams.host == null ? string.Empty : ConnectionParams.host.Trim().TrimEnd('.');

      bool equal = false;
      if (ConnectionInfo.ipEndPoint != null &&
          string.Equals(certName, ConnectionInfo.ipEndPoint.Address.ToString(), StringComparison.OrdinalIgnoreCase))
        equal = true;
      else if (host.Length > 0 && string.Equals(certName, host, StringComparison.OrdinalIgnoreCase))
        equal = true;
      else if (certName.StartsWith("*.", StringComparison.Ordinal) && certName.Length > 2)
      {
        int dot = host.IndexOf('.');
        if (dot > 0 && string.Equals(host.Substring(dot + 1), certName.Substring(2), StringComparison.OrdinalIgnoreCase))
          equal = true;
      }
      return equal;
    }

    /// <summary>
    /// When several Subject Alternative Name extensions occur, the last one wins. Its single-line
    /// formatted text is split on '=' and ','. The pieces alternate between type and value, so each
    /// odd piece is kept: two DNS entries give four pieces and two names. Returns null when there
    /// is no such extension.
    /// </summary>
    private static string[] ParseSubjectAlternativeNames(X509Certificate2 cert)
    {
      string subAltName = null;
      string[] result = null;
      string[] values;

      X509ExtensionEnumerator enumerator = cert.Extensions.GetEnumerator();
      while (enumerator.MoveNext())
      {
        X509Extension extension = enumerator.Current;
        if (extension.Oid.FriendlyName.Contains("Subject Alternative Name"))
        {
          AsnEncodedData asndata = new AsnEncodedData(extension.Oid, extension.RawData);
          subAltName = asndata.Format(false);
        }
      }

      if (subAltName == null || subAltName == string.Empty)
        return null;
      else
      {
        values = subAltName.Split(new Char[] { '=', ',' });
        result = new string[values.Length / 2];
        for (int ii = 0; ii < values.Length / 2; ++ii)
          result[ii] = values[(ii * 2) + 1];
      }
      return result;
    }

    /// <summary>
    /// Create TCPDevice from TCP socket that connected to local endpoint.
    /// This method is used when a listener socket accepted a connection.
    /// </summary>
    internal TCPDevice(IRISADOConnection conn, TcpClient sock, System.Net.Security.SslStream ssls) : base(conn)
    {
      // ssls may be null, in which case GetStream falls back to the socket's own stream.
      sslStream = ssls;

      ConnectionInfo.ipEndPoint = (IPEndPoint)sock.Client.RemoteEndPoint;
      ConnectionInfo.ipLocalEndPoint = (IPEndPoint)sock.Client.LocalEndPoint;
      socket = sock;

      conn.IsSharedMemory = false;
      configureSocket();
      internalStream = GetStream();
      GC.SuppressFinalize(internalStream);
    }

    internal override void Close(bool bSendDC = true)
    {
      base.Close(bSendDC);
      socket.Close();
    }

    /// <summary>
    /// A zero buffer size leaves the socket's current size as it is. The receive timeout uses
    /// connectionTimeout and keep-alive is turned on. Any failure is wrapped as an IRISException
    /// carrying WeakConnection.
    /// </summary>
    internal override void configureSocket()
    {
      try
      {
        if (ConnectionParams != null)
        {
          socket.NoDelay = ConnectionParams.tcpNoDelay;
          if (ConnectionParams.soSndBuf != 0 && socket.SendBufferSize != ConnectionParams.soSndBuf)
            socket.SendBufferSize = ConnectionParams.soSndBuf;
          if (ConnectionParams.soRcvBuf != 0 && socket.ReceiveBufferSize != ConnectionParams.soRcvBuf)
            socket.ReceiveBufferSize = ConnectionParams.soRcvBuf;
          ReceiveTimeout = ConnectionParams.connectionTimeout;

          // Enable keep-alive
          socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
        }
      }
      catch (System.Exception e)
      {
        IRISError er = new IRISError("Bad socket option: " + e.Message, "08S01", 461);
        throw new IRISException(er, WeakConnection, e);
      }
    }

    /// <summary>
    /// Sets the same options as configureSocket, except that the receive timeout comes from
    /// receiveTimeout and keep-alive is not set.
    /// </summary>
    internal override void configurePoolConn()
    {
      try
      {
        if (ConnectionParams != null)
        {
          socket.NoDelay = ConnectionParams.tcpNoDelay;
          if (ConnectionParams.soSndBuf != 0 && socket.SendBufferSize != ConnectionParams.soSndBuf)
            socket.SendBufferSize = ConnectionParams.soSndBuf;
          if (ConnectionParams.soRcvBuf != 0 && socket.ReceiveBufferSize != ConnectionParams.soRcvBuf)
            socket.ReceiveBufferSize = ConnectionParams.soRcvBuf;
          ReceiveTimeout = ConnectionParams.receiveTimeout;
        }
      }
      catch (System.Exception e)
      {
        IRISError er = new IRISError("Bad socket option: " + e.Message, "08S01", 461);
        throw new IRISException(er, WeakConnection, e);
      }

    }

    /// <summary>
    /// Tries a default TcpClient first and, after any failure including a timeout, an IPv6 one. If
    /// IPv6 is not supported, the first attempt's exception is thrown; any other IPv6 failure
    /// propagates as itself.
    /// </summary>
    public void Connect(string Address, int Port, int timeoutMSec)
    {
      Exception last = null;

      try
      {
        Connect(Address, Port, timeoutMSec, false);
        return;
      }
      catch (Exception e1)
      {
        last = e1;
      }

      try
      {
        Connect(Address, Port, timeoutMSec, true);
      }
      catch (NotSupportedException)
      {
        throw last;
      }
      catch
      {
        throw;
      }
    }

    /// <summary>
    /// A new TcpClient replaces the field and is configured before connecting, so its options apply
    /// to this connection. A zero timeout means a blocking connect with no limit. Otherwise, if
    /// BeginConnect has not finished in time, the socket is closed and TimeoutException is thrown.
    /// The socket is also closed before any EndConnect error is rethrown.
    /// </summary>
    internal void Connect(string Address, int Port, int timeoutMSec, bool ipv6)
    {
      if (ipv6) // ipv6 
        socket = new TcpClient(AddressFamily.InterNetworkV6);
      else
        socket = new TcpClient();

      // Configure socket in separed method
      configureSocket();

      if (timeoutMSec == 0)
      {
        socket.Connect(Address, Port);
        ConnectionInfo.ipEndPoint = (IPEndPoint)socket.Client.RemoteEndPoint;
      }
      else
      {
        IAsyncResult result = socket.BeginConnect(Address, Port, null, null);
        if (result.AsyncWaitHandle.WaitOne(timeoutMSec, false))
        {
          try
          {
            socket.EndConnect(result);
            ConnectionInfo.ipEndPoint = (IPEndPoint)socket.Client.RemoteEndPoint;
          }
          catch
          {
            socket.Close();
            throw;
          }
        }
        else
        {
          socket.Close();
          throw new TimeoutException("TimeOut Exception");
        }
      }
    }

    /// <summary>
    /// Same flow as the host-name overload, but the socket is created for the endpoint's address
    /// family. ipEndPoint is not updated here, because the caller already holds it.
    /// </summary>
    public void Connect(IPEndPoint remoteEndPoint, int timeoutMSec)
    {
      socket = new TcpClient(remoteEndPoint.AddressFamily);

      // Configure socket in separed method
      configureSocket();

      if (timeoutMSec == 0)
      {
        socket.Connect(remoteEndPoint);
      }
      else
      {
        IAsyncResult result = socket.BeginConnect(remoteEndPoint.Address, remoteEndPoint.Port, null, null);
        if (result.AsyncWaitHandle.WaitOne(timeoutMSec, false))
        {
          try
          {
            socket.EndConnect(result);
          }
          catch {
            socket.Close();
            throw;
          }
        }
        else
        {
          socket.Close();
          throw new TimeoutException("TimeOut Exception");
        }
      }
    }

    internal Stream GetStream()
    {
      if (sslStream != null)
        return sslStream;
      else
        return socket.GetStream();
    }

    internal override string GetLicenseIP
    {
      get
      {
        return LicenseId.GetLicenseId(socket.Client);
      }
    }

    internal override bool active
    {
      get
      {
        return socket.Client.Connected;
      }
    }

    /// <summary>
    /// Reports seconds while the socket holds milliseconds. A value of 0 or less reads as 0, 1 to
    /// 999 rounds up to 1, and larger values truncate, so 2500 becomes 2. Setting 0 stores 0; any
    /// other value is stored times 1000.
    /// </summary>
    internal override int ReceiveTimeout
    {
      get
      {
        if (socket.ReceiveTimeout < 1000)
        {
          if (socket.ReceiveTimeout <= 0) return 0;
          return 1;
        }
        return socket.ReceiveTimeout / 1000;
      }
      set
      {
        if (value == 0)
        {
          socket.ReceiveTimeout = 0;
          return;
        }
        socket.ReceiveTimeout = value * 1000;
      }
    }
  }
}
