using System;
using System.Collections;
using System.Net.Sockets;
using System.Net;

namespace InterSystems.Data.CacheClient{
	/// <summary>
	/// Pool of server devices. inUsePool holds devices lent to connections and idlePool holds
	/// devices ready for reuse. Their combined size is capped at MaxPoolSize.
	/// </summary>
	internal sealed class CachePool {
		private ArrayList inUsePool;
		private Queue idlePool;

        //hash for parser
        //KeyString = dbname:INSERT INTO Person(Name,Age)VALUES(?,?)
        //KeyObject = string []
        private Hashtable preparseCache; 
        private IPEndPoint _ipEndPoint;
		/// <summary>
		/// Creates an instance of a <see cref="CachePool"/> with the given parameters.
		/// </summary>
		/// <param name="conn">Instance of <see cref="CacheADOConnection"/></param>
		internal CachePool(CacheADOConnection conn) {
            MaxPoolSize=conn.ConnectionParams.maxPoolSize;
            MinPoolSize=conn.ConnectionParams.minPoolSize;
         
			inUsePool=new ArrayList(MaxPoolSize);
			idlePool=new Queue(MaxPoolSize);
    		preparseCache = new Hashtable();
            
			// Pre-fills the idle pool to MinPoolSize, logging in each device through the given
			// connection.
			for (int i=0; i < MinPoolSize; i++){
				CreateNewIdlePooledConnection(conn);
			}
		}

        

		/// <summary>
		/// Checks out a connection from the idle pool.
		/// </summary>
		/// <returns>True if a connection was found, false otherwise.</returns>
		private bool CheckoutConnection(CacheADOConnection conn) 
		{ 
			/*
			 * A method used by this class to check out a connection from the idle pool.
			 * This is used by {@link #getPooledConnection}.  This method should be called
			 * from within a synchronized block of the idle pool.
			 */
			lock(idlePool.SyncRoot) {
                while (idlePool.Count != 0) {
				    // get the connection
				    conn.device=(Device)idlePool.Dequeue();
				    // The device is bound to this connection before the ping; the connection's
				    // streams are rebuilt so no data left from the previous owner is read or
				    // flushed.
				    conn.device.WeakConnection=conn;
                    // need to reinit message streams with this connection
                    conn.outConnMessage = new OutStream(conn);
                    conn.inConnMessage = new InStream(conn);
				
                    conn.device.configurePoolConn();

					conn.CacheJob = conn.device.ConnectionInfo.cacheJobID;

                    // With ping off, the device is handed out without a health check.
                    if(!conn.ConnectionParams.ping) {
                        if (conn.device.NeedsReset) {
                            conn.ResetPooledConnection ();
                        }
                        lock (inUsePool.SyncRoot) {
                            inUsePool.Add (conn.device);
                            conn.device.NeedsReset = true;
                        }
                        return true;
                    }

                    conn.device.ReceiveTimeout = conn.ConnectionTimeout;

				    if (conn.ping()) { // valid, so return it, catching any errors
                        if (conn.device.NeedsReset) {
                            conn.ResetPooledConnection ();
                        }
				        lock (inUsePool.SyncRoot) {
					        inUsePool.Add (conn.device);
                            // NeedsReset is set so the next checkout resets the session state this
                            // user leaves behind.
                            conn.device.NeedsReset = true;
                        }
                    
					    return true;
				    }
				    else { //invalid, close it
					    conn.device.Close();
                        conn.device = null;
					    if (idlePool.Count == 0) { //if idle empty return false
						    return false;
					    }
					    else { // idlePool still has  instances
						    // One failed ping triggers a sweep that pings every remaining idle
						    // device and drops the dead ones before the loop tries again.
						    CleanIdleConnectionPool (conn);
					    } 
				    }
                }
                return false;
			}
		}

