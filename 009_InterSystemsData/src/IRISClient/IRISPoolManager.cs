using System;
using System.Drawing.Printing;
using System.Collections;
using System.Net.Sockets;
using System.Security;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Static facade over per-key connection pools; every pool lives in one process-wide table
    /// keyed by the connection's key string, so connections with identical keys share a pool.
    /// </summary>
    public sealed class IRISPoolManager
    {

        /// <summary>
        /// Guarded by its SyncRoot for lookups and enumeration; a few readers below index it
        /// without the lock and rely on Hashtable allowing one writer with concurrent readers.
        /// </summary>
        static private Hashtable pools = new Hashtable();

        /// <summary>
        /// Returns the number of idle and in use connections in all pools
        /// </summary>
        public static int ActiveConnectionCount
        {
            // The two counts are taken under separate locks, so the sum can mix states if pools
            // change between the calls.
            get { return IdleCount() + InUseCount(); }
        }

        /// <summary>
        /// Determines the pool to use for the given connection, then requests a connection from that pool.
        /// </summary>
        /// <param name="conn">An <code>IRISADOConnection</code> object that represents a new connection to attach to the pool.</param>
        /// <returns><b>true</b> if the connection that is retrieved from the pool is an idle connection, <b>false</b> if it is a newly created connection</returns>
        internal static bool GetConnection(IRISADOConnection conn)
        {
            LogHelper log = null;
            // Logging is optional; a null LogHelper is allowed in the using block because using
            // skips Dispose on null.
            if (conn.ConnectionParams.logFile != null)
                log = new LogHelper(conn.ConnectionParams.logFile, "Get Pooled Connection ");
            using (log)
            {
                // Get pool, or create one if we need one
                IRISPool pool = null;
                // Lookup and insert must happen under one lock, otherwise two first callers with
                // the same key could both create a pool and the second Add would throw on the
                // duplicate key.
                lock (pools.SyncRoot)
                {
                    if (pools.Contains(conn.ConnectionKeyString))
                        pool = pools[conn.ConnectionKeyString] as IRISPool;
                    else
                    {
                        pool = new IRISPool(conn);
                        pools.Add(conn.ConnectionKeyString, pool);
                    }
                }

                // Only sizes the caller set explicitly count, and only when they differ from the
                // pool's current values; otherwise the pool keeps whatever sizes the first
                // connection gave it.
                if ((conn.ConnectionParams.userMaxPoolSize && pool.MaxPoolSize != conn.ConnectionParams.maxPoolSize)
                || (conn.ConnectionParams.userMinPoolSize && pool.MinPoolSize != conn.ConnectionParams.minPoolSize))
                {
                    // The write lock keeps readers of the pool from seeing a new max with an old
                    // min.
                    pool.rwl.EnterWriteLock();
                    try
                    {
                        if (conn.ConnectionParams.userMaxPoolSize)
                            pool.MaxPoolSize = conn.ConnectionParams.maxPoolSize;	// set MaxPoolSIze first so min pool size message will be correct (SQLSRV does it this way, as well)
                        if (conn.ConnectionParams.userMinPoolSize)
                            pool.MinPoolSize = conn.ConnectionParams.minPoolSize;
                    }
                    finally
                    {
                        pool.rwl.ExitWriteLock();
                    }

                    // Changing the pool size "rebalances" the pool, so open connections are recycled.
                    pool.RecycleInUseConnections(false);
                    // Prune to the new maximum before topping up to the minimum, so a shrink is
                    // applied before new idle connections are added.
                    pool.PruneIdleConnections(pool.MaxPoolSize);
                    pool.CreateMinPooledConnections(conn);
                }

                // request a connection from that pool.
                return pool.GetPooledConnection(conn);
            }
        }

        /// <summary>
        /// Determines the pool to use for the given connection, then retrieves the preparse cache for that pool from the server.
        /// </summary>
        /// <param name="conn">An <code>IRISADOConnection</code> object that represents the connection containing the preparse cache.</param>
        internal static void GetPreparseCache(IRISADOConnection conn)
        {
            // Get pool, or create one if we need one
            IRISPool pool = null;
            // Same get-or-create under the table lock as in GetConnection, so the preparse cache
            // request always has a pool to go to.
            lock (pools.SyncRoot)
            {
                if (pools.Contains(conn.ConnectionKeyString))
                    pool = pools[conn.ConnectionKeyString] as IRISPool;
                else
                {
                    pool = new IRISPool(conn);
                    pools.Add(conn.ConnectionKeyString, pool);
                }
            }

            // request a connection from that pool.
            pool.GetPreparseCache(conn);
        }

        /// <summary>
        /// Returns the number of idle connections in all pools
        /// </summary>
        public static int IdleCount()
        {
            IRISPool pool;
            int count = 0;

            // Empty-table shortcut read without the lock; a pool added concurrently may simply be
            // missed in this count.
            if (pools.Count == 0)
                return 0;

            lock (pools.SyncRoot)
            {
                IDictionaryEnumerator enumerator = pools.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    // Indexes the table by key rather than using enumerator.Value; both are read
                    // while the lock is held.
                    pool = pools[enumerator.Key] as IRISPool;
                    count += pool.IdleCount;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the number of idle connections for the pool associated with the given IRISConnection object
        /// </summary>
        public static int IdleCount(IRISADOConnection conn)
        {
            // Unlocked read; a missing key gives null from the Hashtable indexer, so an unknown
            // connection reports zero rather than throwing.
            IRISPool pool = (IRISPool)pools[conn.ConnectionKeyString];
            if (pool == null)
                return 0;

            return pool.IdleCount;
        }

        /// <summary>
        /// Counts the number of connections in use in all connection pools.
        /// </summary>
        public static int InUseCount()
        {
            IRISPool pool;
            int count = 0;

            if (pools.Count == 0)
                return 0;

            lock (pools.SyncRoot)
            {
                IDictionaryEnumerator enumerator = pools.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    pool = pools[enumerator.Key] as IRISPool;
                    count += pool.InUseCount;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the number of connections in use for the pool associated with the given IRISConnection object
        /// </summary>
        public static int InUseCount(IRISADOConnection conn)
        {
            // Same unlocked lookup as the idle overload; an unknown key counts as zero in use.
            IRISPool pool = (IRISPool)pools[conn.ConnectionKeyString];
            if (pool == null)
                return 0;

            return pool.InUseCount;
        }

        /// <summary>
        /// Mark the connections in the pool(s) with the given parameters for recycling.
        /// </summary>
        public static void RecycleConnections(IRISADOConnection conn, bool remove)
        {
            LogHelper log = null;
            if (conn.ConnectionParams.logFile != null)
                log = new LogHelper(conn.ConnectionParams.logFile, "Remove idle connections: " + remove.ToString());
            using (log)
            {
                IRISPool pool;
                lock (pools.SyncRoot)
                {
                    pool = (IRISPool)pools[conn.ConnectionKeyString];
                }

                // A missing pool with a closed connection is treated as nothing to do; with an
                // open connection it is an error because the connection cannot be recycled
                // anywhere.
                if (pool == null)
                {
                    // if the original pool was destroyed (i.e. app domain unloaded) and the connection is closed, just return.
                    if (conn.IsClosed)
                        return;

                    throw new IRISException("Pooling exception: Unable to find original pool for connection", conn);
                }
                // In-use connections are flagged first; only with remove are idle ones also
                // dropped, so without it idle connections stay pooled.
                pool.RecycleInUseConnections(remove);
                if (remove)
                    pool.RemoveIdleConnections();
            }
        }

        /// <summary>
        /// Mark all connections in the pools for recycling. Called by the Connection.ClearAllPools() static method
        /// </summary>
        public static void RecycleAllConnections(bool remove)
        {
            IRISPool pool;

            if (pools.Count == 0)
                return;

            lock (pools.SyncRoot)
            {
                IDictionaryEnumerator enumerator = pools.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    pool = pools[enumerator.Key] as IRISPool;
                    pool.RecycleInUseConnections(remove);
                    if (remove)
                        pool.RemoveIdleConnections();

                    // Once a purge leaves a pool completely empty its sizes go back to 100 and 0,
                    // so the next connection's own settings can rebalance from defaults.
                    if (remove    // if we are requesting a purge of the connctions, 
                        && pool.InUseCount == 0 // and if there are no connections in use, 
                        && pool.IdleCount == 0) // and if there are no idle connections
                    {
                        pool.MaxPoolSize = 100;	// set the pool size back to defaults so that the purge "starts over"
                        pool.MinPoolSize = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Releases a connection back into the associated pool
        /// </summary>
        internal static void ReleaseConnection(IRISADOConnection conn)
        {
            LogHelper log = null;
            if (conn.ConnectionParams.logFile != null)
                log = new LogHelper(conn.ConnectionParams.logFile, "Return Connection to pool");
            using (log)
            {
                IRISPool pool = (IRISPool)pools[conn.ConnectionKeyString];
                // Releasing into a missing pool always throws, even for a closed connection,
                // unlike RecycleConnections.
                if (pool == null)
                {
                    throw new IRISException("Pooling exception: Unable to find original pool for connection", conn);
                }

                pool.ReleaseConnection(conn);
            }
        }

        /// <summary>
        /// Remove all connections from all pools.
        /// </summary>
        public static void RemoveAllPoolConnections()
        {
            IRISPool pool;

            if (pools.Count == 0)
                return;

            lock (pools.SyncRoot)
            {
                IDictionaryEnumerator enumerator = pools.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    pool = pools[enumerator.Key] as IRISPool;
                    // Idle connections go before in-use ones; after the loop the whole table is
                    // cleared under the same lock, so later requests create fresh pools.
                    pool.RemoveIdleConnections();
                    pool.RemoveInuseConnections();
                }
                // clear the collection (removes the pools)
                pools.Clear();
            }
        }

        /// <summary>
        /// Remove all idle connections from all pools.
        /// </summary>
        public static void RemoveAllIdleConnections()
        {
            IRISPool pool;
            if (pools.Count == 0)
                return;

            lock (pools.SyncRoot)
            {
                IDictionaryEnumerator enumerator = pools.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    pool = pools[enumerator.Key] as IRISPool;
                    pool.RemoveIdleConnections();
                }
            }
        }

    }

}
