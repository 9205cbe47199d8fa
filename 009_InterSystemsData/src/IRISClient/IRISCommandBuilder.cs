/*
 * Builds INSERT, UPDATE and DELETE commands for an IRISDataAdapter on top of DbCommandBuilder, and
 * derives stored procedure parameters. Assigning the DataAdapter property makes the base class
 * call SetRowUpdatingHandler, which hooks the adapter's RowUpdating event to
 * IRISRowUpdatingHandler so the base builder can supply commands while rows are updated. Generated
 * SQL uses positional "?" placeholders with parameter names p1, p2 and so on, and
 * ApplyParameterInfo copies type, precision and scale from schema rows onto each IRISParameter.
 */
using System;
using System.Globalization;
using System.Data;
using System.Data.Common;
namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// This class builds auto INSERT, UPDATE and DELETE statements.
    /// </summary>
    public sealed class IRISCommandBuilder : System.Data.Common.DbCommandBuilder
    {
        public IRISCommandBuilder() : base()
        {
            // DbCommandBuilder derives from Component, which has a finalizer, so this keeps new
            // builders off the finalization queue.
            GC.SuppressFinalize(this);
        }

        public IRISCommandBuilder(IRISDataAdapter adapter) : this()
        {
            // Goes through the property setter so the RowUpdating handler is attached to the
            // adapter.
            DataAdapter = adapter;
        }

        /// <summary>
        /// Returns the first delegate in the invocation list whose target is a DbCommandBuilder, or
        /// null if the delegate is null or no target matches.
        /// </summary>
        internal static Delegate FindBuilder(MulticastDelegate mcd)
        {
            if (null != mcd)
            {
                Delegate[] d = mcd.GetInvocationList();
                for (int i = 0; i < d.Length; i++)
                {
                    if ((d[i].Target as DbCommandBuilder) != null)
                    {
                        return d[i];
                    }
                }
            }
            return null;
        }

        protected override void ApplyParameterInfo(DbParameter parameter, System.Data.DataRow datarow, System.Data.StatementType statementType, bool whereClause)
        {
            IRISParameter irisParameter = ((IRISParameter)parameter);

            // The provider type column is cast straight to IRISDbType, so it must hold a value of
            // that enum's underlying type.
            object value = datarow[SchemaTableColumn.ProviderType];
            irisParameter.IRISDbType = (IRISDbType)value;

            value = datarow[SchemaTableColumn.NumericPrecision];
            if (DBNull.Value != value)
            {
                // The boxed value is a short, so it has to be unboxed as short before narrowing to
                // byte; unboxing straight to byte would throw.
                byte numericPrecision = (byte)(short)value;
                // special handle variable-length numeric precision
                irisParameter.Precision = (255 != numericPrecision) ? numericPrecision : (byte)0;
            }

            value = datarow[SchemaTableColumn.NumericScale];
            if (DBNull.Value != value)
            {
                byte numericScale = (byte)(short)value;
                // special handle variable-length numeric scale
                irisParameter.Scale = (255 != numericScale) ? numericScale : (byte)0;
            }
        }

        public static void DeriveParameters(IRISCommand command)
        {
            DeriveParameters(command, false);
        }

        /// <summary>
        /// It retrieves parameter information from the stored procedure specified
        /// in the IRISCommand and populates the Parameters collection of the specified
        /// IRISCommand object.
        /// </summary>
        /// <param name="command">IRISCommand object which represents a stored procedure to derive parameters</param>
        /// <param name="keepExistingParameters">If is true keep the existing parameters</param>
        public static void DeriveParameters(IRISCommand command, bool keepExistingParameters)
        {
            // Checks run in a fixed order: null command, TableDirect, empty text, missing
            // connection, closed connection; the first failure throws.
            if (null == command)
            {
                throw InterSystems.Data.IRISClient.Common.ADP.ArgumentNull("command");
            }

            if (CommandType.TableDirect == command.CommandType)
            {
                throw InterSystems.Data.IRISClient.Common.ADP.DeriveParametersNotSupported(command);
            }
            if (InterSystems.Data.IRISClient.Common.ADP.IsEmpty(command.CommandText))
            {
                throw InterSystems.Data.IRISClient.Common.ADP.CommandTextRequired("DeriveParameters");
            }
            if (null == command.Connection)
            {
                throw InterSystems.Data.IRISClient.Common.ADP.ConnectionRequired("DeriveParameters");
            }
            if (ConnectionState.Open != command.Connection.State)
            {
                throw InterSystems.Data.IRISClient.Common.ADP.OpenConnectionRequired("DeriveParameters", command.Connection.State);
            }

            // With keepExistingParameters true, parameters already in the collection stay in place
            // while the command is prepared.
            if (!keepExistingParameters)
                command.Parameters.Clear();
            command.Prepare();
            // After Prepare, every parameter in the collection is marked as a user parameter.
            command.Parameters.markAllParametersAsUser();
        }

        // new public properties
        new public IRISDataAdapter DataAdapter
        {
            // Returns null if the base adapter is not an IRISDataAdapter.
            get { return (base.DataAdapter as IRISDataAdapter); }
            set { base.DataAdapter = value; }
        }

        // new public IRIS specific methods and stubs so a user doesn't require a using System.Data.Common;
        new public IRISCommand GetDeleteCommand()
        {
            // These wrappers only cast the base builder's commands to IRISCommand.
            return ((IRISCommand)(base.GetDeleteCommand()));
        }
        new public IRISCommand GetDeleteCommand(bool useColumnsForParameterNames)
        {
            return ((IRISCommand)(base.GetDeleteCommand(useColumnsForParameterNames)));
        }
        new public IRISCommand GetInsertCommand()
        {
            return ((IRISCommand)(base.GetInsertCommand()));
        }
        new public IRISCommand GetInsertCommand(bool useColumnsForParameterNames)
        {
            return ((IRISCommand)(base.GetInsertCommand(useColumnsForParameterNames)));
        }

        protected override string GetParameterName(int parameterOrdinal)
        {
            // Ordinal 3 yields "p3"; the invariant culture keeps the digits the same under any
            // current culture.
            return "p" + parameterOrdinal.ToString(CultureInfo.InvariantCulture);
        }

        protected override string GetParameterName(string parameterName)
        {
            return parameterName;
        }

        protected override string GetParameterPlaceholder(int parameterOrdinal)
        {
            // Every parameter gets the same positional marker, so values bind by position rather
            // than by name.
            return "?";
        }

        new public IRISCommand GetUpdateCommand()
        {
            return ((IRISCommand)(base.GetUpdateCommand()));
        }

        new public IRISCommand GetUpdateCommand(bool useColumnsForParameterNames)
        {
            return ((IRISCommand)(base.GetUpdateCommand(useColumnsForParameterNames)));
        }

        private void IRISRowUpdatingHandler(object sender, IRISRowUpdatingEventArgs ruevent)
        {
            // Forwards the IRIS-specific event to the base handler, which supplies the generated
            // command for the row being updated.
            RowUpdatingHandler(ruevent);
        }

        public override string QuoteIdentifier(string unquotedIdentifier)
        {
            return QuoteIdentifier(unquotedIdentifier, null);
        }

        public string QuoteIdentifier(string unquotedIdentifier, IRISADOConnection connection)
        {
            string quotePrefix = QuotePrefix;
            string quoteSuffix = QuoteSuffix;
            // Returns the identifier exactly as given.
            return unquotedIdentifier;
        }

        protected override void SetRowUpdatingHandler(DbDataAdapter adapter)
        {
            // The base class calls this with the old adapter while it is still current and then
            // with the new one, so a match means the handler is being removed.
            if (adapter == base.DataAdapter)
            { // removing the handler
                ((IRISDataAdapter)adapter).RowUpdating -= new IRISRowUpdatingEventHandler(IRISRowUpdatingHandler);
            }
            else
            { // adding the handler
                ((IRISDataAdapter)adapter).RowUpdating += new IRISRowUpdatingEventHandler(IRISRowUpdatingHandler);
            }
        }

        public override string UnquoteIdentifier(string quotedIdentifier)
        {
            return UnquoteIdentifier(quotedIdentifier, null);
        }

        public string UnquoteIdentifier(string quotedIdentifier, IRISADOConnection connection)
        {
            string quotePrefix = QuotePrefix;
            string quoteSuffix = QuoteSuffix;
            // Returns the identifier exactly as given.
            return quotedIdentifier;
        }
    }
}
