/*
 * Tracks one transaction on a connection. BeginTransaction switches the connection off
 * auto-commit, and Commit, Rollback or Dispose end the transaction by restoring auto-commit,
 * clearing the connection's weakTransaction and dropping the connection reference. After that,
 * every method that checks the reference throws a zombied-transaction error. Named savepoints are
 * sent as SAVEPOINT and ROLLBACK TO SAVEPOINT commands, and their names are kept in order in a
 * list that is created on the first Save and reset to null when it empties.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using System.Data.Common;
using System.Text.RegularExpressions;
using InterSystems.Data.CacheClient.Common;

namespace InterSystems.Data.CacheClient {
 	/// <include file="Doc/Classes_Connections_CacheTransaction.xml" path="class/clsdef/*"/>
  public sealed class CacheTransaction : DbTransaction {

    private CacheADOConnection connection;
    /// <summary>
    /// Savepoint names in creation order; null when there are none.
    /// </summary>
    private StringCollection savepoints;

    internal CacheTransaction(CacheADOConnection connection) {
      this.connection = connection;
    }

    internal void BeginTransaction(){
      connection.AutoCommit = false;
    }
    
    /// <include file="Doc/Classes_Connections_CacheTransaction.xml" path="class/methcommit/*"/>
    public override void Commit() {
      if(connection == null)
        throw ADP.TransactionZombied(this);
      connection.CheckState("CommitTransaction");
      if(connection.AutoCommit) throw ODC.NotInTransaction();
      if(savepoints != null) {
        // The connection is committed once for each recorded savepoint and once more below, so two
        // savepoints give three commit calls.
        for(int i = 0; savepoints.Count > i; i++) {
          connection.commit();
        }
        this.savepoints = null;
      }
      connection.commit();
      connection.AutoCommit = true;
      connection.weakTransaction = null;
      // Dropping the reference makes any later call on this object throw the zombied error.
      connection = null;
    }

    protected override void Dispose(Boolean disposing) {
      if(disposing)
      	
      {
        // A transaction still open at dispose is rolled back; only the listed severe exceptions
        // escape, and the rest are swallowed so dispose does not throw.
        if(connection != null && !connection.AutoCommit) {
          try {
            Rollback();
          } catch(System.StackOverflowException ex) {
            throw;
          } 
          catch(System.OutOfMemoryException ex) { throw; }
          catch(System.NullReferenceException ex) { throw; }
          catch(System.AccessViolationException ex) { throw; }
          catch(System.Security.SecurityException ex) { throw; }
          catch(System.Threading.ThreadAbortException ex) { throw; }
          catch { /* ignore non-catastrophic exceptions */ }
        }
        // Rollback already clears the connection, so this reset runs only when the connection was
        // back in auto-commit mode.
        if(connection != null) {
          savepoints = null;
          connection.AutoCommit = true;
          connection.weakTransaction = null;
          connection = null;
        }
      }
    }
    
    /// <include file="Doc/Classes_Connections_CacheTransaction.xml" path="class/methrollback/*"/>
    public override void Rollback() {
      if(connection == null)
        throw ADP.TransactionZombied(this);
      Connection.CheckState("RollbackTransaction");
       try {
        connection.rollback();
      } finally {
        savepoints = null;
        connection.AutoCommit = true;
        connection.weakTransaction = null;
        connection = null;
      }
    }
    
    /// <include file="Doc/Classes_Connections_CacheTransaction.xml" path="class/methrollbacksavept/*"/>
    public void Rollback(string savePointName) {
      if(connection == null)
        throw ADP.TransactionZombied(this);
      if(ADP.IsEmpty(savePointName) || !IsValidSavepointName(savePointName)) {
        throw new CacheException(
          new CacheError("Invalid transaction or invalid name for a point at which to save within the transaction.",
          "00000"), this.connection);
      }
      if(savepoints == null) {
        throw new CacheException(
          new CacheError("No savepoints to Rollback transaction.",
          "00000"), this.connection);
      }
      try {
      if(!savepoints.Contains(savePointName)) {
        throw new CacheException(
          new CacheError("Invalid name for a point at which to save within the transaction.",
          "00000"), this.connection);
      }
      CacheCommand cmd = new CacheCommand("ROLLBACK TO SAVEPOINT " + savePointName, connection, this);
      cmd.ExecuteScalar();
      cmd.close();
      // Names are removed from the end until the target is gone, which drops it and every later
      // savepoint; rolling back to b from [a, b, c] leaves [a].
      while(savepoints.Contains(savePointName)) {
        savepoints.RemoveAt(savepoints.Count-1);
      }
      if(savepoints.Count==0)
        this.savepoints = null;
      } catch(Exception e) {
        // Only an exact CacheException is reported as missing savepoint support; other exceptions,
        // including subclasses, are rethrown.
        if(e.GetType() == typeof(CacheException))
          throw new CacheException(
            new CacheError("This version of Cache does not support Savepoints",
            "00001"),this.connection, e);
        throw;
      }
    }

    protected override DbConnection DbConnection {
      // Returns the typed connection, which is null once the transaction has ended.
      get { return Connection; }
    }

    /// <include file="Doc/Classes_Connections_CacheTransaction.xml" path="class/methsave/*"/>
    public void Save(string savePointName) {
      if(connection == null)
        throw ADP.TransactionZombied(this);
      if(ADP.IsEmpty(savePointName) || !IsValidSavepointName(savePointName)) {
        throw new CacheException(
          new CacheError("Invalid transaction or invalid name for a point at which to save within the transaction.",
          "00000"), this.connection);
      }
      // The list is created on first use, and a duplicate name is rejected before any command is
      // sent.
      if(this.savepoints == null)
        this.savepoints = new StringCollection();
      else if (savepoints.Contains(savePointName)) {
        throw new CacheException(
          new CacheError("Invalid savepoint name - already in use.",
          "00000"), this.connection);
      }
      try{   
      // The name is joined into the SQL text, which is why IsValidSavepointName checks it first.
      CacheCommand cmd = new CacheCommand("SAVEPOINT " + savePointName, 
        connection, this);
      cmd.ExecuteScalar();
      cmd.close();
      // The name is recorded only after the server accepts the command, so a failed SAVEPOINT
      // leaves the list unchanged.
      savepoints.Add(savePointName);
      } 
      catch(Exception e) {
        // An exact CacheException is reported as missing savepoint support, here without the
        // original as the inner exception.
        if(e.GetType() == typeof(CacheException))
          throw new CacheException(
            new CacheError("This version of Cache does not support Savepoints",
            "00001"),this.connection);
        throw;
      }
    }

    private static bool IsValidSavepointName(string name) {
      // Accepts one or more word characters or the symbols %, $, @ and #; spaces, quotes and
      // semicolons fail, so "sp1" passes and "sp 1" does not.
      return Regex.IsMatch(name, @"^[\w%$@#]+$");
    }


    new public CacheADOConnection Connection { 
      get {
        return this.connection;
      }
    }
    public override System.Data.IsolationLevel IsolationLevel {
      get {	
        return connection.IsolationLevel; 
      }
    }
  }
}