		/// <summary>
		/// Closes and removes any invalid idle pooled instances.
		/// </summary>
		private void CleanIdleConnectionPool (CacheADOConnection conn) {
			/*
			 *null out devices, close and recreate InStream and OutStream to avoid flushing
             * errors on the stream data.
			 */
         
            Queue recyclePool;
            lock (idlePool.SyncRoot) {
                recyclePool = new Queue(MaxPoolSize);
                while (idlePool.Count != 0)
                {
                    // get the connection
                    conn.device = (Device)idlePool.Dequeue();
                    // need to reinit message streams with this connection
                    conn.outConnMessage = new OutStream(conn);
                    conn.inConnMessage = new InStream(conn);
                    conn.device.configurePoolConn();
                    conn.CacheJob = conn.device.ConnectionInfo.cacheJobID;
                    
                    if (!conn.ping())
                    {
                        conn.device.Close();
					    conn.device=null;
                    }
                    else
                    {
                        // Surviving devices are unbound from the connection, reset if needed, and
                        // put in a fresh queue that replaces idlePool.
                        conn.device.WeakConnection = null;
                        recyclePool.Enqueue(conn.device);
                        if (conn.device.NeedsReset)
                        {
							conn.ResetPooledConnection();
							conn.device.NeedsReset=false;
                        }
                    }
                }
				idlePool=recyclePool;
            }
		}

        /// <summary>
        /// Create and prepares for login a new TCPDevice. You must check the number of connections 
		/// exists before call this method.
        /// </summary>
		/// <param name="conn">Instance of <see cref="CacheADOConnection"/></param>
        /// <returns>True if a new connection was created
        /// and placed in the idle pool, false otherwise.</returns>
        private bool CreateNewIdlePooledConnection (CacheADOConnection conn) {
            // The caller must check capacity; this guard returns false at MaxPoolSize so
            // CreateMinPooledConnections stops.
            if (inUsePool.Count + idlePool.Count >= MaxPoolSize) {
                return false;
            }
	        
			conn.device = new TCPDevice(_ipEndPoint,conn);

			// The endpoint resolved by the first device is kept, so later devices reuse it.
			_ipEndPoint=conn.device.ConnectionInfo.ipEndPoint;

            conn.Login ();
            lock(idlePool.SyncRoot) { //sync so idlePool will not be disturbed
                  idlePool.Enqueue(conn.device); 
	         }
			// The connection was only borrowed to log the device in; it is detached once the
			// device is queued idle.
			conn.device=null;
            return true;
        }

		internal void CreateMinPooledConnections(CacheADOConnection conn)
		{
			do
			{
				if (idlePool.Count + inUsePool.Count >= MinPoolSize) 
					break;

            } while ( CreateNewIdlePooledConnection(conn));

		}

        /// <summary>
        /// Creates a new connection to the Cache instance.
        /// </summary>
		/// <param name="conn">Instance of <see cref="CacheADOConnection"/></param>
        /// <returns>True if a new connection created and placed in the inUse pool,
        /// false otherwise.</returns>
        private bool CreateNewPooledConnection (CacheADOConnection conn) {
			lock(this) {
				if (inUsePool.Count + idlePool.Count >= MaxPoolSize) {
					return false;
				}
			}
			conn.device = new TCPDevice(_ipEndPoint,conn);
			_ipEndPoint=conn.device.ConnectionInfo.ipEndPoint;
       
			conn.Login ();
			
			
			lock(inUsePool.SyncRoot) {
				inUsePool.Add (conn.device);
            }
           
			conn.device.NeedsReset = true; // need to reset connections before reuse
            return true;
        
			
		}

        /// <summary>
        /// Checks for an idle connection, verify it and, if necessary,
        /// create a new connection.
        /// </summary>
		/// <param name="conn">Instance of <see cref="CacheADOConnection"/></param>
        /// <returns>True if a connection was retrieved, false
        /// otherwise.</returns>
        internal bool GetPooledConnection (CacheADOConnection conn) {
            lock(this) {
                // check for idle connections
                if (idlePool.Count != 0) {
                    if (CheckoutConnection(conn)) {// success, retrieved idle
                        return true;
                    }
                }
                
                if (inUsePool.Count != 0) {
                    // Devices whose connection is gone are counted as abandoned. They are returned
                    // to the idle pool before another checkout is attempted.
                    if (deadInUseConnections()) {
						RecycleInUseConnections(false);
						if (idlePool.Count != 0) {
						    if (CheckoutConnection(conn)) {// success, retrieved idle
							    return true;
						    }
						}
                    }
                }
				
            }
            // Create New Connection
            return CreateNewPooledConnection(conn);    
        }

        /// <summary>
        /// Retrieves the parse cache. 
        /// </summary> 
		/// <param name="conn">Instance of <see cref="CacheADOConnection"/></param>
        internal void GetPreparseCache(CacheADOConnection conn) {
            // All connections from this pool share one parse cache object.
            conn.preparseCache = preparseCache;
        }

