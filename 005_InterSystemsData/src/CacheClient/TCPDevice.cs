/*
 * TCP transport for a connection: it opens or adopts a TcpClient, applies socket options from the
 * connection parameters and exposes the network stream. The connecting constructor prefers a
 * parsed IP address and falls back to connecting by host name and port. The adopting constructor
 * takes an already connected socket and records both of its endpoints. configureSocket runs before
 * each Connect and in the adopting constructor. configurePoolConn applies the same options without
 * keep-alive and uses the receive timeout instead.
 */
using System;
using System.Net;
using System.IO;
using System.Net.Sockets;

namespace InterSystems.Data.CacheClient
{
     internal class TCPDevice : Device
    {

        TcpClient socket;

        internal TCPDevice(IPEndPoint ipEndPoint , CacheADOConnection conn ) : base( conn )
        {

            //check to see if they are using an ip address
            if(ipEndPoint == null)
            {
                // A host that is not an IP literal makes IPAddress.Parse throw; adr then stays
                // null and the connection goes by host name.
                IPAddress adr=null;
                try
                {
                    adr = IPAddress.Parse(ConnectionParams.host);
                } catch( System.Exception )
                {
                }

                if(adr!=null)
                    ConnectionInfo.ipEndPoint = new IPEndPoint(adr , ConnectionParams.port);
            }
            else
                this.ConnectionInfo.ipEndPoint = ipEndPoint;
                                      
            // The socket is opened for every security level.
            if(socket == null)
            {
                if(ConnectionInfo.ipEndPoint != null)
                {
                    try
                    {
                        // connectionTimeout is multiplied by 1000 to fit the millisecond
                        // parameter.
                        Connect(ConnectionInfo.ipEndPoint , ConnectionParams.connectionTimeout * 1000 );
                    }
                    catch(System.TimeoutException)
                    {
                        // Timeouts propagate to the caller; any other failure on the address is
                        // retried by host name and port.
                        throw;
                    }
                    catch(System.Exception)
                    {
                        Connect(ConnectionParams.host , ConnectionParams.port , ConnectionParams.connectionTimeout * 1000);
                    }
                }
                else
                    Connect(ConnectionParams.host , ConnectionParams.port , ConnectionParams.connectionTimeout * 1000);
            }
                        
            // The local endpoint is only available once connected, and GetStream throws on an
            // unconnected TcpClient.
            ConnectionInfo.ipLocalEndPoint = (IPEndPoint)this.socket.Client.LocalEndPoint;
            internalStream = GetStream();
            
        }

        internal TCPDevice( CacheADOConnection conn , TcpClient sock ) : base( conn )
        {

            // Endpoints are taken from the adopted socket instead of the connection parameters.
            ConnectionInfo.ipEndPoint = (IPEndPoint)sock.Client.RemoteEndPoint;
            ConnectionInfo.ipLocalEndPoint = (IPEndPoint)sock.Client.LocalEndPoint;

            socket = sock;
            this.configureSocket(); 
            internalStream = GetStream();
        }

        internal override void Close()
        {
            // The socket is closed before the base device cleans up.
            socket.Close();
            base.Close();
        }

        internal override void configureSocket()
        {
            try
            {
                if(this.ConnectionParams != null)
                {
                    // With null ConnectionParams no option is set; any failure is wrapped in a
                    // CacheException with code 08S01 and number 461.
                    socket.NoDelay = ConnectionParams.tcpNoDelay;
                
                    // A soSndBuf of 0 keeps the system default, and the size is only written when
                    // it differs.
                    if(ConnectionParams.soSndBuf != 0)
                    {
                        if(socket.SendBufferSize != ConnectionParams.soSndBuf)
                            socket.SendBufferSize = ConnectionParams.soSndBuf;
                    }
            
                    ReceiveTimeout = ConnectionParams.connectionTimeout;
                    // Keep-alive is set here but not in configurePoolConn.
                    socket.Client.SetSocketOption(SocketOptionLevel.Socket , SocketOptionName.KeepAlive , 1);

                }
            }
            catch(System.Exception se)
            {
                throw new CacheException(new CacheError("Bad socket option: " + se.Message, "08S01", 461), WeakConnection, se);	
            }
            
        }


        internal override void configurePoolConn()
        {
            try
            {
                if (this.ConnectionParams != null)
                {
                    socket.NoDelay = ConnectionParams.tcpNoDelay;
                
                    if(ConnectionParams.soSndBuf != 0)
                    {
                        if(socket.SendBufferSize != ConnectionParams.soSndBuf)
                            socket.SendBufferSize = ConnectionParams.soSndBuf;
                    }
            
                    ReceiveTimeout = ConnectionParams.receiveTimeout;
                }
            }
            catch(System.Exception se)
            {
				throw new CacheException(new CacheError("Bad socket option: " + se.Message, "08S01", 461), WeakConnection, se);	
            }
            
        }

        public void Connect( string Address , int Port , int timeoutMSec )
        {

            // A new TcpClient replaces any previous one, and options are applied before
            // connecting.
            socket = new TcpClient();
            configureSocket();

            if(timeoutMSec == 0)
            {
                socket.Connect( Address , Port );
                // The remote endpoint is recorded from the established connection.
                ConnectionInfo.ipEndPoint = (IPEndPoint)socket.Client.RemoteEndPoint;
            }
            else
            {
                    socket.Connect( ConnectionParams.host , ConnectionParams.port  );
                    ConnectionInfo.ipEndPoint = (IPEndPoint)socket.Client.RemoteEndPoint;
            }
        }


        public void Connect( IPEndPoint remoteEndPoint , int timeoutMSec )
        {

            // Created with the endpoint's address family so both IPv4 and IPv6 endpoints can
            // connect.
            socket = new TcpClient(remoteEndPoint.AddressFamily);
            configureSocket();

            if(timeoutMSec == 0)
                socket.Connect( remoteEndPoint  );
            else
            {
                    socket.Connect( ConnectionInfo.ipEndPoint  );
            }

            
        }
        
        internal Stream GetStream()
        {
            return socket.GetStream();
        }

        internal override bool active 
        {
            get 
            { 
                // Socket.Connected reflects the state as of the last send or receive, not a live
                // check.
                return socket.Client.Connected;
            }
        }


        internal override int ReceiveTimeout 
        { 
            get
            {
                return 0;
            }
            set
            {
            }
        }
    }
}
