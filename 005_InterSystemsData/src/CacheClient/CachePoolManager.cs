using System;
using System.Collections;

namespace InterSystems.Data.CacheClient
{
	/*
	 * Contains methods for administering the connection pool
	 *
	 */
	public sealed class CachePoolManager
	{
		// collection containing CachePool obects that are associated with this
		// connection
		private static Hashtable pools = new Hashtable();

		/*
		 * Gets the total number of connections both active and idle available
		 * in ALL connection pools,
		 *
		 * "active" means either in use or idle
		 */
		public static int ActiveConnectionCount
		{
			// Idle plus in-use; each part takes the pool table lock separately, so the sum is not
			// a single snapshot when other threads are working.
			get{return IdleCount()+InUseCount();}
		}

		/*
		 * If there is an non-idle conection with an open status available in the pool, it returns 
		 * it immediately.  Note that connection may be bad
		 *
		 * Parameters:
		 *	conn -- the CacheConnection to use to identify the CachePool
		 *
		 * Returns:
		 *	true if a valid CacheConnection is present in the pool, 
		 *  false if no valid conenctions are available in pool.
		 */
		internal static bool GetConnection(CacheADOConnection conn)
		{
			LogHelper helper = null;
			if (conn.ConnectionParams.logFile != null)
				helper = new LogHelper(conn.ConnectionParams.logFile, "Get Pooled Connection ");

			CachePool myPool;
			
			try
			{
				// The table lock covers only find-or-create, so two threads with the same key
				// always end up with one shared pool.
				lock(pools.SyncRoot)
				{
					if(!pools.Contains(conn.ConnectionKeyString))
					{
						myPool = new CachePool(conn);
						pools.Add(conn.ConnectionKeyString, myPool);
					}
					else
						myPool = (CachePool) pools[conn.ConnectionKeyString];
				}

				// Lock on the pool itself so that size changes, recycling and min-fill for one key
				// run one at a time without blocking other pools.
				lock(myPool)
				{
					// if a new MaxPoolSize has been specified
					if((conn.ConnectionParams.userMaxPoolSize && myPool.MaxPoolSize !=
							conn.ConnectionParams.maxPoolSize)
					// or a new MinPoolSize has been specified
						|| (conn.ConnectionParams.userMinPoolSize && myPool.MinPoolSize !=
							conn.ConnectionParams.minPoolSize))
					{
						// update the appropriate values
						if(conn.ConnectionParams.userMaxPoolSize )
							myPool.MaxPoolSize = conn.ConnectionParams.maxPoolSize;
						// Only sizes the caller set explicitly are copied; a default in the
						// connection string never overrides a size set earlier on the pool.
						if( conn.ConnectionParams.userMinPoolSize)
							myPool.MinPoolSize = conn.ConnectionParams.minPoolSize;
						// recycle in-use connections
						myPool.RecycleInUseConnections(false);
						// delete any connections that are beyond the max (might happen when min > max)
						myPool.PruneIdleConnections(myPool.MaxPoolSize);
					}
					// Runs on every call, after any resize, so the pool is filled up to the
					// current minimum before a connection is handed out.
					myPool.CreateMinPooledConnections(conn);
				}
				// Called outside the pool lock; the pool's own method handles its locking.
				return myPool.GetPooledConnection(conn);
			}
			finally
			{
				if(helper != null)
					helper.Dispose();
			}
            
		}
		
		/*
		 * Finds or creates the pool for the connection and lets it supply
		 * the preparse cache for the connection.
		 *
		 * Parameters:
		 *	conn -- the CacheConnection to use to identify the CachePool
		 */
		internal static void GetPreparseCache(CacheADOConnection conn)
		{
			CachePool myPool;
			// The same find-or-create pattern as GetConnection, so both entry points share one
			// pool per connection key.
			lock(pools.SyncRoot)
			{
				if(!pools.Contains(conn.ConnectionKeyString))
				{
					myPool = new CachePool(conn);
					pools.Add(conn.ConnectionKeyString, myPool);
				}
				else
					myPool = (CachePool) pools[conn.ConnectionKeyString];
			}

			myPool.GetPreparseCache(conn);
		} // end GetPreparseCache
		
		/*
		 * Returns:
		 *	the count of all idle connections in all pools
		 */
		public static int IdleCount()
		{
			int count = 0;
			// The early return reads Count without the lock, which only skips work when the table
			// is empty.
			if(pools.Count == 0)
				return 0;
            lock(pools.SyncRoot)
			{	// Use an enumerator to go through each pool in the list
				IDictionaryEnumerator e = pools.GetEnumerator();
                while ( e.MoveNext()) 
					count += ((CachePool) pools[e.Key]).IdleCount;
			}
			return count;
		}

		/*
		 * Parameters:
		 *	the CacheConnection for which the pool will be found
		 *
		 * Returns:
		 *	the count of all idle connection in the pool with the indicated
		 *  connection
		 */
		public static int IdleCount(CacheADOConnection conn)
		{
			// No lock here; a missing key gives null from Hashtable, so a connection that never
			// reached a pool reports 0.
			CachePool pool = (CachePool) pools[conn.ConnectionKeyString];
			if(pool == null)
				return 0;
			return pool.IdleCount;
		}
		
