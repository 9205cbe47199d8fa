/*
 * Specializes the ADO.NET data adapter for IRIS commands. The four commands are stored as
 * IRIS-typed properties and also exposed through IDbDataAdapter by casting. During updates, the
 * base DbDataAdapter pipeline gets IRIS-specific row event arguments from the two factory
 * overrides. OnRowUpdating and OnRowUpdated pass those arguments to handlers stored in the
 * inherited Events list, then call the base hooks.
 */
using System;
using System.Data;
using System.Data.Common;

namespace InterSystems.Data.IRISClient
{
	public sealed class IRISDataAdapter : System.Data.Common.DbDataAdapter, System.Data.IDbDataAdapter, System.Data.IDataAdapter, System.ICloneable
	{
        public event IRISRowUpdatingEventHandler RowUpdating
        {
            add
            {
                IRISRowUpdatingEventHandler rowUpdating = (IRISRowUpdatingEventHandler) Events[EventRowUpdating];
                // If a command builder subscribes while handlers already exist, the existing
                // handler that IRISCommandBuilder.FindBuilder picks out is removed first, so
                // repeated builder attachment replaces that handler rather than stacking another.
                if ((rowUpdating != null) && (value.Target is IRISCommandBuilder))
                {
                    IRISRowUpdatingEventHandler check = (IRISRowUpdatingEventHandler) IRISCommandBuilder.FindBuilder(rowUpdating);
                    if (check != null)
                    {
                        Events.RemoveHandler(EventRowUpdating, check);
                    }
                }
                Events.AddHandler(EventRowUpdating, value);
            }
            remove
            {
                Events.RemoveHandler(EventRowUpdating, value);
            }
        }

        public event IRISRowUpdatedEventHandler RowUpdated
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

        /// <summary>
        /// Static keys into the inherited Events list, one per event; they are distinct objects, so
        /// the two handler lists never mix.
        /// </summary>
        private static readonly object EventRowUpdated;
        private static readonly object EventRowUpdating;

        static IRISDataAdapter()
        {
            EventRowUpdated = new object();
            EventRowUpdating = new object();
        }

        public IRISDataAdapter()
        {
            // Takes the object off the finalization queue, so the inherited finalizer does not run
            // Dispose(false) later.
            GC.SuppressFinalize(this);
        }

        public IRISDataAdapter(IRISCommand selectCommand)
        {
            GC.SuppressFinalize(this);
            SelectCommand = selectCommand;
        }

		/// <summary>
		/// Used only by Clone; any copying is done by the base copy constructor, and this class
		/// copies nothing itself.
		/// </summary>
		private IRISDataAdapter (IRISDataAdapter adapter)
			: base (adapter)
        {
            GC.SuppressFinalize(this);
        }

		public IRISDataAdapter (string selectCommandText, IRISADOConnection selectConnection)
        {
            GC.SuppressFinalize(this);
            SelectCommand = new IRISCommand(selectCommandText, selectConnection);
        }

        public IRISDataAdapter(string selectCommandText, string selectConnectionString)
        {
            GC.SuppressFinalize(this);
            SelectCommand = new IRISCommand(selectCommandText, new IRISADOConnection(selectConnectionString));
        }

		protected override RowUpdatedEventArgs CreateRowUpdatedEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new IRISRowUpdatedEventArgs(dataRow, command, statementType, tableMapping);
		}

		protected override RowUpdatingEventArgs CreateRowUpdatingEvent(DataRow dataRow, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
		{
			return new IRISRowUpdatingEventArgs(dataRow, command, statementType, tableMapping);
		}

		protected override void Dispose (bool disposing)
		{
			// Only the select command is disposed and cleared here; the other three command
			// properties are left as they are.
			if (disposing && SelectCommand != null) {
				SelectCommand.Dispose ();
				SelectCommand = null;
			}
			base.Dispose (disposing);
		}

		protected override void OnRowUpdated(RowUpdatedEventArgs value)
		{
			IRISRowUpdatedEventHandler handler = (IRISRowUpdatedEventHandler)Events[EventRowUpdated];
			// Handlers run only when the arguments are IRIS-typed, as CreateRowUpdatedEvent
			// produces; the base hook runs afterwards in every case.
			if ((null != handler) && (value is IRISRowUpdatedEventArgs))
			{
				handler(this, (IRISRowUpdatedEventArgs)value);
			}
			base.OnRowUpdated(value);
		}

		protected override void OnRowUpdating(RowUpdatingEventArgs value)
		{
			IRISRowUpdatingEventHandler handler = (IRISRowUpdatingEventHandler)Events[EventRowUpdating];
			// Registered handlers run before the base hook, so changes they make to the arguments
			// are already in place when it runs.
			if ((null != handler) && (value is IRISRowUpdatingEventArgs))
			{
				handler(this, (IRISRowUpdatingEventArgs)value);
			}
			base.OnRowUpdating(value);
		}

		object System.ICloneable.Clone()
		{
			return new IRISDataAdapter(this);
		}

		public IRISCommand DeleteCommand { get; set; }

		public IRISCommand InsertCommand { get; set; }

		public IRISCommand SelectCommand { get; set; }

		public IRISCommand UpdateCommand { get; set; }

		IDbCommand IDbDataAdapter.DeleteCommand
		{
		    get => DeleteCommand;
		    // A command that is not an IRISCommand makes the cast throw InvalidCastException,
		    // while null is stored as null.
		    set => DeleteCommand = (IRISCommand) value;
		}

		IDbCommand IDbDataAdapter.InsertCommand
		{
		    get => InsertCommand;
		    set => InsertCommand = (IRISCommand) value;
		}

		IDbCommand IDbDataAdapter.SelectCommand
		{
		    get => SelectCommand;
		    set => SelectCommand = (IRISCommand) value;
		}

		IDbCommand IDbDataAdapter.UpdateCommand
		{
		    get => UpdateCommand;
		    set => UpdateCommand = (IRISCommand) value;
		}
	}
}
