/*
 * Answers ADO.NET GetSchema requests from a catalog of metadata collections that is read from an
 * embedded XML resource. GetSchema finds the catalog row for the requested name and follows that
 * row's population mechanism. The result is either a static table copied out of the XML, a SQL
 * command run with the restrictions bound as parameters, or a collection built here from an ODBC
 * catalog query on the IRIS connection, copied row by row into a DataTable. The catalog DataSet is
 * static and shared by every instance.
 */
using System;
using System.Reflection;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Globalization;


namespace InterSystems.Data.IRISClient
{
	internal class IRISMetaDataFactory
	{
		/// <summary>
		/// The catalog shared by all instances. Among other tables it holds MetaDataCollections,
		/// which gives each collection's PopulationMechanism, PopulationString and
		/// NumberOfRestrictions, and Restrictions, which gives parameter names. It also holds the
		/// static collections themselves.
		/// </summary>
		private static DataSet metaDataCollectionsDataSet;

		protected DataSet CollectionDataSet
		{
			get
			{
				return metaDataCollectionsDataSet;
			}
		}

		/// <summary>
		/// The catalog is loaded only by the first instance, and later instances return at once.
		/// This means the first schemaFormat seen decides which XML file every later GetSchema call
		/// reads, whatever format a later connection asks for.
		/// </summary>
		internal IRISMetaDataFactory(int schemaFormat)
		{
			if (metaDataCollectionsDataSet != null)
				return;
			metaDataCollectionsDataSet = new DataSet();
			metaDataCollectionsDataSet.Locale = CultureInfo.InvariantCulture;

			Stream xmlStream;


			// METADATA_MSSQL selects the IRISMetaData.xml resource. Every other format, including
			// both ODBC formats, selects ODBCMetaData.xml.
			if(schemaFormat == IRISADOConnection.METADATA_MSSQL)
				xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InterSystems.Data.IRISClient.IRISMetaData.xml");
			else
				xmlStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InterSystems.Data.IRISClient.ODBCMetaData.xml");
			metaDataCollectionsDataSet.ReadXml(xmlStream);
		}

		/// <summary>
		/// Copies a static collection out of the catalog into a new table, leaving out hidden
		/// columns. The copy means callers can change the result without touching the shared
		/// catalog.
		/// </summary>
		protected DataTable CloneAndFilterCollection(string collectionName, string[] hiddenColumnNames)
		{
			DataTable xmlDataTable = metaDataCollectionsDataSet.Tables[collectionName];

			// The DataTableCollection indexer can return a table whose name differs only in case.
			// The ordinal comparison rejects such a hit, so only an exact name is accepted.
			if (xmlDataTable == null || (collectionName != xmlDataTable.TableName))
			{
				throw new ArgumentException("Data Table does not exist");
			}

			DataTable filteredDataTable = new DataTable(collectionName);
			filteredDataTable.Locale = CultureInfo.InvariantCulture;
			DataColumnCollection parentColumns = filteredDataTable.Columns;
			// FilterColumns adds the kept columns to parentColumns and returns their source
			// columns in the same order. This is why parentColumns[i] and sourceColumns[i] refer
			// to the same column in the copy loop.
			DataColumn[] sourceColumns = FilterColumns(xmlDataTable, hiddenColumnNames, parentColumns);

			foreach (DataRow sourceRow in xmlDataTable.Rows)
			{
				DataRow newRow = filteredDataTable.NewRow();
				for (int i = 0; i < parentColumns.Count; i++)
				{
					newRow[parentColumns[i]] = sourceRow[sourceColumns[i], DataRowVersion.Current];
				}
				filteredDataTable.Rows.Add(newRow);
				// Each copied row is marked Unchanged, so the returned table reports no pending
				// changes.
				newRow.AcceptChanges();
			}
			return filteredDataTable;
		}

		/// <summary>
		/// Runs the PopulationString of a "SQLCommand" collection as the command text. One
		/// parameter is bound for each restriction slot the catalog declares. For example, with
		/// NumberOfRestrictions 3 and restrictions {"A"}, parameter 1 gets "A" and parameters 2 and
		/// 3 get DBNull. Each parameter is named through GetParameterName.
		/// </summary>
		private DataTable ExecuteCommand(DataRow requestedCollectionRow, string[] restrictions, DbConnection connection)
		{
			DataTable metaDataCollectionsDataTable = metaDataCollectionsDataSet.Tables[DbMetaDataCollectionNames.MetaDataCollections];
			DataColumn populationStringColumn = metaDataCollectionsDataTable.Columns["PopulationString"];
			DataColumn numberOfRestrictionsColumn = metaDataCollectionsDataTable.Columns["NumberOfRestrictions"];
			DataColumn collectionNameColumn = metaDataCollectionsDataTable.Columns["CollectionName"];
			DataTable dataTable = null;
			DbCommand command = null;

			string populationString = requestedCollectionRow[populationStringColumn, DataRowVersion.Current] as string;
			int numberOfRestrictions = (int)requestedCollectionRow[numberOfRestrictionsColumn, DataRowVersion.Current];
			string metaDataCollection = requestedCollectionRow[collectionNameColumn, DataRowVersion.Current] as string;

			// Passing fewer restrictions than the collection allows is fine. Passing more throws
			// before any command is created.
			if ((restrictions != null) && (restrictions.Length > numberOfRestrictions))
			{
				throw new System.ArgumentException("Too many restrictions");
			}

			command = connection.CreateCommand();
			command.CommandText = populationString;
			// The timeout is raised to at least 180 seconds. A larger timeout already on the
			// command is kept.
			command.CommandTimeout = Math.Max(command.CommandTimeout, 180);

			for (int i = 0; i < numberOfRestrictions; i++)
			{
				DbParameter parameter;
				parameter = command.CreateParameter();
				if ((restrictions != null) && (restrictions.Length > i) && (restrictions[i] != null))
				{
					parameter.Value = restrictions[i];
				}
				else
				{
					parameter.Value = System.DBNull.Value;
				}
				// Restriction numbers in the Restrictions table start at 1, while loop positions
				// start at 0.
				parameter.ParameterName = GetParameterName(metaDataCollection, i + 1);
				parameter.Direction = ParameterDirection.Input;
				command.Parameters.Add(parameter);
			}

			DbDataReader reader = null;

			try
			{
				try
				{
					reader = command.ExecuteReader();
				}
				catch (Exception e)
				{
					// Any failure to execute is rethrown as NotSupportedException. Its message is
					// the full text of the first exception, and no inner exception is attached.
					throw new NotSupportedException(e.ToString());
				}

				dataTable = new DataTable(metaDataCollection);
				dataTable.Locale = CultureInfo.InvariantCulture;

				// The result table gets one column per reader column, with the reader's column
				// name and .NET type, in reader order. This is the order GetValues fills the
				// values array.
				foreach (DataRow row in reader.GetSchemaTable().Rows)
				{
					dataTable.Columns.Add((string)row["ColumnName"], (Type)row["DataType"]);
				}

				object[] values = new object[dataTable.Columns.Count];
				while (reader.Read())
				{
					reader.GetValues(values);
					// Rows.Add copies the values into a new row, so the same array can be reused
					// for every read.
					dataTable.Rows.Add(values);
				}
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}

			return dataTable;
		}