		/*
		 * Returns:
		 *	the count of all connections in use in all pools
		 */
		public static int InUseCount()
		{
			int count = 0;
			if(pools.Count == 0)
				return 0;
			lock(pools.SyncRoot)
			{	// Use an enumerator to go through each pool in the list
				IDictionaryEnumerator e = pools.GetEnumerator();
				while ( e.MoveNext()) 
					count += ((CachePool) pools[e.Key]).InUseCount;
			}

			return count;

		}

		/*
		 * Parameters:
		 *	the CacheConnection for which the pool will be found
		 *
		 * Returns:
		 *	the count of all connection in use in the pool with the indicated
		 *  connection
		 */
		public static int InUseCount(CacheADOConnection conn)
		{
			CachePool pool = (CachePool) pools[conn.ConnectionKeyString];
			if(pool == null)
				return 0;
			return pool.InUseCount;
		}

		/*
		 * Recycles all the connections associated with a specific connection.
		 *		
		 * Parameters:  
		 *	conn -- the CacheConnection for which the pool will be found
		 *	remove -- whether or not to remove idle connections.
		 */
		public static void RecycleConnections(CacheADOConnection conn, bool remove)
		{
			LogHelper helper = null;
			if (conn.ConnectionParams.logFile != null)
				helper = new LogHelper(conn.ConnectionParams.logFile, "Remove idle connections: " + remove.ToString());
			
			try
			{
				CachePool myPool;
				lock(pools.SyncRoot)
				{
					myPool = (CachePool) pools[conn.ConnectionKeyString];
				}

				// A missing pool is normal for a connection that is already closed. An open
				// connection without a pool is reported as an error.
				if (myPool == null)
				{
					if (conn.IsClosed)
						return;
					else
						throw new CacheException("Pooling exception: Unable to find original pool for connection",conn);
				}
				// In-use connections are recycled first, then idle ones are removed when asked.
				myPool.RecycleInUseConnections(remove);
				if (remove)
					myPool.RemoveIdleConnections();
			}
			finally
			{
				if(helper != null)
					helper.Dispose();
			}
		}
        
		/*
		 * Marks or removes all connections associated with any connection.
		 * @param remove -- whether or not to remove idle connections.
		 */
		public static void RecycleAllConnections(bool remove)
		{
			if(pools.Count == 0)
				return;
				
			lock(pools.SyncRoot)
			{
				CachePool myPool;
				// Use an enumerator to go through each pool in the list
				IDictionaryEnumerator e = pools.GetEnumerator();
				while ( e.MoveNext()) 
				{
					myPool = pools[e.Key] as CachePool;
					myPool.RecycleInUseConnections(remove);
					if (remove)
						myPool.RemoveIdleConnections();
					// A pool emptied by a full removal goes back to a maximum of 5 and a minimum
					// of 0, so earlier user sizes no longer apply.
					if (remove &&  myPool.InUseCount == 0 && myPool.IdleCount == 0)
					{
						myPool.MaxPoolSize = 5;
						myPool.MinPoolSize = 0;
					}
				}
			}// lock(pools.SyncRoot)
		}

		/*
		 * Idles a connection by returning it to the connection pool.
		 *
		 * Parameters:
		 *	conn -- the CacheConnection to idle
		 */
		internal static void ReleaseConnection(CacheADOConnection conn)
		{
			LogHelper helper = null;
			if (conn.ConnectionParams.logFile != null)
				helper = new LogHelper(conn.ConnectionParams.logFile, "Return Connection to pool");
			
			try
			{
				// Read without the table lock; the pool was created when this connection was
				// handed out.
				CachePool myPool = (CachePool) pools[conn.ConnectionKeyString];
				if (myPool == null)
					throw new CacheException("Pooling exception: Unable to find original pool for connection", conn);
				myPool.ReleaseConnection(conn);
			}
			finally
			{
				if (helper != null)
					helper.Dispose();
			}
		}

		/*
		 * Removes all idle and in-use connection from the connection pool
		 */
		public static void RemoveAllPoolConnections()
		{
			if(pools.Count == 0)
				return;
			lock(pools.SyncRoot)
			{
				CachePool myPool;
				// Use an enumerator to go through each pool in the list
				IDictionaryEnumerator e = pools.GetEnumerator();
				while ( e.MoveNext()) 
				{
					myPool = pools[e.Key] as CachePool;
					myPool.RemoveIdleConnections();
					myPool.RemoveInuseConnections();
				}
				// Cleared under the same lock, so no pool is added in between and then dropped.
				pools.Clear();
			}
		}

		/*
		 * Removes all idle connections from the connection pool
		 */
		public static void RemoveAllIdleConnections()
		{
			if(pools.Count == 0)
				return;
			lock(pools.SyncRoot)
			{
				CachePool myPool;
				// Use an enumerator to go through each pool in the list
				IDictionaryEnumerator e = pools.GetEnumerator();
				while ( e.MoveNext()) 
				{
					myPool = pools[e.Key] as CachePool;
					myPool.RemoveIdleConnections();
				}
			}
		}

	}// CachePoolManager
}
