/*
 * Provides the Cache-specific command builder that an ADO.NET data adapter uses to generate
 * insert, update and delete commands. The base DbCommandBuilder does the SQL generation, and the
 * overrides here supply column type, precision and scale for each parameter, positional "?"
 * placeholders and generated parameter names. The typed Get*Command methods cast the base results
 * to CacheCommand. Assigning DataAdapter makes the base class call SetRowUpdatingHandler, which
 * attaches or detaches this builder's RowUpdating handler.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using InterSystems.Data.CacheClient.Common;

namespace InterSystems.Data.CacheClient
{
	public sealed class CacheCommandBuilder : DbCommandBuilder
	{

		public CacheCommandBuilder() : base()
		{
			// Component declares a finalizer, and suppressing it keeps this instance off the
			// finalization queue.
			GC.SuppressFinalize(this);
		}

		public CacheCommandBuilder(CacheDataAdapter adapter) : this() 
		{
			DataAdapter = adapter;
		}

		/// <summary>
		/// Returns the first delegate in the invocation list whose target is a command builder, or
		/// null when mcd is null or no such delegate exists.
		/// </summary>
		internal static Delegate FindBuilder(MulticastDelegate mcd) 
		{
			if (null != mcd)
			{
				Delegate[] d = mcd.GetInvocationList();
				for (int i = 0; i < d.Length; ++i) 
				{
					if (d[i].Target is DbCommandBuilder)
					{
						return d[i];
					}
				}
			}
			return null;
		}

		protected override 
		void ApplyParameterInfo(DbParameter parameter, DataRow datarow,
								StatementType statementType, Boolean whereClause)
		{
			// The schema row's provider type is unboxed straight to CacheDbType, so the parameter
			// must be a CacheParameter and the column must hold that enum.
			CacheParameter p = (CacheParameter)parameter;
			Object value = datarow[SchemaTableColumn.ProviderType];
			p.CacheDbType = (CacheDbType)value;

			value = datarow[SchemaTableColumn.NumericPrecision];
			if (DBNull.Value != value) 
			{
				// Precision and scale arrive as Int16 and are narrowed to Byte, with 255 mapped to
				// 0; for example, 10 stays 10 and 255 becomes 0.
				Byte b = (Byte)((Int16)value);
				p.Precision = (255 != b) ? b : (Byte)0;
			}
			value = datarow[SchemaTableColumn.NumericScale];
			if (DBNull.Value != value) 
			{
				Byte b = (Byte)((Int16)value);
				p.Scale = (255 != b) ? b : (Byte)0;
			}
		}

		public static void DeriveParameters(CacheCommand command)
		{
			DeriveParameters(command, false);
		}

		/// <summary>
		/// The checks run in order: null command, TableDirect, empty text, missing connection, then
		/// a connection that is not open. Existing parameters are cleared unless
		/// keepExistingParameters is true.
		/// </summary>
		public static void DeriveParameters(CacheCommand command, bool keepExistingParameters)
		{
			if (null == command)
			{
				throw ADP.ArgumentNull("command");
			}
			if (CommandType.TableDirect == command.CommandType)
			{
				throw ADP.DeriveParametersNotSupported(command);
			}
			if (ADP.IsEmpty(command.CommandText))
			{
				throw ADP.CommandTextRequired("DeriveParameters");
			}
			if (null == command.Connection)
			{
				throw ADP.ConnectionRequired("DeriveParameters");
			}
			if (ConnectionState.Open != command.Connection.State)
			{
				throw ADP.OpenConnectionRequired("DeriveParameters", command.Connection.State);
			}
			if (!keepExistingParameters)
			{
				command.Parameters.Clear();
			}
			command.Prepare();
			command.Parameters.markAllParametersAsUser();
		}

		public CacheCommand GetDeleteCommand()
		{
			return (CacheCommand)base.GetDeleteCommand();
		}

		public CacheCommand GetDeleteCommand(Boolean useColumnsForParameterNames)
		{
			return (CacheCommand)base.GetDeleteCommand(useColumnsForParameterNames);
		}

		public CacheCommand GetInsertCommand()
		{
			return (CacheCommand)base.GetInsertCommand();
		}

		public CacheCommand GetInsertCommand(Boolean useColumnsForParameterNames)
		{
			return (CacheCommand)base.GetInsertCommand(useColumnsForParameterNames);
		}

		protected override 
		String GetParameterName(int parameterOrdinal)
		{
			// Ordinal 3 yields "p3"; the invariant culture keeps the digits the same in every
			// locale.
			return "p" + parameterOrdinal.ToString(CultureInfo.InvariantCulture);
		}

		protected override 
		String GetParameterName(string parameterName)
		{
			return parameterName;
		}

		protected override 
		string GetParameterPlaceholder(int parameterOrdinal)
		{
			// Every parameter gets the same positional marker, so values bind by their order in
			// the collection.
			return "?";
		}

		public CacheCommand GetUpdateCommand()
		{
			return (CacheCommand)base.GetUpdateCommand();
		}

		public CacheCommand GetUpdateCommand(Boolean useColumnsForParameterNames)
		{
			return (CacheCommand)base.GetUpdateCommand(useColumnsForParameterNames);
		}

		private void CacheRowUpdatingHandler(object sender, CacheRowUpdatingEventArgs ruevent)
		{
			RowUpdatingHandler((RowUpdatingEventArgs)(ruevent));
		}

		public override 
		string QuoteIdentifier(string unquotedIdentifier)
		{
			return QuoteIdentifier(unquotedIdentifier, null);
		}
		public string QuoteIdentifier(string unquotedIdentifier, CacheADOConnection connection)
		{
			String prefix = QuotePrefix;
			String suffix = QuoteSuffix;
			return unquotedIdentifier;
		}

		protected override
		void SetRowUpdatingHandler(DbDataAdapter adapter)
		{
			// The base DataAdapter setter passes the adapter it already holds to detach it, and a
			// different adapter to attach it.
			if (adapter == base.DataAdapter) 
			{
				((CacheDataAdapter)adapter).RowUpdating -= new CacheRowUpdatingEventHandler(this.CacheRowUpdatingHandler);
			}
			else 
			{
				((CacheDataAdapter)adapter).RowUpdating += new CacheRowUpdatingEventHandler(this.CacheRowUpdatingHandler);
			}
		}

		public override
		string UnquoteIdentifier(string quotedIdentifier)
		{
			return UnquoteIdentifier(quotedIdentifier, null);
		}
		public string UnquoteIdentifier(string quotedIdentifier, CacheADOConnection connection)
		{
			String prefix = QuotePrefix;
			String suffix = QuoteSuffix;
			return quotedIdentifier;
		}

		public new CacheDataAdapter DataAdapter 
		{
			get 
			{ 
				return base.DataAdapter as CacheDataAdapter; 
			}
			set { base.DataAdapter = value; }
		}
	}
}