		/// <summary>
		/// Two passes over the source columns. The first counts the kept columns to size the array,
		/// and the second creates matching columns in the destination and records their sources.
		/// The method throws if every column would be hidden.
		/// </summary>
		private DataColumn[] FilterColumns(DataTable sourceTable, string[] hiddenColumnNames, DataColumnCollection destinationColumns)
		{
			DataColumn[] keptColumns = null;
			Int32 filteredColumnCount = 0;
			foreach(DataColumn columnSeek in sourceTable.Columns)
			{
				if (IncludeThisColumn(columnSeek, hiddenColumnNames))
				{
					filteredColumnCount++;
				}
			}
			if (filteredColumnCount == 0)
				throw new ArgumentException("No columns");

			// This array holds the source columns being kept. They are in the
			// same order as they are added to destinationColumns. The first pass counts them and
			// this pass fills them.
			keptColumns = new DataColumn[filteredColumnCount];

			int i = 0;
			foreach(DataColumn columnSeek in sourceTable.Columns)
			{
				if (IncludeThisColumn(columnSeek, hiddenColumnNames))
				{
					DataColumn newColumn = new DataColumn(columnSeek.ColumnName, columnSeek.DataType);
					destinationColumns.Add(newColumn);
					keptColumns[i] = columnSeek;
					i++;
				}
			}
			return keptColumns;
		}

		/// <summary>
		/// Case-insensitive comparison under the invariant culture, so the result does not depend
		/// on the current thread culture.
		/// </summary>
		internal static bool CompareInsensitiveInvariant(string strvalue, string strconst)
		{
			return 0 == CultureInfo.InvariantCulture.CompareInfo.Compare(strvalue, strconst, CompareOptions.IgnoreCase);
		}

		/// <summary>
		/// Resolves a requested name to its catalog row. An ordinal exact match wins at once.
		/// Otherwise a single case-insensitive match is accepted, two or more throw, and none
		/// returns null. For example, "tables" finds "Tables" when that is the only match.
		/// </summary>
		internal DataRow FindMetaDataCollectionRow(string collectionName)
		{
			DataTable metaDataCollectionsTable = metaDataCollectionsDataSet.Tables[DbMetaDataCollectionNames.MetaDataCollections];
			DataColumn CollectionNameColumn = metaDataCollectionsTable.Columns[DbMetaDataColumnNames.CollectionName];
			DataRow requestedCollectionRow = null;
			string realCollectionName = null;
			bool exactMatch = false;
			bool multipleStringMatches = false;
			foreach (DataRow row in metaDataCollectionsTable.Rows)
			{
				string candidate = row[CollectionNameColumn, DataRowVersion.Current] as string;
				if (CompareInsensitiveInvariant(candidate, collectionName))
				{
					if (System.String.Equals(collectionName, candidate, StringComparison.Ordinal))
					{
						requestedCollectionRow = row;
						realCollectionName = candidate;
						exactMatch = true;
						break;
					}
					// A second inexact match marks the name as ambiguous. Scanning goes on,
					// because a later exact match still overrides this.
					if (realCollectionName != null)
					{
						multipleStringMatches = true;
					}
					requestedCollectionRow = row;
					realCollectionName = candidate;
				}
			}
			if (exactMatch == false)
			{
				if (multipleStringMatches != false)
				{
					throw new ArgumentException("AmbigousCollectionName");
				}
			}
			return requestedCollectionRow;
		}

