using System.Data;
using System.Data.Common;

namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// Represents a set of data commands and a database connection that are used to fill the DataSet and update a Caché database.
    /// </summary>
    public sealed class CacheDataAdapter : DbDataAdapter, IDbDataAdapter, System.ICloneable
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the CacheDataAdapter class.
        /// </summary>
        public CacheDataAdapter()
        {
            // No finalizer runs for this instance, so cleanup happens only through Dispose.
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Initializes a new instance of the CacheDataAdapter class with the specified selectCommand.
        /// </summary>
        /// <param name="selectCommand">A CacheCommand from which the SelectCommand property is initialized.</param>
        public CacheDataAdapter(CacheCommand selectCommand)
        {
            System.GC.SuppressFinalize(this);
            this.SelectCommand = selectCommand;
        }

        /// <summary>
        /// Initializes a new instance of the CacheDataAdapter class with a SelectCommand.
        /// </summary>
        /// <param name="selectCommandText">The text of the query.</param>
        /// <param name="selectConnection">A CacheADOConnection that represents the connection.</param>
        public CacheDataAdapter(string selectCommandText, CacheADOConnection selectConnection)
        {
            System.GC.SuppressFinalize(this);
            this.SelectCommand = new CacheCommand(selectCommandText, selectConnection);
        }

        /// <summary>
        /// Initializes a new instance of the CacheDataAdapter class with a SelectCommand and a connection string.
        /// </summary>
        /// <param name="selectCommandText">The text of the query.</param>
        /// <param name="selectConnectionString">The connection string.</param>
        public CacheDataAdapter(string selectCommandText, string selectConnectionString)
        {
            System.GC.SuppressFinalize(this);
            // The connection is built from the string here and is reachable only through
            // SelectCommand.Connection.
            this.SelectCommand = new CacheCommand(selectCommandText, new CacheADOConnection(selectConnectionString));
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        private CacheDataAdapter(CacheDataAdapter adapter) : base(adapter) 
        {
            System.GC.SuppressFinalize(this);
        }
        #endregion Constructors

        #region Attributes
        /// <summary>
        /// These objects are used only as identity keys into the component's Events list, so each
        /// event gets its own entry even though both keys hold no data.
        /// </summary>
        private static readonly object EventRowUpdated = new object();
        private static readonly object EventRowUpdating = new object();
        #endregion Attributes

        #region Events
        /// <summary>
        /// Occurs during Update before a command is executed against the data source.
        /// </summary>
        public event CacheRowUpdatingEventHandler RowUpdating
        {
            add
            {
                CacheRowUpdatingEventHandler handler = (CacheRowUpdatingEventHandler)Events[EventRowUpdating];
                // A handler whose target is a CacheCommandBuilder replaces the builder handler
                // already in the chain (as found by FindBuilder), so a second builder does not
                // stack on the first. Handlers from other targets are never removed here.
                if ((handler != null) && (value.Target is CacheCommandBuilder))
                {
                    CacheRowUpdatingEventHandler builder = (CacheRowUpdatingEventHandler)CacheCommandBuilder.FindBuilder(handler);
                    if (builder != null)
                    {
                        Events.RemoveHandler(EventRowUpdating, builder);
                    }
                }
                Events.AddHandler(EventRowUpdating, value);
            }
            remove
            {
                Events.RemoveHandler(EventRowUpdating, value);
            }
        }
        /// <summary>
        /// Occurs during Update after a command is executed against the data source.
        /// </summary>
        public event CacheRowUpdatedEventHandler RowUpdated
        {
            add
            {
                Events.AddHandler(EventRowUpdated, value);
            }
            remove
            {
                Events.RemoveHandler(EventRowUpdated, value);
            }
        }
        #endregion Events

        #region CreateEvents

        /// <summary>
        /// Creates the provider-specific arguments for the RowUpdated event.
        /// </summary>
        override protected RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
        {
            // The adapter's event handlers rely on receiving this Cache-specific argument type.
            return new CacheRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
        }

        /// <summary>
        /// Creates the provider-specific arguments for the RowUpdating event.
        /// </summary>
        override protected RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
        {
            // OnRowUpdating casts to this type, so the two must match.
            return new CacheRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
        }
        # endregion CreateEvents

        #region Destructors
        /// <summary>
        /// Disposes SelectCommand if disposing is true.
        /// </summary>
        override protected void Dispose(bool disposing)
        {
            // Only SelectCommand is disposed; the insert, update and delete commands stay with
            // whoever assigned them.
            if(disposing && SelectCommand != null)
            {
                SelectCommand.Dispose();
                // Clearing the reference makes a repeated Dispose call skip the command instead of
                // disposing it twice.
                SelectCommand = null; 
            }
            base.Dispose(disposing);
        }
        #endregion Destructors

        #region EventHandlers
		protected override void OnRowUpdated(RowUpdatedEventArgs value) 
        {
            CacheRowUpdatedEventHandler handler = (CacheRowUpdatedEventHandler)Events[EventRowUpdated];
            // Handlers run only when the arguments are the Cache-specific type, which
            // CreateRowUpdatedEvent guarantees for the arguments this adapter creates; other
            // argument types skip straight to the base call.
            if ((handler != null) && (value is CacheRowUpdatedEventArgs))
            {
                handler(this, (CacheRowUpdatedEventArgs)value);
            }
            // The base call comes after the Cache handlers, so they see and can change the
            // arguments first.
            base.OnRowUpdated(value);
        }

		protected override void OnRowUpdating(RowUpdatingEventArgs value) 
        {
            CacheRowUpdatingEventHandler handler = (CacheRowUpdatingEventHandler)Events[EventRowUpdating];
            // The same type check applies as for RowUpdated; CreateRowUpdatingEvent supplies the
            // matching type.
            if ((handler != null) && (value is CacheRowUpdatingEventArgs))
            {
                handler(this, (CacheRowUpdatingEventArgs)value);
            }
            // The base call runs after the Cache handlers, so a status they set is already in
            // place when it runs.
            base.OnRowUpdating(value);
        }

        object System.ICloneable.Clone()
        {
            // The clone is built by the private constructor, which passes the source to the base
            // DbDataAdapter copy constructor.
            return new CacheDataAdapter(this);
        }
        #endregion EventHandlers

        #region Properties
        /// <summary>
        /// Gets or sets the delete statement for updating rows in the data source.
        /// </summary>
        public CacheCommand DeleteCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the insert statement for adding rows in the data source.
        /// </summary>
        public CacheCommand InsertCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the select statement for returning rows from the data source.
        /// </summary>
        public CacheCommand SelectCommand
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets an update statement for updating rows in the data source.
        /// </summary>
        public CacheCommand UpdateCommand
        {
            get;
            set;
        }

        IDbCommand IDbDataAdapter.DeleteCommand
        {
            get
            {
                return this.DeleteCommand;
            }
            set
            {
                // A value that is not a CacheCommand throws InvalidCastException; null is accepted
                // and clears the command.
                this.DeleteCommand = (CacheCommand)value;
            }
        }
        IDbCommand IDbDataAdapter.InsertCommand
        {
            get
            {
                return this.InsertCommand;
            }
            set
            {
                // The same cast rule applies as for DeleteCommand: a non-CacheCommand throws, and
                // null clears the command.
                this.InsertCommand = (CacheCommand)value;
            }
        }
        IDbCommand IDbDataAdapter.SelectCommand
        {
            get
            {
                return this.SelectCommand;
            }
            set
            {
                // The same cast rule applies: a non-CacheCommand throws, and null clears the
                // command.
                this.SelectCommand = (CacheCommand)value;
            }
        }
        IDbCommand IDbDataAdapter.UpdateCommand
        {
            get
            {
                return this.UpdateCommand;
            }
            set
            {
                // The same cast rule applies: a non-CacheCommand throws, and null clears the
                // command.
                this.UpdateCommand = (CacheCommand)value;
            }
        }
        #endregion Properties
    }
}
