using System;
using System.Collections;

namespace InterSystems.Data.CacheClient {
	/// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/clspool"/>
  public sealed class CachePoolManager {
    /// <summary>
    /// Pools are keyed by the connection key string, so connections with equal keys share one
    /// CachePool; access is guarded by the table's SyncRoot.
    /// </summary>
    private static Hashtable pools = new Hashtable();

    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/propactivecount/*"/>
    public static int ActiveConnectionCount {
      // Sums both counters across all pools; each is read under its own lock, so the total is not
      // one consistent snapshot.
      get { return (IdleCount() +	InUseCount()); }
    }
    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methgetconn"/>
    internal static bool GetConnection(CacheADOConnection conn) {
      LogHelper mlog = null;
      if(conn.ConnectionParams.logFile != null)
        mlog = new LogHelper(conn.ConnectionParams.logFile, "Get Pooled Connection ");
      try {
        CachePool cp;
        // The lookup and insert happen under one lock, so two callers with the same key never
        // create two pools.
        lock(pools.SyncRoot) {
          if(!pools.Contains(conn.ConnectionKeyString)) {
            cp = new CachePool(conn);
            pools.Add(conn.ConnectionKeyString, cp);
          } else
            cp = pools[conn.ConnectionKeyString] as CachePool;
        }
        // Locking the pool, not the table, lets requests for other keys proceed while this pool is
        // resized.
        lock(cp) {
          // Only sizes the caller set explicitly can change the pool; when one differs, the pool
          // is reset to the new limits before a connection is handed out.
          if(conn.ConnectionParams.userMaxPoolSize && cp.MaxPoolSize != conn.ConnectionParams.maxPoolSize
              || conn.ConnectionParams.userMinPoolSize && cp.MinPoolSize != conn.ConnectionParams.minPoolSize) {
            if(conn.ConnectionParams.userMaxPoolSize)
              cp.MaxPoolSize =  conn.ConnectionParams.maxPoolSize;
            if(conn.ConnectionParams.userMinPoolSize)
              cp.MinPoolSize = conn.ConnectionParams.minPoolSize;
            // In-use connections are marked for recycling rather than closed, then idle ones are
            // pruned down to the new maximum.
            cp.RecycleInUseConnections(false);
            cp.PruneIdleConnections(cp.MaxPoolSize);
          }
          // Runs on every request, so the pool is filled to MinPoolSize even when the sizes did
          // not change.
          cp.CreateMinPooledConnections(conn);
        }
        // Called outside the pool lock; any waiting for a free connection happens inside
        // CachePool.
        return cp.GetPooledConnection(conn); 
      } finally {
        if(mlog != null)
          mlog.Dispose();
      }
    }
    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methgetpreparse"/>
    internal static void GetPreparseCache(CacheADOConnection conn) {
   
      CachePool cp;
      lock(pools.SyncRoot) {
        if(!pools.Contains(conn.ConnectionKeyString)) {
          cp = new CachePool(conn);
          pools.Add(conn.ConnectionKeyString, cp);
        } else
          cp = pools[conn.ConnectionKeyString] as CachePool;
      }
      // Creates the pool when missing, so the preparse cache exists even before any pooled
      // connection is requested.
      cp.GetPreparseCache(conn);
    }
    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methidlecount/*"/>
    public static int IdleCount() {
      int idle  = 0;
      // The unlocked Count check only skips the lock for an empty table; the sum itself is taken
      // under the lock.
      if(pools.Count == 0)
        return 0;
      lock(pools.SyncRoot) {
        IDictionaryEnumerator ide = pools.GetEnumerator();
        while(ide.MoveNext()) 
          idle += (pools[ide.Key] as CachePool).IdleCount;
      }
      return idle;
    }

    /// <summary>
    /// Return the idle connection count for this connection string.  This version is useful 
    /// if this function is being called from a connection event like StateChanged.  
    /// </summary>
    /// <param name="conn">Connection</param>
    /// <returns>Number of idle connections associated with object.</returns>
    public static int IdleCount(CacheADOConnection conn) {
       // Reads without the table lock, so it can be called from connection events; a missing key
       // yields 0.
       CachePool cp = (CachePool) pools[conn.ConnectionKeyString];
      if(cp == null)
        return 0;
      return cp.IdleCount;
    }

    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methincount/*"/>
    public static int InUseCount() {
      int inuse = 0 ;
      if(pools.Count == 0)
        return 0;
      lock(pools.SyncRoot) {
        IDictionaryEnumerator ide = pools.GetEnumerator();
        while(ide.MoveNext()) {
          inuse += (pools[ide.Key] as CachePool).InUseCount;
        }
      }
    
      return inuse;
    }

    /// <summary>
    /// Return the in use connection count for this connection string.  This version is useful 
    /// if this function is being called from a connection event like StateChanged.  
    /// </summary>
    /// <param name="conn">Connection</param>
    /// <returns>Number of in use connections associated with object.</returns>
    public static int InUseCount(CacheADOConnection conn) {
      CachePool cp = (CachePool) pools[conn.ConnectionKeyString];
      if(cp == null)
        return 0;
      return cp.InUseCount;
    }
    
    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methrecycleconnections"/>
    public static void RecycleConnections(CacheADOConnection conn, bool remove) {
      LogHelper mlog = null;
      if(conn.ConnectionParams.logFile != null)
        mlog = new LogHelper(conn.ConnectionParams.logFile, "Remove idle connections: " + remove.ToString());
      try {
        CachePool cp;
        lock(pools.SyncRoot) {
          cp = (CachePool) pools[conn.ConnectionKeyString];
        }
        // A missing pool is expected for a closed connection and is ignored; for an open one it is
        // an error.
        if(cp == null ) {
          if(conn.IsClosed)
            return;
          throw new CacheException("Pooling exception: Unable to find original pool for connection", conn);
        }
        // With remove false, in-use connections are only recycled; with remove true, idle ones are
        // also closed.
        cp.RecycleInUseConnections(remove);
        if(remove) {
          cp.RemoveIdleConnections();
        }
      } finally {
        if(mlog != null)
          mlog.Dispose();
      }
    }

    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methrecycleall"/>
    public static void RecycleAllConnections(bool remove) {

      if(pools.Count == 0)
        return;
      lock(pools.SyncRoot) {
        IDictionaryEnumerator ide = pools.GetEnumerator();
        while(ide.MoveNext()) {
          CachePool cp = pools[ide.Key] as CachePool;
          cp.RecycleInUseConnections(remove);
          if(remove) { //Remove all pools idle also.  This means no more connections are using this pool.
            cp.RemoveIdleConnections();
          }
          // Once a pool is fully emptied its sizes return to the defaults of 100 and 0, so the
          // next user's settings apply afresh.
          if(remove  && cp.InUseCount == 0 && cp.IdleCount == 0) {
            cp.MaxPoolSize = 100;
            cp.MinPoolSize = 0;
          }
        }
      }
    }

    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methreleaseconnection"/>
    internal static void ReleaseConnection(CacheADOConnection conn) {

      LogHelper mlog = null;
      if(conn.ConnectionParams.logFile != null)
        mlog = new LogHelper(conn.ConnectionParams.logFile, "Return Connection to pool");
      try {
        // The pool must already exist; a connection returned under a key that has no pool throws
        // instead of creating one.
        CachePool cp =  (CachePool) pools[conn.ConnectionKeyString];
        if(cp == null) {
          throw new CacheException("Pooling exception: Unable to find original pool for connection", conn);
        }
        cp.ReleaseConnection(conn);
      } finally {
        if(mlog != null)
          mlog.Dispose();
      }
    }
  
    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methremoveallpools"/>
    public static void RemoveAllPoolConnections() {
     
      if(pools.Count == 0)
        return;
      lock(pools.SyncRoot) {
        IDictionaryEnumerator ide = pools.GetEnumerator();
        while(ide.MoveNext()) {
          CachePool cp = pools[ide.Key] as CachePool;
          cp.RemoveIdleConnections();
          cp.RemoveInuseConnections();
        }
        // Runs under the same lock; pools are dropped entirely, so later requests build new ones
        // from their own settings.
        pools.Clear();
      }
    }
    
    /// <include file="Doc/Classes_Connections_CachePoolManager.xml" path="class/methremoveallidle"/>
    public static void RemoveAllIdleConnections() {
    
      if(pools.Count == 0)
        return;
      lock(pools.SyncRoot) {
        IDictionaryEnumerator ide = pools.GetEnumerator();
        while(ide.MoveNext()) {
          CachePool cp = pools[ide.Key] as CachePool;
          cp.RemoveIdleConnections();
        }
      }
    }

  }
}
