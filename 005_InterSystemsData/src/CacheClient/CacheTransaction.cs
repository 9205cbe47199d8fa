using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using InterSystems.Data.CacheClient.Common;

namespace InterSystems.Data.CacheClient
{
	public sealed class CacheTransaction : DbTransaction
	{
		private CacheADOConnection connection;


		private ArrayList savepoints;

		internal CacheTransaction(CacheADOConnection connection)
		{
			this.connection = connection;
		}

		internal void BeginTransaction()
		{
			// A transaction is only the connection with autocommit off; no server command is sent
			// here.
			connection.AutoCommit = false;
		}
		
		
		public override void Commit()
		{
			if(connection==null){
				throw ADP.TransactionZombied(this);
			}

			connection.CheckState("CommitTransaction");
			if(connection.AutoCommit){
				throw ODC.NotInTransaction();
			}
			if(savepoints!=null)
			{
				// One extra commit is sent for each active savepoint, before the final commit, so
				// every savepoint level is ended.
				for(int i=0; savepoints.Count>i;i++)
				{
					connection.commit();
				}
				savepoints=null;
			}
			connection.commit();
			connection.AutoCommit=true;
			connection.weakTransaction = null;
			// Clearing the connection marks the transaction finished; any later call throws
			// TransactionZombied.
			connection = null;
		}
		

		override protected void Dispose(bool disposing)
		{
			// dispose managed resources
			if(disposing)
			{
				// Disposing a transaction that is still open rolls it back. Ordinary rollback
				// failures are ignored so Dispose can finish, but fatal runtime errors are
				// rethrown.
				if (connection!=null && !connection.AutoCommit)
				{
					try
					{
						Rollback();
					}
	
					catch(Exception e) 
					{ 	
						if(e is System.StackOverflowException){
							throw;
						}
						if(e is System.OutOfMemoryException) {
							throw;
						}
						if(e is System.NullReferenceException) {
							throw;
						}
						if(e is System.Security.SecurityException) {
							throw;
						}
						if(e is System.Threading.ThreadAbortException) {
							throw;
						}
					}
				}
				// Rollback already clears the connection; this resets state when Rollback did not
				// run or threw before clearing it.
				if (connection!=null)
                {
					// set empty savepoints table
                    savepoints = null;
					connection.AutoCommit=true;
					connection.weakTransaction = null;
	                connection = null;
				}
          
            }
		}

		public override void Rollback()
		{
			if(connection==null){
				throw ADP.TransactionZombied(this);
			}

			this.Connection.CheckState("RollbackTransaction");
			try
			{
				// The finally block always ends the transaction locally, even when the server
				// rollback fails.
				connection.rollback();
			}
			finally
			{
				// empty savepoints table
				savepoints = null;
				connection.AutoCommit=true;
				connection.weakTransaction = null;
				connection = null;
			}

		}

		public void Rollback(string savePointName)
		{
			// Check is connection open before attempting to do a rollback
			if(connection==null)
				throw ADP.TransactionZombied(this);
			
			if(InterSystems.Data.CacheClient.Common.ADP.IsEmpty(savePointName))
				throw new CacheException(new CacheError("Invalid transaction or invalid name for a point at which to save within the transaction.",
					"00000"), connection);

			if (savepoints == null)
				throw new CacheException( new CacheError("No savepoints to Rollback transaction.",
					"00000"), connection);
			try 
			{
				// Is the save point in the collection?
				if(!savepoints.Contains(savePointName))
					throw new CacheException(new CacheError("Invalid name for a point at which to save within the transaction.",
						"00000"), connection);
				// The name is put straight into the SQL text. Save only stores names that pass
				// IsValidSavePointName, and Contains above allows only those.
				CacheCommand command = new CacheCommand("ROLLBACK TO SAVEPOINT "+ savePointName, connection, this);
					command.ExecuteScalar();
					command.close();
				// delete the savepoint
				while(savepoints.Contains(savePointName))
					savepoints.RemoveAt(savepoints.Count-1);
				
				// if all save points are deleted, no need to keep empty array
				if(savepoints.Count == 0)
					savepoints = null;
			}
			catch(Exception rollbackException) {
				// Only an exact CacheException is reported, as unsupported savepoints; any other
				// exception type is rethrown.
				if(rollbackException.GetType().Equals(typeof(CacheException)))
				{
					throw new CacheException(new CacheError("This version of Cache does not support " + 
						"Savepoints","00001"), connection,rollbackException);
				}
				throw;
			}
		}  



		/// <summary>
		/// A connection may be null after the transaction has been released.
		/// </summary>
		protected override DbConnection DbConnection
		{
			get{return Connection;}
		}


		public void Save(string savePointName)
		{
			// Check is connection open before attempting to do a save
			if(connection==null)
				throw ADP.TransactionZombied(this);
			
			// The name is checked before the collection is touched, so a rejected name never
			// leaves an empty list behind.
			if(InterSystems.Data.CacheClient.Common.ADP.IsEmpty(savePointName) || !IsValidSavePointName(savePointName))
				throw new CacheException(new CacheError("Invalid transaction or invalid name for a point at which to save within the transaction.",
					"00000"), connection);
			
			// initial the save point collection when saving first save point
			if(savepoints == null )
				savepoints = new ArrayList();
				
			// each savepoint should have ia unique name
			else if(savepoints.Contains(savePointName))
				throw new CacheException(new CacheError("Invalid savepoint name - already in use.",
					"00000"),connection) ;
			try{
				// Causes an exception if this version of cache doesn't support savepoints
				CacheCommand command = new CacheCommand("SAVEPOINT "+ savePointName, connection, this);
				command.ExecuteScalar();
				command.close();
				// add save point to the collection
				savepoints.Add(savePointName);
			}
			// catch exception if this version of Cache does not support savepoints
			catch(Exception saveException){
				if(saveException.GetType().Equals(typeof(CacheException)))
				{
					throw new CacheException(new CacheError("This version of Cache does not support " + 
						"Savepoints","00001"), connection);
				}
				throw;
			}
		}  // end Savepoints() method  

		// a savepoint name is written into the SQL text, so it must be a plain identifier
		private static bool IsValidSavePointName(string name)
		{
			for(int i=0; i<name.Length; i++)
			{
				char c = name[i];
				// Letters, underscore and percent are allowed anywhere, digits only after the
				// first character. An empty name passes here but is rejected by IsEmpty.
				if(!(char.IsLetter(c) || c=='_' || c=='%' || (i>0 && char.IsDigit(c))))
					return false;
			}
			return true;
		}
		

		public CacheADOConnection Connection
		{
			get {return connection;}
		}

		public override System.Data.IsolationLevel IsolationLevel
		{
			// This throws NullReferenceException once the transaction has ended and the connection
			// is null.
			get {return this.connection.TransactionIsolation;}
		}
	}

}