		/// <summary>
		/// MinimumVersion and MaximumVersion are dropped from every copied collection. Other
		/// columns are dropped only when named in hiddenColumnNames, compared by ordinal match.
		/// </summary>
		private bool IncludeThisColumn(DataColumn sourceColumn, string[] hiddenColumnNames)
		{
			string str = sourceColumn.ColumnName;
			switch (str)
			{
				case "MinimumVersion":
				case "MaximumVersion":
					return false;
			}

			if (hiddenColumnNames != null)
			{
				for(int i = 0; i < hiddenColumnNames.Length; i++)
				{
					if (hiddenColumnNames[i] == str)
						return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Turns an ODBC numeric flag into a boolean: DBNull stays DBNull, 0 becomes false, and any
		/// other number becomes true.
		/// </summary>
		private object BooleanFromODBC(object odbcSource)
		{
			if(odbcSource == DBNull.Value)
				return DBNull.Value;
			else if(Convert.ToInt32(odbcSource, null) == 0)
				return false;
			else return true;
		}

		/// <summary>
		/// Copies every remaining row of the reader into a new table whose columns mirror the
		/// reader's schema. The reader is left for the caller to dispose.
		/// </summary>
		private DataTable DataTableFromDataReader(IDataReader reader, string tableName)
		{
			object[] values;
			DataTable dataTable = NewDataTableFromReader(reader, out values, tableName);

			while(reader.Read())
			{
				reader.GetValues(values);
				dataTable.Rows.Add(values);
			}
			return dataTable;
		}

		/// <summary>
		/// Fills the DataTypes collection, which already has its columns from the XML, with one row
		/// per row of the type-info query. The values indexes follow the column order of the ODBC
		/// type-info result: 0 name, 1 SQL type, 2 size, 3 and 4 literal prefix and suffix, 5
		/// create parameters, 6 nullable, 7 case sensitive, 8 searchable, 9 unsigned, 10 fixed
		/// precision and scale, 11 auto-increment, 13 and 14 minimum and maximum scale.
		/// </summary>
		private void DataTableFromDataReaderDataTypes(DataTable dataTypesTable, IRISDataReader dataReader, IRISADOConnection connection)
		{
			object[] values = new object[dataReader.GetSchemaTable().Rows.Count];
			DataColumn typeNameColumn = dataTypesTable.Columns[DbMetaDataColumnNames.TypeName];
			DataColumn ProviderDbTypeColumn = dataTypesTable.Columns[DbMetaDataColumnNames.ProviderDbType];
			DataColumn ColumnSize = dataTypesTable.Columns[DbMetaDataColumnNames.ColumnSize];
			DataColumn CreateParameters = dataTypesTable.Columns[DbMetaDataColumnNames.CreateParameters];
			DataColumn DataType = dataTypesTable.Columns[DbMetaDataColumnNames.DataType];
			DataColumn IsAutoIncrementable = dataTypesTable.Columns[DbMetaDataColumnNames.IsAutoIncrementable];
			DataColumn IsCaseSensitive = dataTypesTable.Columns[DbMetaDataColumnNames.IsCaseSensitive];
			DataColumn IsFixedLength = dataTypesTable.Columns[DbMetaDataColumnNames.IsFixedLength];
			DataColumn IsFixedPrecisionScale = dataTypesTable.Columns[DbMetaDataColumnNames.IsFixedPrecisionScale];
			DataColumn IsLong = dataTypesTable.Columns[DbMetaDataColumnNames.IsLong];
			DataColumn IsNullable = dataTypesTable.Columns[DbMetaDataColumnNames.IsNullable];
			DataColumn IsSearchable = dataTypesTable.Columns[DbMetaDataColumnNames.IsSearchable];
			DataColumn IsSearchableWithLike = dataTypesTable.Columns[DbMetaDataColumnNames.IsSearchableWithLike];
			DataColumn IsUnsigned = dataTypesTable.Columns[DbMetaDataColumnNames.IsUnsigned];
			DataColumn MaximumScale = dataTypesTable.Columns[DbMetaDataColumnNames.MaximumScale];
			DataColumn MinimumScale = dataTypesTable.Columns[DbMetaDataColumnNames.MinimumScale];
			DataColumn LiteralPrefix = dataTypesTable.Columns[DbMetaDataColumnNames.LiteralPrefix];
			DataColumn LiteralSuffix = dataTypesTable.Columns[DbMetaDataColumnNames.LiteralSuffix];
			DataColumn SQLType = dataTypesTable.Columns[IRISMetaDataColumnNames.SQLType];

			while (dataReader.Read())
			{
				dataReader.GetValues(values);

				DataRow newdataType = dataTypesTable.NewRow();
				newdataType[typeNameColumn] = values[0];
				newdataType[SQLType] = values[1];

				TypeMap tm;
				// The SQL type code is converted to int and then narrowed to short before becoming
				// SQL_TYPE, so a value of any numeric type from the reader maps to the same enum
				// member.
				SQL_TYPE cacheType = (SQL_TYPE)(short)(int)Convert.ChangeType(values[1], typeof(int), null);
				try
				{
					tm = TypeMap.FromSqlType(cacheType);
				}
				catch (ArgumentException)
				{
					// A type code that TypeMap cannot map leaves ProviderDbType, DataType, IsLong
					// and IsFixedLength unset for that row, so they read as DBNull. The rest of
					// the row is still filled.
					tm = null;
				}
				if (tm != null)
				{
					newdataType[ProviderDbTypeColumn] = tm._cacheType;
					newdataType[DataType] = tm._type.FullName;

					// Sets the length flags from the SQL type. Types not listed here keep IsLong
					// and IsFixedLength unset.
					switch (cacheType)
					{
						case SQL_TYPE.GUID:
						case SQL_TYPE.WCHAR:
						case SQL_TYPE.BIT:
						case SQL_TYPE.TINYINT:
						case SQL_TYPE.BIGINT:
						case SQL_TYPE.BINARY:
						case SQL_TYPE.CHAR:
						case SQL_TYPE.NUMERIC:
						case SQL_TYPE.DECIMAL:
						case SQL_TYPE.INTEGER:
						case SQL_TYPE.SMALLINT:
						case SQL_TYPE.FLOAT:
						case SQL_TYPE.REAL:
						case SQL_TYPE.DOUBLE:
						case SQL_TYPE.DATE:
						case SQL_TYPE.TIME:
						case SQL_TYPE.TIMESTAMP:
						case SQL_TYPE.TYPE_DATE:
						case SQL_TYPE.TYPE_TIME:
						case SQL_TYPE.TYPE_TIMESTAMP:
							newdataType[IsLong] = false;
							newdataType[IsFixedLength] = true;
							break;

						case SQL_TYPE.WLONGVARCHAR:
						case SQL_TYPE.LONGVARBINARY:
						case SQL_TYPE.LONGVARCHAR:
							newdataType[IsLong] = true;
							newdataType[IsFixedLength] = false;
							break;

						case SQL_TYPE.WVARCHAR:
						case SQL_TYPE.VARBINARY:
						case SQL_TYPE.VARCHAR:
							newdataType[IsLong] = false;
							newdataType[IsFixedLength] = false;
							break;
					}
				}
				newdataType[ColumnSize] = values[2];
				newdataType[CreateParameters] = values[5];
				// The auto-increment column is false when it is DBNull or 0, and true for any
				// other value.
				if ((values[11] == DBNull.Value) || (Convert.ToInt16(values[11], null) == (short)0))
				{
					newdataType[IsAutoIncrementable] = false;
				}
				else
				{
					newdataType[IsAutoIncrementable] = true;
				}
				newdataType[IsCaseSensitive] = BooleanFromODBC(values[7]);
				newdataType[IsFixedPrecisionScale] = BooleanFromODBC(values[10]);

				if (values[6] != DBNull.Value)
				{
					SQL_NULLABILITY nullability;
					// The value is read as a short and cast through ushort to SQL_NULLABILITY. A
					// code other than the three handled here leaves IsNullable unset.
					nullability = (SQL_NULLABILITY)(ushort)Convert.ToInt16(values[6], null);
					switch (nullability)
					{
						case SQL_NULLABILITY.NO_NULLS:
							newdataType[IsNullable] = false;
							break;
						case SQL_NULLABILITY.NULLABLE:
							newdataType[IsNullable] = true;
							break;
						case SQL_NULLABILITY.UNKNOWN:
							newdataType[IsNullable] = DBNull.Value;
							break;
					}
				}

				if (values[8] != DBNull.Value)
				{
					// Splits the ODBC searchable code into two flags. Code 0 means neither flag, 1
					// means LIKE only, 2 means everything except LIKE, and 3 means both. Any other
					// code leaves both flags unset.
					switch (Convert.ToInt16(values[8], null))
					{
						case 0:
							newdataType[IsSearchable] = false;
							newdataType[IsSearchableWithLike] = false;
							break;
						case 1:
							newdataType[IsSearchable] = false;
							newdataType[IsSearchableWithLike] = true;
							break;
						case 2:
							newdataType[IsSearchable] = true;
							newdataType[IsSearchableWithLike] = false;
							break;
						case 3:
							newdataType[IsSearchable] = true;
							newdataType[IsSearchableWithLike] = true;
							break;
					}
				}
				newdataType[IsUnsigned] = BooleanFromODBC(values[9]);
				// Scale and literal columns are written only when the reader has a value, so
				// missing ones stay at the row default.
				if (values[14] != DBNull.Value)
				{
					newdataType[MaximumScale] = values[14];
				}
				if (values[13] != DBNull.Value)
				{
					newdataType[MinimumScale] = values[13];
				}
				if (values[3] != DBNull.Value)
				{
					newdataType[LiteralPrefix] = values[3];
				}
				if (values[4] != DBNull.Value)
				{
					newdataType[LiteralSuffix] = values[4];
				}
				dataTypesTable.Rows.Add(newdataType);
			}
		}

		/// <summary>
		/// Copies statistics rows into the Indexes table. Column 6 holds the row's index type, and
		/// column 5 holds the index name. IncludeIndexRow decides which rows are kept.
		/// </summary>
		private DataTable DataTableFromDataReaderIndex(IDataReader reader, string tableName, string restrictionIndexName)
		{
			object[] values;
			DataTable dataTable = NewDataTableFromReader(reader, out values, tableName);

			int indexTypeIndex = 6;
			int indexNameIndex = 5;

			while (reader.Read())
			{
				reader.GetValues(values);
				if (IncludeIndexRow(values[indexNameIndex], restrictionIndexName, Convert.ToInt16(values[indexTypeIndex],null)))
				{
					dataTable.Rows.Add(values);
				}
			}
			return dataTable;
		}

		/// <summary>
		/// Splits the procedure-column result by column 4, the column type. Code 3 rows go to
		/// ProcedureColumns when isColumn is true, and all other codes go to ProcedureParameters. A
		/// row whose column 4 is not a short, DBNull included, is left out of both.
		/// </summary>
		private DataTable DataTableFromDataReaderProcedureColumns(IDataReader reader, string tableName, bool isColumn)
		{
			object[] values;
			DataTable dataTable = NewDataTableFromReader(reader, out values, tableName);

			int columnTypeIndex = 4;

			while (reader.Read())
			{
				reader.GetValues(values);
				if (values[columnTypeIndex].GetType() == typeof(short))
				{
					if ((((short)values[columnTypeIndex] == (short)3) && (isColumn == true))
						|| (((short)values[columnTypeIndex] != (short)3) && (isColumn == false)))
					{
						dataTable.Rows.Add(values);
					}
				}
			}
			return dataTable;
		}

		/// <summary>
		/// Keeps only the rows whose column 7, the procedure type, is a short equal to
		/// procedureType.
		/// </summary>
		private DataTable DataTableFromDataReaderProcedures(IDataReader reader, string tableName, short procedureType)
		{
			object[] values;
			DataTable dataTable = NewDataTableFromReader(reader, out values, tableName);

			int procedureTypesindex;
			procedureTypesindex = 7;

			while (reader.Read())
			{
				reader.GetValues(values);
				if (values[procedureTypesindex].GetType() == typeof(short) &&
					(short)values[procedureTypesindex] == procedureType)
				{
					dataTable.Rows.Add(values);
				}
			}
			return dataTable;
		}

		/// <summary>
		/// Restrictions 1, 2 and 3 fill the three locals, and restriction 0 is not read. Each
		/// missing value becomes "%". The ODBC formats pass them to the catalog query as schema,
		/// table, catalog. The default branch reads all of INFORMATION_SCHEMA.COLUMNS and ignores
		/// the restrictions.
		/// </summary>
		private DataTable GetColumnsCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string catalogRestriction = null;
			string schemaRestriction = null;
			string tableRestriction = null;
			try
			{
				if (restrictions != null)
				{
					if (restrictions.Length > 1 && restrictions[1] != null) catalogRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) schemaRestriction = restrictions[2];
					if (restrictions.Length > 3 && restrictions[3] != null) tableRestriction = restrictions[3];
				}
				if (schemaRestriction == null) schemaRestriction = "%";
				if (tableRestriction == null) tableRestriction = "%";
				if (catalogRestriction == null) catalogRestriction = "%";
				
				switch(connection.ConnectionParams.metadataformat)
				{
					case IRISADOConnection.METADATA_ODBC3:
						reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_COLUMNS_35, schemaRestriction, tableRestriction, catalogRestriction, null);
						break;
					case IRISADOConnection.METADATA_ODBC2:
						reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_COLUMNS, schemaRestriction, tableRestriction, catalogRestriction, null);
						break;
					default:
					{
						string query = "select * from INFORMATION_SCHEMA.COLUMNS";
						IRISCommand command = new IRISCommand(query, connection);
						reader = command.ExecuteReader(CommandBehavior.Default);
						break;
					}
				}

				dataTable = DataTableFromDataReader(reader, "Columns");
			}
			finally
			{
				// The reader is disposed even when the query or the copy throws, and the same
				// holds in each builder below.
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		/// <summary>
		/// Uses the same restriction slots and "%" defaults as the Columns collection, with one
		/// catalog query for every metadata format.
		/// </summary>
		private DataTable GetColumnsPrivilegesCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string catalogRestriction = null;
			string schemaRestriction = null;
			string tableRestriction = null;
			try
			{
				if (restrictions != null)
				{
					if (restrictions.Length > 1 && restrictions[1] != null) catalogRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) schemaRestriction = restrictions[2];
					if (restrictions.Length > 3 && restrictions[3] != null) tableRestriction = restrictions[3];
				}
				if (schemaRestriction == null) schemaRestriction = "%";
				if (tableRestriction == null) tableRestriction = "%";
				if (catalogRestriction == null) catalogRestriction = "%";
				
				reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_COLUMNPRIV, schemaRestriction, tableRestriction, catalogRestriction, null);
				dataTable = DataTableFromDataReader(reader, "ColumnPrivileges");
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		/// <summary>
		/// Starts from the single static row in the XML and overwrites the server-specific and
		/// SQL-dialect fields. The XML must hold exactly one row, and any other count throws.
		/// </summary>
		private DataTable GetDataSourceInformationCollection(string[] restrictions, IRISADOConnection connection)
		{
			DataTable dataTable = CloneAndFilterCollection(DbMetaDataCollectionNames.DataSourceInformation, null);

			if (dataTable.Rows.Count != 1)
			{
				throw new InvalidProgramException();
			}
			DataRow row = dataTable.Rows[0];

			// The identifier separator is a regular expression matching a literal period, as in
			// Schema.Table.
			row[DbMetaDataColumnNames.CompositeIdentifierSeparatorPattern] = @"\.";

			row[DbMetaDataColumnNames.DataSourceProductName] = connection.ConnectionInfo.serverTextVersion;
			row[DbMetaDataColumnNames.DataSourceProductVersion] = connection.ServerVersion;
			row[DbMetaDataColumnNames.DataSourceProductVersionNormalized] = connection.ServerVersion;

			row[DbMetaDataColumnNames.GroupByBehavior] = GroupByBehavior.Unrelated;
			row[DbMetaDataColumnNames.IdentifierCase] = IdentifierCase.Insensitive;
			row[DbMetaDataColumnNames.OrderByColumnsInSelect] = false;
			// Parameters are positional question marks, and a maximum name length of 0 means
			// parameter names are not used.
			row[DbMetaDataColumnNames.ParameterMarkerFormat] = "?";
			row[DbMetaDataColumnNames.ParameterMarkerPattern] = @"\?";
			row[DbMetaDataColumnNames.ParameterNameMaxLength] = 0;
			row[DbMetaDataColumnNames.QuotedIdentifierCase] = IdentifierCase.Insensitive;
			// A quoted identifier is wrapped in double quotes, with a doubled quote standing for
			// one quote inside it.
			row[DbMetaDataColumnNames.QuotedIdentifierPattern] = "\"(([^\"]|\"\")*)\"";

			row[DbMetaDataColumnNames.SupportedJoinOperators] = SupportedJoinOperators.Inner | SupportedJoinOperators.LeftOuter | SupportedJoinOperators.RightOuter| SupportedJoinOperators.FullOuter;

			// The edits above are accepted so the returned row reads as Unchanged.
			dataTable.AcceptChanges();
			return dataTable;
		}

