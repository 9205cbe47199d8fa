/*
 * Abstract base for the transport under a connection. It holds the connection parameters, the
 * server details it learns, and one stream used for both input and output. It keeps only a weak
 * reference to its connection, so the device alone does not keep the connection alive, and a
 * collected connection reads back as null. Socket-dependent members throw NotSupportedException
 * unless a subclass overrides them.
 */
using System;
using System.Net.Sockets;
using System.IO;

namespace InterSystems.Data.CacheClient
{
    abstract class Device
    {
        int startTime;
        WeakReference weakConn;

        internal Device()
        {
        }

        internal Device(CacheADOConnection conn)
        {
            ConnectionInfo = new ConnectionInformation();
            ConnectionParams = conn.ConnectionParams;
            MarkedToClose = false;
            WeakConnection = conn;
            // Start time in whole seconds of TickCount, compared by hasElapsed.
            startTime = System.Environment.TickCount / 1000;
        }

        internal virtual void Close()
        {
            // Drops only the parameters reference; the stream is not closed here.
            ConnectionParams = null;
        }

        internal virtual void configureSocket()
        {
        	throw new NotSupportedException();
        }

        internal virtual void configurePoolConn()
        {
            throw new NotSupportedException();
        }

        internal virtual bool hasElapsed(int time)
        {
        	// True once more than time seconds have passed since construction. With a start of 100
        	// s and now 131 s, hasElapsed(30) is true and hasElapsed(31) is false.
        	return (System.Environment.TickCount / 1000 - startTime) > time;
        }

        internal virtual bool active
        {
         	get
         	{
         		throw new NotSupportedException();
         	}
        }

        ConnectionInformation _ConnectionInfo;
        internal virtual ConnectionInformation ConnectionInfo
        {
         	get
         	{
         		return _ConnectionInfo;
         	}
         	set
         	{
         		_ConnectionInfo = value;
         	}
        }

        ConnectionParameters _ConnectionParams;
        internal virtual ConnectionParameters ConnectionParams
        {
         	get
         	{
         		return _ConnectionParams;
         	}
         	set
         	{
         		_ConnectionParams = value;
         	}
        }

        /// <summary>
        /// inputStream and outputStream return the same internalStream, which a subclass must
        /// assign before any read or write.
        /// </summary>
        internal System.IO.Stream inputStream
        {
            get
            {
                return internalStream;
            }
        }

        internal virtual bool MarkedToClose
        {
        	set
        	{
        		markedToClose = value;
        	}
        	get
        	{
        		return markedToClose;
        	}
        }
        bool markedToClose;

        internal System.IO.Stream outputStream
        {
            get
            {
                return internalStream;
            }
        }

        internal virtual bool NeedsReset
        {
        	set
        	{
        		needsReset = value;
        	}
        	get
        	{
        		return needsReset;
        	}
        }
        bool needsReset;

        internal virtual int ReceiveTimeout
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        internal virtual CacheADOConnection WeakConnection
        {
            set
            {
                weakConn = new WeakReference(value);
            }
            get
            {
                return (CacheADOConnection)weakConn.Target;
            }
        }

        internal System.IO.Stream internalStream;
    }
}
