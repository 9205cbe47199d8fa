/*
 * Provides a socket-based device that either opens a new TCP connection, optionally wrapped in
 * TLS, or adopts a socket and SSL stream that are already connected. The first constructor
 * resolves an endpoint, connects with a timeout through one of two Connect overloads, and then
 * performs the client TLS handshake when the security level is SSL. Both constructors record
 * endpoints in ConnectionInfo and set the base class's internalStream from GetStream.
 * configureSocket and configurePoolConn apply delay and buffer options from ConnectionParams but
 * set different timeouts. ReceiveTimeout converts between seconds at this level and milliseconds
 * on the socket.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.IO;

namespace InterSystems.Data.CacheClient
{
    class TCPDevice : Device
    {
        /// <summary>
        /// Set by each Connect call or passed to the second constructor; GetStream, Close and the
        /// properties all read it.
        /// </summary>
        TcpClient socket;

        /// <summary>
        /// Stays null unless the connection uses SSL, and GetStream returns it in preference to the
        /// raw network stream.
        /// </summary>
        System.Net.Security.SslStream sslStream = null;

        /* The following method is invoked by the RemoteCertificateValidationDelegate. */
        public static bool ValidateServerCertificate(object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // The server certificate is accepted only when the framework reports no policy errors,
            // so a name mismatch or an untrusted chain fails the handshake.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        internal TCPDevice(IPEndPoint ipEndPoint, CacheADOConnection conn)
            : base(conn)
        {
            if (ipEndPoint == null)
            {
                // Try IP form.
                IPAddress ipAddress = null;
                IPAddress.TryParse(ConnectionParams.host, out ipAddress);
                if (ipAddress != null)
                {
                  ipEndPoint = ConnectionInfo.ipEndPoint = new IPEndPoint(ipAddress, ConnectionParams.port);
                }
            }
            else
            {
                ConnectionInfo.ipEndPoint = ipEndPoint;
            }
            // A connection is opened here only for security levels NONE and SSL.
            if (ConnectionParams.securityLevel == SecurityLevel.NONE || ConnectionParams.securityLevel == SecurityLevel.SSL)
            {
                // try to connect to server's bound IP first
                if (ConnectionInfo.ipEndPoint != null)
                {
                    try
                    {
                        // connectionTimeout is in seconds and Connect takes milliseconds, so 30
                        // becomes 30000, while 0 means a blocking connect with no timeout.
                        Connect(ConnectionInfo.ipEndPoint, ConnectionParams.connectionTimeout * 1000);
                    }
                    catch (System.TimeoutException e)
                    {
                        // A timeout propagates at once, and only other failures fall through to a
                        // second attempt by host name and port.
                        throw;
                    }
                    catch
                    {
                        // Fallback by host name, whose own failure propagates to the caller.
                        Connect(ConnectionParams.host, ConnectionParams.port, ConnectionParams.connectionTimeout * 1000);
                    }
                }
                else
                {
                    Connect(ConnectionParams.host, ConnectionParams.port, ConnectionParams.connectionTimeout * 1000);
                }
            }

            if (ConnectionParams.securityLevel == SecurityLevel.SSL)
            {
                // The SslStream wraps the connected socket's stream and validates the server
                // through ValidateServerCertificate; passing false means closing the SslStream
                // also closes the inner stream.
                sslStream = new SslStream(socket.GetStream(), false,
                    new RemoteCertificateValidationCallback(ValidateServerCertificate), null);

                try
                {
                    X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    store.Open(OpenFlags.ReadOnly);
                    // Client certificates come from the current user's personal store, filtered by
                    // application policy with the third argument true so only valid certificates
                    // are kept; an empty collection still lets the handshake proceed.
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

                    // The handshake expects the host name as the server name, uses the configured
                    // protocols, and passes false so no revocation check is made.
                    sslStream.AuthenticateAsClient(ConnectionParams.host, certs, ConnectionParams.sslProtocols, false);

                    // The store is closed only on success; on an authentication failure the method
                    // throws before this line.
                    store.Close();
                }
                catch (AuthenticationException e)
                {
                    System.Console.WriteLine("Exception: {0}", e.Message);
                    if (e.InnerException != null)
                    {
                        System.Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                    }
                    System.Console.WriteLine("Authentication failed - closing the connection.");
                    // After a failed handshake the socket is closed and the exception is rethrown
                    // to the caller.
                    socket.Close();
                    throw;
                }
            }

            ConnectionInfo.ipLocalEndPoint = (IPEndPoint)socket.Client.LocalEndPoint;
            // Has to follow the handshake so the base class reads through the SslStream and not
            // through the raw socket stream.
            internalStream = GetStream();
        }

        /// <summary>
        /// Adopts a socket that is already connected, with an SslStream that may be null for plain
        /// TCP; endpoints are read from the socket instead of being resolved.
        /// </summary>
        internal TCPDevice(CacheADOConnection conn,
            TcpClient sock, SslStream ssls)
          : base(conn)
        {
            sslStream = ssls;
            ConnectionInfo.ipEndPoint = (IPEndPoint)sock.Client.RemoteEndPoint;
            ConnectionInfo.ipLocalEndPoint = (IPEndPoint)sock.Client.LocalEndPoint;

            socket = sock;
            // Socket options are applied again because this socket was not created by Connect.
            configureSocket();

            internalStream = GetStream();
        }

        internal override void Close()
        {
          // The base device is closed first, then the socket.
          base.Close();

          socket.Close();
        }

        override internal void configureSocket()
        {
            try
            {
                // With no connection parameters nothing is changed and no exception is raised.
                if (ConnectionParams != null)
                {
                    socket.NoDelay = ConnectionParams.tcpNoDelay;

                    // A buffer size of 0 keeps the socket's default, and a size is set only when
                    // it differs from the current one.
                    if ((ConnectionParams.soSndBuf != 0) &&
                      (socket.SendBufferSize != ConnectionParams.soSndBuf))
                    {
                        socket.SendBufferSize = ConnectionParams.soSndBuf;
                    }
                    if ((ConnectionParams.soRcvBuf != 0) &&
                      (socket.ReceiveBufferSize != ConnectionParams.soRcvBuf))
                    {
                        socket.ReceiveBufferSize = ConnectionParams.soRcvBuf;
                    }

                    // Here the receive timeout is the connect timeout in seconds, which the
                    // property turns into milliseconds.
                    ReceiveTimeout = ConnectionParams.connectionTimeout; // in seconds

                    // Make sure we actually have a connection
                    socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive,1);
                }
            }
            catch (Exception e)
            {
                // Any failure while setting options becomes a CacheException with code 08S01 that
                // keeps the original as its inner exception.
                throw new CacheException(new CacheError("Bad socket option: " + e.Message, "08S01", 461), WeakConnection, e);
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

                    if ((ConnectionParams.soSndBuf != 0) &&
                      (socket.SendBufferSize != ConnectionParams.soSndBuf))
                    {
                        socket.SendBufferSize = ConnectionParams.soSndBuf;
                    }
                    if ((ConnectionParams.soRcvBuf != 0) &&
                      (socket.ReceiveBufferSize != ConnectionParams.soRcvBuf))
                    {
                        socket.ReceiveBufferSize = ConnectionParams.soRcvBuf;
                    }

                    // For the pool connection so that we can restore once we pull it out of the pool
                    ReceiveTimeout = ConnectionParams.receiveTimeout;
                }
            }
            catch (Exception e)
            {
                throw new CacheException(new CacheError("Bad socket option: " + e.Message, "08S01", 461), WeakConnection, e);
            }
        }

        public void Connect(string Address, int Port, int timeoutMSec)
        {
            socket = new TcpClient();
            // Options are applied to the new TcpClient before it connects, so they already hold
            // during the connection attempt.
            configureSocket();
            // A zero timeout blocks in Connect; otherwise BeginConnect is waited on for at most
            // timeoutMSec milliseconds.
            if (timeoutMSec == 0)
            {
                socket.Connect(Address, Port);

                // The endpoint actually reached is recorded, because the host name was resolved
                // inside the call.
                ConnectionInfo.ipEndPoint = (IPEndPoint)socket.Client.RemoteEndPoint;
            }
            else
            {
                IAsyncResult ar = socket.BeginConnect(Address, Port, null, null);
                bool connected = ar.AsyncWaitHandle.WaitOne(timeoutMSec, false);
                if (connected)
                {
                    try
                    {
                        // EndConnect raises a failed connection as an exception, and the socket is
                        // closed before that exception is rethrown.
                        socket.EndConnect(ar);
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
                    // On timeout the pending attempt is dropped by closing the socket, and the
                    // TimeoutException is passed on by the constructor without a retry.
                    socket.Close();
                    throw new System.TimeoutException("TimeOut Exception");
                }
            }
            return;
        }

        public void Connect(IPEndPoint remoteEndPoint, int timeoutMSec)
        {
            // The client is created for the endpoint's address family, so IPv6 endpoints work as
            // well as IPv4 ones.
            socket = new TcpClient(remoteEndPoint.AddressFamily);
            configureSocket();
            if (timeoutMSec == 0)
            {
                socket.Connect(remoteEndPoint);
            }
            else
            {
                // Unlike the host overload, this one leaves ConnectionInfo.ipEndPoint as the
                // constructor set it.
                IAsyncResult ar = socket.BeginConnect(remoteEndPoint.Address, remoteEndPoint.Port, null, null);
                bool connected = ar.AsyncWaitHandle.WaitOne(timeoutMSec, false);
                if (connected)
                {
                    try
                    {
                        socket.EndConnect(ar);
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
                    throw new System.TimeoutException("TimeOut Exception");
                }
            }
            return;
        }
         
        internal Stream GetStream()
        {
            // With SSL all traffic goes through the SslStream, and otherwise through the raw
            // network stream.
            if (sslStream != null)
            {
                return (Stream)sslStream;
            }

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
                // Reflects the socket's state as of its last operation, not a live check of the
                // peer.
                return socket.Client.Connected;
            }
        }

        internal override int ReceiveTimeout
        {
            get
            {
                // Converts the socket's milliseconds to seconds, rounding down but reporting 1 to
                // 999 ms as 1 so a short timeout is not read as none; for example 2500 gives 2,
                // 500 gives 1, and 0 or a negative value gives 0.
                return (socket.ReceiveTimeout < 1000 ? (socket.ReceiveTimeout <= 0 ? 0 : 1) : socket.ReceiveTimeout / 1000);
            }
            set
            {
                if (value == 0)
                {
                    socket.ReceiveTimeout = 0;
                }
                else
                {
                    // Seconds to milliseconds, so 30 becomes 30000, while 0 disables the timeout.
                    socket.ReceiveTimeout = (int)(value * 1000);
                }
            }
        }
    }
}