		/// <summary>
		/// Takes the DataTypes column layout from the XML and fills it from the type-info catalog
		/// query. At most one restriction is allowed, and it becomes the type pattern, which
		/// defaults to "%".
		/// </summary>
		private DataTable GetDataTypesCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = CloneAndFilterCollection(DbMetaDataCollectionNames.DataTypes, null);

			try
			{
				string typeRestriction = "%";

				if (restrictions != null)
				{
					if (restrictions.Length > 1)
					{
						throw new IRISException("Too many restrictions", connection);
					}
					else if (restrictions.Length == 1)
					{
						typeRestriction = restrictions[0];
					}
				}

				if (connection.ConnectionParams.metadataformat == IRISADOConnection.METADATA_ODBC2)
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_TYPEINFO, typeRestriction, null, null, null);
				else
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_TYPEINFO_35, typeRestriction, null, null, null);
				
				DataTableFromDataReaderDataTypes(dataTable, reader, connection);
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			dataTable.AcceptChanges();
			return dataTable;
		}

		/// <summary>
		/// Uses restrictions 1 and 2 for the primary side and 4 and 5 for the foreign side. Slot 2
		/// or slot 5 must be given. Only slot 2 runs the exported-keys query, only slot 5 runs
		/// imported keys, and both run the cross-reference query. A missing slot 1 or 4 becomes
		/// "%".
		/// </summary>
		private DataTable GetForeignKeyCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string primaryCatalogRestriction = null;
			string primarySchemaRestriction = null;
			string foreignCatalogRestriction = null;
			string foreignSchemaRestriction = null;

			try
			{
				if (restrictions != null)
				{
					if (restrictions.Length > 1 && restrictions[1] != null) primaryCatalogRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) primarySchemaRestriction = restrictions[2];
					if (restrictions.Length > 4 && restrictions[4] != null) foreignCatalogRestriction = restrictions[4];
					if (restrictions.Length > 5 && restrictions[5] != null) foreignSchemaRestriction = restrictions[5];
				}
				if (primarySchemaRestriction == null && foreignSchemaRestriction == null)
				{
					throw new System.ArgumentException("Either primary or foreign key table name must be specified");
				}
				if (primaryCatalogRestriction == null) primaryCatalogRestriction = "%";
				if (foreignCatalogRestriction == null) foreignCatalogRestriction = "%";
				if (foreignSchemaRestriction == null)
				{
					if (connection.ConnectionParams.metadataformat == IRISADOConnection.METADATA_ODBC2)
						reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_EXPORTEDKEYS, primarySchemaRestriction, primaryCatalogRestriction, null, null);
					else
						reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_EXPORTEDKEYS_35, primarySchemaRestriction, primaryCatalogRestriction, null, null);
				}
				else if (primarySchemaRestriction == null)
				{
					if (connection.ConnectionParams.metadataformat == IRISADOConnection.METADATA_ODBC2)
						reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_IMPORTEDKEYS, foreignSchemaRestriction, foreignCatalogRestriction, null, null);
					else
						reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_IMPORTEDKEYS_35, foreignSchemaRestriction, foreignCatalogRestriction, null, null);
				}
				else
				{
					if (connection.ConnectionParams.metadataformat == IRISADOConnection.METADATA_ODBC2)
						reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_CROSSREFERENCE, primarySchemaRestriction, foreignSchemaRestriction, primaryCatalogRestriction, foreignCatalogRestriction);
					else
						reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_CROSSREFERENCE_35, primarySchemaRestriction, foreignSchemaRestriction, primaryCatalogRestriction, foreignCatalogRestriction);
				}
				dataTable = DataTableFromDataReader(reader, "ForeignKeys");
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		/// <summary>
		/// Restriction 2 is required. Restriction 3 is both sent to the statistics query in the
		/// type slot and used by DataTableFromDataReaderIndex to keep only the index with that
		/// name. When restriction 3 is absent, "1" is sent instead and no name filter is applied.
		/// </summary>
		private DataTable GetIndexCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string catalogRestriction = null;
			string schemaRestriction = null;
			string nameRestriction = null;
			string typeRestriction = null;
			try
			{
				if (restrictions != null)
				{
					if (restrictions.Length > 1 && restrictions[1] != null) catalogRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) schemaRestriction = restrictions[2];
					if (restrictions.Length > 3 && restrictions[3] != null)
						nameRestriction = typeRestriction = restrictions[3];
				}
				if (catalogRestriction == null) catalogRestriction = "%";
				if (schemaRestriction == null)
				{
					throw new System.ArgumentException("Table name must be specified");
				}
				if (typeRestriction == null)
				{
					typeRestriction = "1"; //accept any type for each index name
				}
				reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_STATISTICS,
					schemaRestriction, catalogRestriction, typeRestriction, null);

				dataTable = DataTableFromDataReaderIndex(reader, "Indexes", nameRestriction);
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}


		/// <summary>
		/// Looks up the parameter name that the Restrictions table gives for one collection and
		/// 1-based restriction number. It throws when that table lacks any of its four columns or
		/// has no matching row.
		/// </summary>
		private string GetParameterName(string neededCollectionName, int neededRestrictionNumber)
		{
			DataColumnCollection nameColumns = null;
			DataTable restrictionTable = null;
			string parameterName = null;
			DataColumn parameterNameColumn = null;
			DataColumn collectionNameColumn = null;
			DataColumn restrictionNumberColumn = null;
			DataColumn restrictionNameColumn = null;
	
			restrictionTable = metaDataCollectionsDataSet.Tables[DbMetaDataCollectionNames.Restrictions];
			if (restrictionTable != null)
			{
				nameColumns = restrictionTable.Columns;
				if (nameColumns != null)
				{
					collectionNameColumn = nameColumns["CollectionName"];
					parameterNameColumn = nameColumns["ParameterName"];
					restrictionNameColumn = nameColumns["RestrictionName"];
					restrictionNumberColumn = nameColumns["RestrictionNumber"];
				}
			}
			if (parameterNameColumn == null || collectionNameColumn == null ||
					restrictionNameColumn == null || restrictionNumberColumn == null)
			{
				throw new System.ArgumentException("Missing Restriction column");
			}

			foreach (DataRow seekrow in restrictionTable.Rows)
			{
				if ((string)seekrow[collectionNameColumn] == neededCollectionName &&
						(int)seekrow[restrictionNumberColumn] == neededRestrictionNumber)
				{
					parameterName = (string)seekrow[parameterNameColumn];
					break;
				}
			}

			if (parameterName == null)
			{
				throw new System.ArgumentException("Missing Restriction Row");
			}
			return parameterName;
		}

		/// <summary>
		/// Restriction 2 is required, and restriction 1 defaults to "%". The catalog query receives
		/// them in that order.
		/// </summary>
		private DataTable GetPrimaryKeyCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string catalogRestriction = null;
			string schemaRestriction = null;
			try
			{
				if (restrictions != null)
				{
					if (restrictions.Length > 1 && restrictions[1] != null) catalogRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) schemaRestriction = restrictions[2];

				}
				if (schemaRestriction == null)
				{
					throw new System.ArgumentException("Table name must be specified");
				}
				if (catalogRestriction == null) catalogRestriction = "%";

				reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_PRIMARYKEYS,
					schemaRestriction, catalogRestriction, null, null);

				dataTable = DataTableFromDataReader(reader, "PrimaryKeys");
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		/// <summary>
		/// Both ProcedureColumns and ProcedureParameters run the same query, with restrictions 1, 2
		/// and 3 defaulting to "%". They differ only in the collection name and in which
		/// column-type rows DataTableFromDataReaderProcedureColumns keeps.
		/// </summary>
		private DataTable GetProcedureColumnsCollection(string[] restrictions, IRISADOConnection connection, bool isColumns)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string catalogRestriction = null;
			string schemaRestriction = null;
			string nameRestriction = null;

			try
			{
				if (restrictions != null)
				{
					if (restrictions.Length > 1 && restrictions[1] != null) catalogRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) schemaRestriction = restrictions[2];
					if (restrictions.Length > 3 && restrictions[3] != null) nameRestriction = restrictions[3];
				}
				if (catalogRestriction == null) catalogRestriction = "%";
				if (schemaRestriction == null) schemaRestriction = "%";
				if (nameRestriction == null) nameRestriction = "%";

				if (connection.ConnectionParams.metadataformat == IRISADOConnection.METADATA_ODBC2)
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_PROCEDURECOL, schemaRestriction, nameRestriction, catalogRestriction, null);
				else
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_PROCEDURECOL_35, schemaRestriction, nameRestriction, catalogRestriction, null);
				string collName;
				if (isColumns)
				{
					collName = "ProcedureColumns";
				}
				else
				{
					collName = "ProcedureParameters";
				}
				dataTable = DataTableFromDataReaderProcedureColumns(reader, collName, isColumns);
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		private DataTable GetProceduresCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string catalogRestriction = null;
			string schemaRestriction = null;
			try
			{
				// Restriction 3 names a procedure type by its ODBC name or by its digit: 0
				// unknown, 1 procedure, 2 function. Anything else throws.
				short procedureTypeRestriction = 0; //SQL_PT_UNKNOWN
				if (restrictions != null)
				{
					// Here restriction 1 goes to schemaRestriction and restriction 2 to
					// catalogRestriction. The query receives catalogRestriction first.
					if (restrictions.Length > 1 && restrictions[1] != null) schemaRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) catalogRestriction = restrictions[2];
					if (restrictions.Length > 3 && restrictions[3] != null)
					{ //We need to return only those procedure names matching the type
						if (restrictions[3] == "SQL_PT_UNKNOWN" || restrictions[3] == "0")
						{
							procedureTypeRestriction = 0;
						}
						else if (restrictions[3] == "SQL_PT_PROCEDURE" || restrictions[3] == "1")
						{
							procedureTypeRestriction = 1;
						}
						else if (restrictions[3] == "SQL_PT_FUNCTION" || restrictions[3] == "2")
								procedureTypeRestriction = 2;
						else
							throw new System.ArgumentException("Invalid PROCEDURE_TYPE");
					}
				}
				if (catalogRestriction == null) catalogRestriction = "%";
				if (schemaRestriction == null) schemaRestriction = "%";

				reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_PROCEDURES,
					catalogRestriction, schemaRestriction, null, null);

				// Rows are copied without the type filter only when restrictions is null or slot 3
				// is present but null. A shorter array still filters. For example, {null, "S"}
				// keeps only type 0 rows, because procedureTypeRestriction stays 0.
				if (restrictions == null || (restrictions.Length > 3 && restrictions[3]==null))
				{
					dataTable = DataTableFromDataReader(reader, "Procedures");
				}
				else
				{
					dataTable = DataTableFromDataReaderProcedures(reader, "Procedures", procedureTypeRestriction);
				}
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		private DataTable GetReservedWordsCollection(string[] restrictions, IRISADOConnection connection)
		{
			return CloneAndFilterCollection(DbMetaDataCollectionNames.ReservedWords, null);
		}

		/// <summary>
		/// The entry point. It resolves the collection name, rejects any restriction longer than
		/// 4096 characters, and then dispatches on the row's PopulationMechanism. An unknown name
		/// throws NotSupportedException, and an unknown mechanism throws ArgumentException.
		/// </summary>
		public DataTable GetSchema(DbConnection connection, string collectionName, string[] restrictions)
		{
			DataTable MetaDataCollectionsDataTable = metaDataCollectionsDataSet.Tables[DbMetaDataCollectionNames.MetaDataCollections];
			DataColumn populationMechanismColumn = MetaDataCollectionsDataTable.Columns["PopulationMechanism"];
			DataColumn collectionNameColumn = MetaDataCollectionsDataTable.Columns[DbMetaDataColumnNames.CollectionName];
			DataRow requestedCollectionRow = null;
			string realCollectionName = null;

			requestedCollectionRow = FindMetaDataCollectionRow(collectionName);
			if (requestedCollectionRow == null)
			{
				throw new NotSupportedException("Get Schema for " + collectionName + " not supported");
			}
			realCollectionName = requestedCollectionRow[collectionNameColumn, DataRowVersion.Current] as string;

			if (restrictions != null && restrictions.Length != 0)
			{
				for (int i = 0; i < restrictions.Length; i++)
				{
					if (restrictions[i] != null && restrictions[i].Length > 4096)
					{
						throw new ArgumentException("Restriction string too long");
					}
				}
			}
	
			string populationMechanism = requestedCollectionRow[populationMechanismColumn, DataRowVersion.Current] as string;
			switch (populationMechanism)
			{
				case "DataTable":
					string[] hiddenColumns;
					// In the MetaDataCollections listing returned to callers, the two population
					// columns are hidden.
					if (realCollectionName == DbMetaDataCollectionNames.MetaDataCollections)
					{
						hiddenColumns = new string[] { "PopulationMechanism", "PopulationString" };
					}
					else
					{
						hiddenColumns = null;
					}
					return CloneAndFilterCollection(realCollectionName, hiddenColumns);
				case "SQLCommand":
					return ExecuteCommand(requestedCollectionRow, restrictions, connection);
				case "PrepareCollection":
					// This path requires connection to be a IRISADOConnection; the cast throws
					// for any other connection.
					return PrepareCollection(realCollectionName, restrictions, (IRISADOConnection)connection);
				default:
					throw new ArgumentException("Undefined populationMechanism");
			}
		}

		/// <summary>
		/// Restriction 0 selects the scope. "1" or SQL_BEST_ROWID in any letter case runs the
		/// best-row-id query and requires restriction 3, with restriction 2 defaulting to "%". "2"
		/// or SQL_ROWVER runs the version-column query with no restrictions. Any other scope
		/// throws.
		/// </summary>
		private DataTable GetSpecialColumnsCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string scopeRestriction=null, schemaRestriction = null, nameRestriction = null;
			try
			{
				if (restrictions != null)
				{
					if (restrictions[0] != null) scopeRestriction = restrictions[0];
					if (restrictions.Length > 2 && restrictions[2] != null) schemaRestriction = restrictions[2];
					if (restrictions.Length > 3 && restrictions[3] != null) nameRestriction = restrictions[3];
				}
				if (scopeRestriction == "1" || scopeRestriction.ToUpper() == "SQL_BEST_ROWID")
				{
					if (schemaRestriction == null)	schemaRestriction = "%";
					if (nameRestriction == null)
					{
						throw new ArgumentException("Table name must be specified");
					}
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_BESTROWID, nameRestriction, schemaRestriction,
						null, null);
				}
				else if (scopeRestriction == "2" || scopeRestriction.ToUpper() == "SQL_ROWVER")
				{
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_VERSIONCOL, null, null, null, null);
				}
				else
				{
					throw new ArgumentException("Invalid Restriction column type specified");
				}
				dataTable = DataTableFromDataReader(reader, "SpecialColumns");
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		/// <summary>
		/// Restrictions 1 and 2 default to "%" and are passed to the table-privileges query in that
		/// order.
		/// </summary>
		private DataTable GetTablePrivilegesCollection(string[] restrictions, IRISADOConnection connection)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			string catalogRestriction = null;
			string schemaRestriction = null;
			try
			{
				if (restrictions != null)
				{
					if (restrictions.Length > 1 && restrictions[1] != null) catalogRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) schemaRestriction = restrictions[2];
				}
				if (schemaRestriction == null) schemaRestriction = "%";
				if (catalogRestriction == null) catalogRestriction = "%";
				reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_TABLEPRIV, schemaRestriction, catalogRestriction, null, null);

				dataTable = DataTableFromDataReader(reader, "TablePrivileges");
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		/// <summary>
		/// Builds Tables or Views from restrictions 0, 1 and 2. Tables asks for both TABLE and
		/// SYSTEM TABLE types, and Views asks for VIEW.
		/// </summary>
		private DataTable GetTablesCollection(string[] restrictions, IRISADOConnection connection, bool isTables)
		{
			IRISDataReader reader = null;
			DataTable dataTable = null;
			try
			{
				string dataTableName;
				string catalogRestriction = null, schemaRestriction = null, nameRestriction = null;
				string tableTypeGood;

				if(isTables)
				{
					tableTypeGood = "TABLE,SYSTEM TABLE";
					dataTableName = "Tables";
				}
				else
				{
					tableTypeGood = "VIEW";
					dataTableName = "Views";
				}

				if (restrictions != null)
				{
					if (restrictions.Length > 0 && restrictions[0] != null) catalogRestriction = restrictions[0];
					if (restrictions.Length > 1 && restrictions[1] != null) schemaRestriction = restrictions[1];
					if (restrictions.Length > 2 && restrictions[2] != null) nameRestriction = restrictions[2];
				}
				// A catalog of "%" with no schema and no name lists catalogs. A schema of "%" with
				// no catalog and no name lists schemas. Both cases skip the table-type filter.
				if (catalogRestriction == "%" && schemaRestriction == null && nameRestriction == null)
				{
					//SQLTables with three empty strings will give a list of catalogs, so use the 
					// SQLTables special case. Note that in this case, any table type restriction is ignored.
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_CATALOGS,
						null, null, null, null);
				}
				else if (schemaRestriction == "%" && catalogRestriction == null && nameRestriction == null)
				{
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_SCHEMAS,
						null, null, null, null);
				}
				else if (tableTypeGood == "%" && catalogRestriction == null &&
					schemaRestriction == null && nameRestriction == null)
				{
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_TABLETYPES,
						null, null, null, null);
				}
				else
				{
					// The general case sends name, type list and schema to the tables query, with
					// missing schema and name becoming "%".
					if (schemaRestriction == null) schemaRestriction = "%";
					if (nameRestriction == null) nameRestriction = "%";
					reader = connection.executeCatalogQuery(IRISADOConnection.ODBC_TABLES,
						nameRestriction, tableTypeGood, schemaRestriction, null);
				}
				dataTable = DataTableFromDataReader(reader, dataTableName);
			}
			finally
			{
				if (reader != null) reader.Dispose();
			}
			return dataTable;
		}

		/// <summary>
		/// Rejects rows of type 0, which are the statistics rows for the table itself rather than
		/// for an index. When a name restriction is given, it also rejects rows whose index name
		/// differs from it by ordinal match.
		/// </summary>
		private bool IncludeIndexRow(object rowIndexName, string restrictionIndexName, short rowIndexType)
		{
			//Filter out cluster cardinality statistics rows
			if (rowIndexType == 0)
			{
				return false;
			}
			//Filter out rows with The wrong name, if the restrictions specify a name
			if ((restrictionIndexName != null)
				&& (restrictionIndexName != (string)rowIndexName))
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Creates an empty table whose columns mirror the reader's schema, and hands back a values
		/// buffer sized to those columns so the caller can reuse it for each row.
		/// </summary>
		private DataTable NewDataTableFromReader(IDataReader reader, out object[] values, string tableName)
		{
			DataTable dataTable = new DataTable(tableName);
			dataTable.Locale = CultureInfo.InvariantCulture;
			foreach (DataRow row in reader.GetSchemaTable().Rows)
			{
				dataTable.Columns.Add((string)row["ColumnName"], (Type)row["DataType"]);
			}
			values = new object[dataTable.Columns.Count];
			return dataTable;
		}

		/// <summary>
		/// Maps each "PrepareCollection" catalog name to its builder. The names are matched by
		/// ordinal comparison against the catalog spelling that GetSchema resolved.
		/// </summary>
		protected DataTable PrepareCollection(string collectionName, string[] restrictions, IRISADOConnection connection)
		{
			switch (collectionName)
			{
				case "Columns":
					return GetColumnsCollection(restrictions, connection);
				case "ColumnPrivileges":
					return GetColumnsPrivilegesCollection(restrictions, connection);
				case "ForeignKeys":
					return GetForeignKeyCollection(restrictions, connection);
				case "Indexes":
					return GetIndexCollection(restrictions, connection);
				case "PrimaryKeys":
					return GetPrimaryKeyCollection(restrictions, connection);
				case "Procedures":
					return GetProceduresCollection(restrictions, connection);
				case "ProcedureColumns":
					return GetProcedureColumnsCollection(restrictions, connection, true);
				case "ProcedureParameters":
					return GetProcedureColumnsCollection(restrictions, connection, false);
				case "SpecialColumns":
					return GetSpecialColumnsCollection(restrictions, connection);
				case "Tables":
					return GetTablesCollection(restrictions,connection, true);
				case "TablePrivileges":
					return GetTablePrivilegesCollection(restrictions,connection);
				case "Views":
					return GetTablesCollection(restrictions,connection, false);
				case "DataSourceInformation":
					return GetDataSourceInformationCollection(restrictions, connection);
				case "DataTypes":
					return GetDataTypesCollection(restrictions, connection);
				case "ReservedWords":
					return GetReservedWordsCollection(restrictions, connection);
				default:
					throw new NotSupportedException("Get Schema for " + collectionName + " not supported");
			}
		}
	}
}
