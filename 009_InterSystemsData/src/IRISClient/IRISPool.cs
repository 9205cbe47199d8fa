using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace InterSystems.Data.IRISClient
{
	#region IRISPool
	/// <summary>
	/// Each device is either idle (idlePool) or checked out (inUsePool), and their sum is held at
	/// or below MaxPoolSize. Creation and recycling take the write lock, so the capacity check and
	/// the add cannot interleave with checkouts and releases, which take the read lock.
	/// </summary>
	internal sealed class IRISPool
	{
		BlockingCollection<Device> idlePool;
		ArrayList inUsePool;
		Hashtable preparseCache;
		internal ReaderWriterLockSlim rwl;
		internal int MaxPoolSize {get; set;}
		internal int MinPoolSize {get; set;}
		internal int IdleCount { get { return idlePool.Count; } }
		internal int InUseCount { get { return inUsePool.Count; } }
		IPEndPoint _ipEndPoint = null;

		internal IRISPool(IRISADOConnection conn)
		{
			MaxPoolSize = conn.ConnectionParams.maxPoolSize;
			MinPoolSize = conn.ConnectionParams.minPoolSize;
			inUsePool = new ArrayList(MaxPoolSize);
			idlePool = new BlockingCollection<Device>();
			preparseCache = new Hashtable();
			rwl = new ReaderWriterLockSlim();

			// Up to MinPoolSize connections are opened and logged in at construction. Each one is
			// created beyond the cap check, and once the cap is reached further calls return
			// false.
			for (int i = 0; i < MinPoolSize; ++i) 
			{
				CreateNewIdlePooledConnection(conn);
			}
		}

		~IRISPool()
		{
			RemoveIdleConnections();
			RemoveInuseConnections();
			
			if (null != rwl)
			{
				rwl.Dispose();
			}
		}

		private bool CheckoutConnection(IRISADOConnection conn)
		{
			rwl.EnterReadLock();
			try
			{
				while (idlePool.Count != 0)
				{
					Device dev;
					if (!idlePool.TryTake(out dev))
					{
						return false; //A different thread removed the last connection before us
					}
					conn.device = dev;
					if(SetUpDevice(conn))
					{
						return true;
					}
					else
					{
						if (idlePool.Count == 0)
							return false;
						// After one stale device, the rest of the idle set is pinged and dead
						// entries are dropped before the loop retries.
						CleanIdleConnectionPool(conn);
					}
				}
				return false;              // no pooled connection is available.
			}
			finally
			{
				rwl.ExitReadLock();
			}
		}

		private bool CheckoutTimedConnection(IRISADOConnection conn)
		{
			// A negative timeout throws. Zero never reaches here, because GetPooledConnection
			// treats it as "do not wait".
			if (conn.ConnectionParams.poolWaitTimeout < 0)
			{
				throw new InvalidOperationException(String.Format("Pool Wait Timeout of {0} is invalid, timeout must be non-negative", conn.ConnectionParams.poolWaitTimeout));
			}
			Device dev;
			// Blocks up to poolWaitTimeout milliseconds for another thread to release a device.
			// The wait holds no lock, so a releasing thread is not held up behind a pending writer.
			if (!idlePool.TryTake(out dev, conn.ConnectionParams.poolWaitTimeout))
				return false;
			rwl.EnterReadLock();
			try
			{
				conn.device = dev;
				return SetUpDevice(conn);
			}
			finally
			{
				rwl.ExitReadLock();
			}
		}

		private bool SetUpDevice(IRISADOConnection conn)
		{
			// A device that is marked to close or has outlived connectionLifetime is closed rather
			// than handed out. A lifetime of 0 means no limit.
			if (conn.device.MarkedToClose || (conn.device.ConnectionParams.connectionLifetime != 0 && conn.device.hasElapsed(conn.device.ConnectionParams.connectionLifetime)))
			{
				conn.device.Close(true);
				return false;
			}

			conn.device.WeakConnection = conn;
			conn.outConnMessage = new OutStream(conn);
			conn.inConnMessage = new InStream(conn);
			conn.device.configurePoolConn();
			conn.IRISJob = conn.device.ConnectionInfo.cacheJobID;

			// Without ping, the device is handed out unchecked. NeedsReset is set while in use so
			// leftover session state is cleared at the next checkout.
			if (!conn.ConnectionParams.ping)
			{
				if (conn.device.NeedsReset)
					conn.ResetPooledConnection();//here we release any transation that may have been left open.
				lock (inUsePool.SyncRoot)
				{
					inUsePool.Add(conn.device);
					conn.device.NeedsReset = true;// Any modifications to pooled connection, should be released back to pool.
				}
				return true;
			}
			//set up the network stream before pinging.
			conn.device.ReceiveTimeout = conn.ConnectionTimeout;
			if (conn.ping())
			{
				if (conn.device.NeedsReset)
					conn.ResetPooledConnection();//here we release any transaction that may have been left open.
				lock (inUsePool.SyncRoot)
				{
					inUsePool.Add(conn.device);
					conn.device.NeedsReset = true;// Any modifications to pooled connection, should be released back to pool.
				}
				return true;
			}
			else
			{
				conn.device.Close(true);
				conn.device = null;
				return false;
			}
		}

		private void CleanIdleConnectionPool(IRISADOConnection conn)
		{
			List<Device> goodDevs = new List<Device>();
			while(idlePool.Count != 0)
			{
				Device dev;
				if (idlePool.TryTake(out dev))
				{
					conn.device = dev;
					conn.outConnMessage = new OutStream(conn);
					conn.inConnMessage = new InStream(conn);
					conn.device.configurePoolConn();
					conn.IRISJob = conn.device.ConnectionInfo.cacheJobID;
					if (conn.ping())
					{
						conn.device.WeakConnection = null;
						goodDevs.Add(conn.device);
						/*Any modifications to idle device*/
						if (conn.device.NeedsReset)
						{
							conn.ResetPooledConnection(); //here we release any transation that may have been left open.
							conn.device.NeedsReset = false;
						}
					}
					else
					{
						conn.device.Close(true);
						conn.device = null;
					}
				}
			}
			foreach(Device dev in goodDevs)
			{
				idlePool.Add(dev);
			}
		}

		private bool CreateNewIdlePooledConnection(IRISADOConnection conn)
		{
			rwl.EnterWriteLock();
			try
			{
				// This capacity check runs under the write lock, so concurrent creators cannot
				// both pass it at MaxPoolSize - 1.
				if ((inUsePool.Count + idlePool.Count) >= MaxPoolSize)
					return false;
				conn.device = new TCPDevice(_ipEndPoint, conn);
				// The resolved endpoint is cached so later devices reuse it.
				_ipEndPoint = conn.device.ConnectionInfo.ipEndPoint;			   		 
				conn.Login();
				idlePool.Add(conn.device);
				// Detaching from the device leaves conn free for the next iteration, and the
				// device is owned only by idlePool.
				conn.device = null;// We detach from the pooled device, so it can be released.
				return true;
			}
			finally
			{
				rwl.ExitWriteLock();
			}
		}
#region Functions for createing the required minumum idle connections
		internal void CreateMinPooledConnections(IRISADOConnection conn)
		{
			while ((idlePool.Count + inUsePool.Count) < MinPoolSize && CreateNewIdlePooledConnection(conn)) ;
		}
		#endregion

		private bool CreateNewPooledConnection(IRISADOConnection conn)
		{
			rwl.EnterWriteLock();
			try
			{
				if ((inUsePool.Count + idlePool.Count) >= MaxPoolSize)
					return false;
				conn.device = new TCPDevice(_ipEndPoint, conn);
				_ipEndPoint = conn.device.ConnectionInfo.ipEndPoint;
				conn.Login();// we are locked into a pooled device.
				lock (inUsePool.SyncRoot)
				{
					inUsePool.Add(conn.device);// we recieved a pooled device, so we add it to the inUsePool.
				}
				/*Any modifications to recieved device*/
				conn.device.NeedsReset = true;// NeedsReset is true so we reset connection when releasing modified device.
				return true;
			}
			finally
			{
				rwl.ExitWriteLock();
			}
		}

		internal bool GetPooledConnection(IRISADOConnection conn)
		{
			if (idlePool.Count != 0 && CheckoutConnection(conn)) //There is an idle pooled device.
				return true;
			// In-use devices whose WeakConnection is null have no live owner. Recycling returns
			// them to the idle set before checking out again.
			if (inUsePool.Count != 0 && deadInUseConnections()) 
			{
				RecycleInUseConnections(false);    //In this case the only inUse connections may be the users own devices
				if (idlePool.Count != 0 && CheckoutConnection(conn)) //so we want to return those to the pool and look again
					return true;
			}

			if (CreateNewPooledConnection(conn))//There are no idle pooled device, but we can create a new one.
				return true;

			// With a non-zero wait timeout, a full pool ends in a checkout or a TimeoutException,
			// never in a false result.
			if (conn.ConnectionParams.poolWaitTimeout != 0)
			{
				if (CheckoutTimedConnection(conn))
					return true;
				throw new TimeoutException(String.Format("Max pool size reached and pool wait timeout of {0} ms exceeded.", conn.ConnectionParams.poolWaitTimeout));
			}


			// Reached only when poolWaitTimeout is 0 and the pool is full.
			return false;// no pooled device is available.
		}

		/// <summary>
		/// Gives the connection a reference to the shared preparse cache
		/// </summary>
		/// <param name="conn"></param>
		internal void GetPreparseCache (IRISADOConnection conn)
		{
			conn.preparseCache = preparseCache;
		}

		internal void ReleaseConnection(IRISADOConnection conn)
		{
			rwl.EnterReadLock();
			try
			{
				lock (inUsePool.SyncRoot)
				{
					inUsePool.Remove(conn.device);
				}
				// The device gets its own copy, so later changes to this connection's settings do
				// not alter the pooled device.
				conn.device.ConnectionParams = conn.ConnectionParams.Copy();
				ReleaseConnection(conn.device);
				conn.device.NeedsReset = false;
				conn.device = null; //detach the connection from the device
			}
			finally
			{
				rwl.ExitReadLock();
			}
		}

		internal void ReleaseConnection(Device dev)
		{
			try
			{
				if (dev.MarkedToClose || (dev.ConnectionParams.connectionLifetime != 0 && dev.hasElapsed(dev.ConnectionParams.connectionLifetime)))
				{
					dev.Close(true);
				}
				else
				{
					// The caller removes the device from inUsePool first, so this count excludes
					// it and a full pool closes the device instead of exceeding MaxPoolSize.
					if ((idlePool.Count + inUsePool.Count) < MaxPoolSize)
					{
						dev.WeakConnection = null;
						dev.ConnectionParams.logFile = null;
						idlePool.Add(dev);// the conncetion is released   to the pool.
					}
					else			
					{
						dev.Close(true); 
					}
				}
			}
			catch(Exception e)
			{
                String message = e.Message;
				dev.ConnectionParams.logFile = null;
			}
		}
		// This is used at the begining of a connection close to ensure everything in the local shared pool is gone 
		internal void RemoveIdleConnections()
		{
			while (idlePool.Count != 0) 
			{
				Device dev;
				if (idlePool.TryTake(out dev))
				{
					dev.Close(true); 
				}
			}
		}
		// Closes connections in the idle pool until only remaining are left
		// we count the idle and in use connections so that after we close idle connections the sum
		// of what is left is <= remaining.  This way the async close will not close inUse connections
		internal void PruneIdleConnections(int remaining)
		{
			// Only idle devices are closed. The loop stops when idlePool is empty even if the
			// in-use count alone still exceeds remaining.
			while (idlePool.Count != 0 && (idlePool.Count + inUsePool.Count) > remaining)
			{
				Device dev;
				if (idlePool.TryTake(out dev))
				{
					dev.Close(true);
				}
			}
		}

		internal bool deadInUseConnections()
		{
			for (int i = 0; i < inUsePool.Count; ++i)
			{
				try
				{
					if (((Device)(inUsePool[i])).WeakConnection == null)
						return true;
				}
				catch(Exception)
				{}
			}
			return false;
		}

		/// <summary>
		/// With remove true, ownerless devices are closed, and live ones are marked so they close
		/// when released. With remove false, ownerless devices go back through ReleaseConnection.
		/// </summary>
		internal void RecycleInUseConnections(bool remove)
		{
			rwl.EnterWriteLock();
			try
			{
				Device dev;
				int i = 0;
				// i only advances past a kept device, because Remove shifts the next entry into
				// slot i.
				while (i < inUsePool.Count)
				{
					try
					{
						dev = (Device)inUsePool[i];
						if (dev.WeakConnection == null)
						{
							lock (inUsePool.SyncRoot)
							{
								inUsePool.Remove(dev);
							}
							if (remove)
							{
								dev.Close(true);
							}
							else
							{
								ReleaseConnection(dev);
							}
						}
						else
						{
							i++;
							if (remove)
							{
								dev.MarkedToClose = true;
							}
						}
					}
					catch (Exception) { }
				}
			}
			finally
			{
				rwl.ExitWriteLock();
			}
		}

		internal void RemoveInuseConnections()
		{
			lock (inUsePool.SyncRoot)
			{
				while (inUsePool.Count != 0)
				{
					try
					{
						Device dev = (Device)inUsePool[0];
						inUsePool.RemoveAt(0);
						dev.Close(true);
					}
					catch (Exception) { }
				}
			}
		}

	}
	#endregion IRISPool
}
