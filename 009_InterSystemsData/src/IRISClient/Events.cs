using System.Data;
using System.Data.Common;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Represents the method that will handle the <see cref="IRISDataAdapter.RowUpdating"/> event of a <see cref="IRISDataAdapter"/>.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="IRISRowUpdatingEventArgs"/> that contains the event data.</param>
    public delegate void IRISRowUpdatingEventHandler(object sender, IRISRowUpdatingEventArgs e);

    /// <summary>
    /// Represents the method that will handle the <see cref="IRISDataAdapter.RowUpdated"/> event of a <see cref="IRISDataAdapter"/>.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="IRISRowUpdatedEventArgs"/> that contains the event data.</param>
    public delegate void IRISRowUpdatedEventHandler(object sender, IRISRowUpdatedEventArgs e);

    /// <summary>
    /// Provides data for the <see cref="IRISDataAdapter.RowUpdated"/> event. This class cannot be inherited.
    /// </summary>
    public sealed class IRISRowUpdatedEventArgs : RowUpdatedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IRISRowUpdatedEventArgs"/> class.
        /// </summary>
        public IRISRowUpdatedEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
            : base(row, command, statementType, tableMapping)
        {
        }

        /// <summary>
        /// Gets the <see cref="IRISCommand"/> that was executed when <see cref="IRISDataAdapter.Update"/> was called.
        /// </summary>
        new public IRISCommand Command { get { return (IRISCommand)base.Command; } }
    }

    /// <summary>
    /// Provides data for the <see cref="IRISDataAdapter.RowUpdating"/> event. This class cannot be inherited.
    /// </summary>
    public sealed class IRISRowUpdatingEventArgs : RowUpdatingEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IRISRowUpdatingEventArgs"/> class.
        /// </summary>
        public IRISRowUpdatingEventArgs(DataRow row, IDbCommand command, StatementType statementType, DataTableMapping tableMapping)
            : base(row, command, statementType, tableMapping)
        {
        }

        /// <summary>
        /// The double cast makes assigning a command that is not an IRISCommand throw
        /// InvalidCastException instead of storing it.
        /// </summary>
        override protected IDbCommand BaseCommand
        {
            get { return base.BaseCommand; }
            set { base.BaseCommand = (IDbCommand)(IRISCommand)value; }
        }

        /// <summary>
        /// Gets or sets the <see cref="IRISCommand"/> to execute when performing the <see cref="DataAdapter.Update"/>.
        /// </summary>
        new public IRISCommand Command
        {
            // Hides the base property with the provider type; the cast fails if the base command
            // was set to some other IDbCommand type.
            get { return (IRISCommand)base.Command; }
            set { base.Command = value; }
        }
    }
}
