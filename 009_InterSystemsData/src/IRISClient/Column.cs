using System.Collections;

namespace InterSystems.Data.IRISClient
{
    /// <include file='doc/Column.uex' path='docs/doc[@for="IRISColumn"]/*' />
    /// Inherits from <see cref="Descriptor"/>
    /// <para>
    /// This class describes a result column: its label, table, schema and
    /// catalog, together with flags such as auto increment, read only,
    /// key column and row id.
    ///  </para>
    internal sealed class Column : Descriptor
    {
		#region Fields
        /// <include file='doc/Column.uex' path='docs/doc[@for="IRISColumn.label"]/*' />
        internal string label;
        /// <summary>Retrieves the table name for this column.</summary>
        internal string tableName;
        /// <summary>Retrieves the schema name for this column.</summary>
        internal string schema;
        /// <summary>Retrieves the catalog/namespace name for this column.</summary>
        internal string catalog;
        /// <summary>Boolean for auto increment property of this column.</summary>
        internal bool isAutoIncrement;
        internal bool isCaseSensitive;
        internal bool isCurrency;
        internal bool isReadOnly;
        internal bool isRowVersion;
        internal bool isUnique;
        internal bool isAliased;
        internal bool isExpression;
        internal bool isHidden;
        internal bool isIdentity;
        internal bool isKeyColumn;
        internal bool isRowId;
		#endregion Fields

        #region Methods
        /// Copies the specified columns.
        /// <param name="srcColumns">The source columns.</param>
        ///  <returns>A collection of IRISColumn objects in the order and with the
        /// values of the original srcColumns cloned collection. Return null if
        /// the incoming parameter is null.
        /// </returns>
        internal static ArrayList cloneColumns(ArrayList srcColumns)
        {
            // A null source yields null rather than an empty list, so callers must check for null
            // before iterating the result.
            if (null == srcColumns) return null;
            // Capacity is preset to the source count because exactly one clone is added per source
            // column.
            ArrayList targetCol = new ArrayList(srcColumns.Count);
            // Order is kept: clone i sits at the same index as source column i, so slot positions
            // and ordinals still line up.
            for (int i = 0; i < srcColumns.Count; i++)
                targetCol.Add(((Column)(srcColumns[i])).CloneToCache());
            return targetCol;
        }

        /// <summary>
        /// Sets the values of a new instance of a IRISColumn object from the
        /// values of this instance.
        /// </summary>
        /// <returns>the cloned IRISColumn</returns>
        internal Column CloneToCache()
        {
            // Each clone is a separate Column, so later changes to one copy's flags or names do
            // not show in the other.
            Column clone = new Column();
            // The inherited descriptor fields are copied along with this class's own fields; a
            // field added to either class must also be copied here or the clone silently gets its
            // default value.
            clone.type = this.type;
            clone.precision = this.precision;
            clone.scale = this.scale;
            clone.nullable = this.nullable;
            clone.columnname = this.columnname;
            clone.slotPosition = this.slotPosition;
            clone.label = this.label;
            clone.tableName = this.tableName;
            clone.schema = this.schema;
            clone.catalog = this.catalog;
            clone.isAutoIncrement = this.isAutoIncrement;
            clone.isCaseSensitive = this.isCaseSensitive;
            clone.isCurrency = this.isCurrency;
            clone.isReadOnly = this.isReadOnly;
            clone.isRowVersion = this.isRowVersion;
            clone.isUnique = this.isUnique;
            clone.isAliased = this.isAliased;
            clone.isExpression = this.isExpression;
            clone.isHidden = this.isHidden;
            clone.isIdentity = this.isIdentity;
            clone.isKeyColumn = this.isKeyColumn;
            clone.isRowId = this.isRowId;

            return clone;
        }
        #endregion
    }
}
