using System;
using System.Data.Common;
using System.Data;
using InterSystems.Data.IRISClient.Common;
using System.Collections.Specialized;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Represents a transaction to be made at a data source.
    /// </summary>
    public sealed class IRISTransaction : DbTransaction
    {
        private IRISADOConnection connection;
        private StringCollection savepoints;

        /// <summary>
        /// Initializes a new instance of the <see cref="IRISTransaction">class</see>.
        /// </summary>
        /// <param name="connection">A <see cref="IRISADOConnection"/> to use for the transaction.</param>
        internal IRISTransaction(IRISADOConnection connection)
        {
            this.connection = connection;
        }

        #region Implementation of IDisposable

        /// <summary>
        /// A transaction exists by turning auto-commit off on its connection; Commit and Rollback
        /// turn it back on.
        /// </summary>
        internal void BeginTransaction()
        {
            connection.AutoCommit = false;
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">Determines if managed resources should be released.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // if the transaction object is being disposed, pending operations should be rolled back
                if (this.connection != null && !connection.AutoCommit)
                {
                    // Rollback during dispose swallows ordinary failures so Dispose does not
                    // throw, but lets fatal runtime exceptions through.
                    try { this.Rollback(); }
                    catch (Exception e)
                    {
                        if ((e is StackOverflowException) || (e is OutOfMemoryException) || (e is NullReferenceException) || (e is AccessViolationException) ||
                            (e is System.Security.SecurityException) || (e is System.Threading.ThreadAbortException)) throw;
                    }
                }

                // Detaching here also makes any later Commit or Rollback on this object throw as
                // zombied.
                if (this.connection != null)
                {
                    // don't allow the transaction to affect the next user to retreive the connection.
                    this.savepoints = null;
                    this.connection.AutoCommit = true;
                    this.connection.weakTransaction = null;
                    this.connection = null;
                }
            }
        }

        #endregion

        /// <summary>
        /// Commits the database transaction.
        /// </summary>
        public override void Commit()
        {
            if (this.connection == null)
                throw ADP.TransactionZombied(this);
            this.connection.CheckState("CommitTransaction");
            // An auto-commit connection means the transaction already ended, so there is nothing
            // to commit.
            if (this.connection.AutoCommit)
            {
                throw ODC.NotInTransaction();
            }

            // To be a good ADO.NET citizen and not end up with pending transactions against the server
            // an auto-commit should occur for each save point that is still pending
            if (this.savepoints != null)
            {
                // One extra commit is issued per open savepoint, so with two savepoints three
                // commits go to the server in total.
                for (int i = 0; i < savepoints.Count; i++)
                    this.connection.commit();
                this.savepoints = null;
            }
            this.connection.commit();
            // restore the auto commit behavior on the connection
            this.connection.AutoCommit = true;
            this.connection.weakTransaction = null;
            this.connection = null;
        }

        /// <summary>
        /// Rolls back a transaction from a pending state.
        /// </summary>
        /// <remarks>
        /// The Rollback method is equivalent to the T-SQL ROLLBACK statement. It is 
        /// also called if the transaction is disposed before
        /// the transaction is committed, i.e. the transaction is still pending.
        /// </remarks>
        public override void Rollback()
        {
            if (this.connection == null)
                throw ADP.TransactionZombied(this);
            // The connection is detached in finally, so even a failed rollback ends this
            // transaction object.
            this.Connection.CheckState("RollbackTransaction");
            try
            {
                this.connection.rollback();
            }
            finally
            {
                this.savepoints = null;
                this.connection.AutoCommit = true;
                this.connection.weakTransaction = null;
                this.connection = null;
            }
        }

        /// <summary>
        /// Rolls back a transaction from a pending state.
        /// </summary>
        /// <param name="savePointName">Representing a pointed to which the transaction should be aborted to.</param>
        public void Rollback(string savePointName)
        {
            if (this.connection == null)
                throw ADP.TransactionZombied(this);
            // Rolling back to a savepoint requires a non-empty name that this object itself
            // created.
            if (InterSystems.Data.IRISClient.Common.ADP.IsEmpty(savePointName))
                throw new IRISException(new IRISError("Invalid transaction or invalid name for a point at which to save within the transaction.", "00000"), this.connection);
            else if (this.savepoints == null)
                throw new IRISException(new IRISError("No savepoints to Rollback transaction.", "00000"), this.connection);

            try
            {
                if (!this.savepoints.Contains(savePointName))
                    throw new IRISException(new IRISError("Invalid name for a point at which to save within the transaction.", "00000"), this.connection);

                // The name is concatenated into SQL; it could only have entered the collection
                // after passing the identifier check in Save.
                IRISCommand _cmd = new IRISCommand("ROLLBACK TO SAVEPOINT " + savePointName, this.connection, this);
                _cmd.ExecuteScalar();
                _cmd.close();

                // now remove the savepoint from the internal collection
                // this supports remove point out of order
                while (this.savepoints.Contains(savePointName))
                    this.savepoints.RemoveAt(this.savepoints.Count - 1);

                // if there are no more save points, clear out the structure.
                if (this.savepoints.Count == 0)
                    this.savepoints = null;
            }
            catch (System.Exception e)
            {
                // Only an exact IRISException is rewrapped as unsupported; every other exception
                // is rethrown.
                if (e.GetType() == typeof(IRISException))
                    throw new IRISException(new IRISError("This version of IRIS does not support Savepoints", "00001"), this.connection, e);
                throw;
            }
        }

        override protected DbConnection DbConnection
        {
            get { return this.Connection; }
        }

        /// <summary>
        /// Creates a point within a transaction to which the transaction can be aborted if part of the transaction is conditionally committed.
        /// </summary>
        /// <param name="savePointName">A <code>string</code> containing the name of the savePoint.</param>
        public void Save(string savePointName)
        {
            if (this.connection == null)
                throw InterSystems.Data.IRISClient.Common.ADP.TransactionZombied(this);
            // The character check matters because the name is written straight into the SAVEPOINT
            // statement.
            if (InterSystems.Data.IRISClient.Common.ADP.IsEmpty(savePointName) || !IsValidSavePointName(savePointName))
                throw new IRISException(new IRISError("Invalid transaction or invalid name for a point at which to save within the transaction.", "00000"), this.connection);

            if (this.savepoints == null)
                this.savepoints = new StringCollection();
            else if (this.savepoints.Contains(savePointName))
                throw new IRISException(new IRISError("Invalid savepoint name - already in use.", "00000"), this.connection);

            try
            {
                IRISCommand _cmd = new IRISCommand("SAVEPOINT " + savePointName, this.connection, this);
                _cmd.ExecuteScalar();
                _cmd.close();
                // The name is recorded only after the server accepted the statement, so a failed
                // SAVEPOINT leaves no entry.
                this.savepoints.Add(savePointName);
            }
            catch (Exception e)
            {
                // Any other exception type is rethrown, leaving the savepoint unrecorded.
                if (e.GetType() == typeof(IRISException))
                    throw new IRISException(new IRISError("This version of IRIS does not support Savepoints", "00001"), this.connection);
                throw;
            }
        }

        // A savepoint name is written into the SQL text, so it may only hold identifier characters.
        private static bool IsValidSavePointName(string savePointName)
        {
            foreach (char c in savePointName)
            {
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '%')
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Specifies the <see cref="IRISADOConnection"/> object to associate with the transaction.
        /// </summary>
        public IRISADOConnection Connection
        {
            [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.LinkDemand, Name = "FullTrust")]
            get { return this.connection; }
        }

        /// <summary>
        /// Specifies the <see cref="System.Data.IsolationLevel"/> for this transaction.
        /// </summary>
        public override IsolationLevel IsolationLevel
        {
            // Throws NullReferenceException once the transaction has been committed, rolled back
            // or disposed.
            get { return connection.IsolationLevel; }
        }
    }
}