		/// <summary>
        /// Releases connection from the ConnectionPool
        /// </summary>
        internal void ReleaseConnection( CacheADOConnection conn) 
		{
			// conn is always inside the inUse pool
			lock (inUsePool.SyncRoot) 
			{
				inUsePool.Remove (conn.device);
			}

            // avoid losing connection settings
            conn.device.ConnectionParams = conn.ConnectionParams.Copy();
            ReleaseConnection (conn.device);
            conn.device.NeedsReset = false; // Close reset it before this release
            conn.device=null;
        }

		/// <summary>
        /// <para>Places the given connection in the idle pool, if there is room. Otherwise, 
        /// closes the connection extending the general contract to the DbConnection.Close.</para>
		/// <para> This method is only used when the user calls Close (<see cref="CacheADOConnection"/>). 
		/// </para>
        /// </summary>
        internal void ReleaseConnection(Device dev) 
		{

			try 
			{
				// Devices marked to close, or older than a non-zero connectionLifetime, are closed
				// instead of pooled.
				if (dev.MarkedToClose || (dev.ConnectionParams.connectionLifetime!=0 && dev.hasElapsed(dev.ConnectionParams.connectionLifetime ) )){
					dev.Close();
					return;
				}
				if(idlePool.Count+inUsePool.Count < MaxPoolSize) {
					dev.WeakConnection = null;
                    dev.ConnectionParams.logFile = null;
					lock(idlePool.SyncRoot) {
						idlePool.Enqueue(dev);
					
					}
				} else {
					dev.Close();
				}
			}
			catch(Exception) 
			{
                dev.ConnectionParams.logFile = null;
			}
		}

        /// <summary>
        /// <para>Closes all connections in the idle pools and clears the pools.
        /// This method takes dead connections into account.</para>
        /// </summary>
        internal void RemoveIdleConnections() 
		{
			lock(idlePool.SyncRoot) 
			{
				while(idlePool.Count!=0)
				{
					((Device)idlePool.Dequeue()).Close();
				}
			}
        }

		/// <summary>
        /// <para>Closes idle connections until no more than the given number
        /// of connections remain in the pools.</para>
        /// </summary>
        internal void PruneIdleConnections(int remaining) 
		{
			lock(idlePool.SyncRoot) 
			{
				// Only idle devices are closed. If in-use devices alone exceed the remaining
				// limit, the loop stops when idle runs out.
				while((idlePool.Count!=0) && (idlePool.Count+inUsePool.Count > remaining))
				{
					((Device)idlePool.Dequeue()).Close();
				}
			}
        }

        internal bool deadInUseConnections()
        {
            for (int i = 0; i < inUsePool.Count; i++)
            {
                try
                {
                    if (((Device)inUsePool[i]).WeakConnection == null)
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    string x = e.Message;
                }
            }
            return false;
        }

        internal void RecycleInUseConnections(bool remove)
        {
            Device c;
			lock (idlePool.SyncRoot) {
				lock(inUsePool.SyncRoot) {
					for (int i = 0; i < inUsePool.Count; )
					{
						try
						{
							c = (Device)inUsePool[i];
							if (c.WeakConnection == null)
							{
								// Removing at i without advancing means the next device, shifted
								// into i, is checked next.
								inUsePool.Remove(c);
								if (remove) {
									c.Close();
								}
								else {
									ReleaseConnection(c);
								}
							}
							else {
								i++;
								// Live devices are only marked, not closed, so their owning
								// connection closes them on release.
								if (remove) { // when pool is clearing call Close in the object that owns this device
									c.MarkedToClose=true;
								}
							}
						}
						catch (Exception e)
						{
							string x = e.Message;
						}
					}
				}
			}
        }

		/// <summary>
        /// <para>Closes all connections in the inUse pool and clears it.</para>
        /// </summary>
        internal void RemoveInuseConnections() 
		{
			lock(inUsePool.SyncRoot) 
			{
				while (inUsePool.Count!=0)
				{
					try 
					{
                        Device d = (Device)inUsePool[0];
						inUsePool.RemoveAt(0);
                        d.Close();
					}
					catch (Exception e) 
					{
						string s= e.Message;
					}
				}
			}
        }

		internal int IdleCount
		{
			get {return this.idlePool.Count;}
		}

		internal int InUseCount
		{
			get {return this.inUsePool.Count;}
		}

		internal int MaxPoolSize { get; set; }

		internal int MinPoolSize { get; set; }
	}
}
