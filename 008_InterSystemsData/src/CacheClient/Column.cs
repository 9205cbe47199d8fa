using System;
using System.Collections;

namespace InterSystems.Data.CacheClient
{
	/// <summary>
	/// Type and numeric description shared by a column; precision, scale and nullable default to 0.
	/// </summary>
	public class Descriptor
	{
		internal int	type;	// logical type of column data
		internal int	precision;	// column precision for numeric type
		internal int	scale;	// column scale for numeric type
		internal int	nullable;	// is the column nullable?
		/// <summary>
		/// Holds the base column name when it differs from the label shown in results.
		/// </summary>
		internal String columnname;	// in case the column name is different from the label

		internal Descriptor() { }

		internal Descriptor(int t)
		{
			type = t;
			precision = 0;
			scale = 0;
			nullable = 0;
		}

		internal Descriptor(int t, int p, int s)
		{
			type = t;
			precision = p;
			scale = s;
			nullable = 0;
		}
	
	}

	/// <summary>
	/// This class represents the output columns of a query.
	/// </summary>
	internal sealed class Column : Descriptor
	{

		internal String		label;	// column label

		internal String		tableName;	// the base table/view name of this column
		internal String		schema;	// the table schema of this column
		internal String		catalog;	// the table catalog of this column
		internal Boolean	isAutoIncrement;	// is the column an auto increment column?
		internal Boolean	isCaseSensitive;	// is the column Case sensitive
		internal Boolean	isCurrency;	// is the column Currency
		internal Boolean	isReadOnly;	// is the column read-only?
		internal Boolean	isRowVersion;	// does the column contain server state info?
		internal Boolean	isUnique;	// is the column unique?
		internal Boolean	isAliased;	// is the column aliased?
		internal Boolean	isExpression;// is the column an expression? (not base table)
		internal Boolean	isHidden;	// is the column hidden?
		internal Boolean	isIdentity;	// is the column an identity?
		internal Boolean	isKeyColumn;	// is the column a key column?
		internal Boolean	isRowId;	// is the column a RowID column?

		/// <summary>
		/// Returns a new list of field-by-field copies of each column, so changes to one list's
		/// columns do not reach the other; null in gives null out, and an empty list gives an empty
		/// list.
		/// </summary>
		internal static ArrayList cloneColumns(ArrayList srcColumns)
		{
			if (srcColumns == null) return null;
			ArrayList destColumns = new ArrayList(srcColumns.Count);
			// Each element must be a Column or the cast throws InvalidCastException.
			for (int k = 0; k < srcColumns.Count; k++) destColumns.Add(((Column)srcColumns[k]).CloneToCache());
			return destColumns;
		}

		/// <summary>
		/// Copies every field of Descriptor and Column into a new instance; a field added to either
		/// class must also be copied here or clones will lose it.
		/// </summary>
		internal Column CloneToCache()
		{
			Column result = new Column();
			result.type = type;
			result.precision = precision;
			result.scale = scale;
			result.nullable = nullable;
			result.columnname = columnname;
			result.label = label;
			result.tableName = tableName;
			result.schema = schema;
			result.catalog = catalog;
			result.isAutoIncrement = isAutoIncrement;
			result.isCaseSensitive = isCaseSensitive;
			result.isCurrency = isCurrency;
			result.isReadOnly = isReadOnly;
			result.isRowVersion = isRowVersion;
			result.isUnique = isUnique;
			result.isAliased = isAliased;
			result.isExpression = isExpression;
			result.isHidden = isHidden;
			result.isIdentity = isIdentity;
			result.isKeyColumn = isKeyColumn;
			result.isRowId = isRowId;
			return result;
		}

		public Column() { }
	}
}
