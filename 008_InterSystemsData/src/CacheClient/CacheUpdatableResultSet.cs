using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Windows.Forms;

using SupportClass;
using intersystems_cache_adonet_wire_protocol;


namespace InterSystems.Data.CacheClient{
	/// <summary>
	/// Result set whose current row can be changed in place. Staged values live in the values table
	/// keyed by column name and take precedence over the fetched row on every typed getter until
	/// the cursor moves or the staged values are cleared.
	/// </summary>
	internal class CacheUpdatableResultSet : CacheStaticResultSet{
		
		private CacheCommand update;
		private CacheCommand delete;
		private string tableName;
		private string statementText;
		
		/// <summary>
		/// Index 0 holds the row id column name; indexes 1 and up hold the updatable columns, so
		/// column index 0 is never accepted by check(int).
		/// </summary>
		protected internal string[] columns;
		/// <summary>
		/// Pending column values keyed by the column name exactly as the caller passed it. A null
		/// entry still counts as staged, so reads return null instead of the fetched value.
		/// </summary>
		protected internal Hashtable values;
		protected internal bool onInsertRow;
		/// <summary>
		/// Row to return to from the insert row; 0 when the cursor was after the last row on entry.
		/// </summary>
		protected internal int moveToCurrentRow_Renamed_Field;
		

		/// <summary>
		/// Constructor
		/// </summary>
		internal CacheUpdatableResultSet(CacheCommand stmt) : base(stmt){
			// Must run after the base constructor because it reads and trims command.columns,
			// which the base has already set up.
			init();
		}


			/// <summary>
			/// Gets the value of a column in the current row as a string.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a string.</returns>
			public override string GetString(int i) {
				check(i);
				// A staged value wins over the fetched one. The cast below throws
				// InvalidCastException when the staged type differs, for example after updateInt
				// followed by GetString.
				if (values.ContainsKey(columns[i])) {
					return (string) values[columns[i]];
				}
				else {
					// The insert row has no fetched data, so an unstaged column has no value to
					// fall back to.
					if (onInsertRow) {
						throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
					}
						return Convert.ToString(this[i]);
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a Boolean.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a Boolean.</returns>
			public override bool GetBoolean(int i) {
				check(i);
				if (values.ContainsKey(columns[i])) {
					return (bool) values[columns[i]];
				}
				else {
					if (onInsertRow) {
						throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
					}
						return base.GetBoolean(i);
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a byte.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a byte.</returns>
			public override byte GetByte(int i) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (byte) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.GetByte(i);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a 16-bit integer.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a 16-bit integer.</returns>
			public override short GetInt16(int i) {
				check(i);
				if (values.ContainsKey(columns[i])) {
					return (short) values[columns[i]];
				}
				else {
					if (onInsertRow) {
						throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
					}
						return base.GetInt16(i);
				}
			}
			
			
			/// <summary>
			/// Gets the value of a column in the current row as a 32-bit integer.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a 32-bit integer.</returns>
			public override int GetInt32(int i) {
				check(i);
				if (values.ContainsKey(columns[i])) {
					return (int) values[columns[i]];
				}
				else {
					if (onInsertRow) {
						throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
					}
						return base.GetInt32(i);
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a 64-bit integer.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a 64-bit integer.</returns>
			public override long GetInt64(int i) {
				check(i);
				if (values.ContainsKey(columns[i])) {
					return (long) values[columns[i]];
				}
				else {
					if (onInsertRow) {
						throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
					}
						return base.GetInt64(i);
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a float.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a float.</returns>
			public override float GetFloat(int i) {
				lock (this) {
					// A staged float is boxed as float and is unboxed as such here. Anything else
					// goes through GetDouble so a staged double is narrowed here.
					check(i);
					if (values[columns[i]] is float) {
						return (float) values[columns[i]];
					}
					return (float) GetDouble(i);
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a double.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a double-precision floating point number.</returns>
			public override double GetDouble(int i) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (double) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.GetDouble(i);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a System.Decimal object.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <param name="scale">Specifies the scale of the returned value.  The returned Decimal value 
			/// will be a rounded version of what was contained in the number object retrieved from the server.</param>
			/// <returns>The value of the column as a System.Decimal number.</returns>
			public override Decimal getBigDecimal(int i, int scale) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (decimal) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							// Falls back to GetDecimal, so scale is not applied to fetched values.
							return base.GetDecimal(i);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as an array of System.Byte.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as an array of type System.Byte.</returns>
			public override object internalGetBytes(int i) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (byte[]) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.internalGetBytes(i);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a System.DateTime object.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a System.DateTime object.</returns>
			public override DateTime GetDateTime(int i) {
				check(i);
				if (values.ContainsKey(columns[i])) {
					return (DateTime) values[columns[i]];
				}
				else {
					if (onInsertRow) {
						throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
					}
						return base.GetDateTime(i);
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a Stream.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a Stream.</returns>
			public override Stream getAsciiStream(int i) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (Stream) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.getAsciiStream(i);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a binary Stream.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The binary Stream value of the column.</returns>
			public override Stream getBinaryStream(int i) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (Stream) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.getBinaryStream(i);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a System.DateTime object.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a System.DateTime object.</returns>
			public override DateTime getDate(int i, System.Globalization.Calendar cal) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (DateTime) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.getDate(i, cal);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a System.TimeSpan object.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a System.TimeSpan object.</returns>
			public override TimeSpan getTime(int i, System.Globalization.Calendar cal) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (TimeSpan) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.getTime(i, cal);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a System.DateTime object.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a System.DateTime object.</returns>
			public override DateTime getTimestamp(int i, System.Globalization.Calendar cal) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (DateTime) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.getTimestamp(i, cal);
					}
				}
			}


			
			/// <summary>
			/// Gets the value of a column in the current row as a binary large object.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as an array of type System.Byte.</returns>
			public override byte[] getBlob(int i) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (byte[]) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.getBlob(i);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a Char array.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a Char array.</returns>
			public override char[] getClob(int i) {
				lock (this) {
					check(i);
					if (values.ContainsKey(columns[i])) {
						return (char[]) values[columns[i]];
					}
					else {
						if (onInsertRow) {
							throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
						}
							return base.getClob(i);
					}
				}
			}


			/// <summary>
			/// Gets the value of a column in the current row as a System.Object.
			/// </summary>
			/// <param name="i">The zero-based column index.</param>
			/// <returns>The value of the column as a System.Object.</returns>
			public override object GetValue(int i) {
				check(i);
				if (values.ContainsKey(columns[i])) {
					return values[columns[i]];
				} else {
					if (onInsertRow) {
						throw new CacheException(new CacheError("Undefined: on insert row but updateXXX was not yet called"));
					} else {
						return base.GetValue(i);
					}
				}
			}


			/// <summary>
			/// Sets the specified column to null.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			public void updateNull(int i) {
				check(i);
				updateNull(columns[i]);
			}


			/// <summary>
			/// Updates the specified column with the specified Boolean value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateBoolean(int i, bool x) {
				check(i);
				updateBoolean(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified byte value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateByte(int i, byte x) {
				check(i);
				updateByte(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified short value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateShort(int i, short x) {
				check(i);
				updateShort(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified int value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateInt(int i, int x) {
				check(i);
				updateInt(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified long value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateLong(int i, long x) {
				check(i);
				updateLong(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified float value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateFloat(int i, float x) {
				check(i);
				updateFloat(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified double value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateDouble(int i, double x) {
				check(i);
				updateDouble(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified System.Decimal object.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateBigDecimal(int i, decimal x) {
				check(i);
				updateBigDecimal(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified string value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateString(int i, string x) {
				check(i);
				updateString(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with the specified array of type System.Byte.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateBytes(int i, byte[] x) {
				check(i);
				updateBytes(columns[i], x);
			}


			/// <summary>
			/// Updates the specified column with a System.DateTime object.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateDate(int i, ref DateTime x) {
				check(i);
				updateDate(columns[i], ref x);
			}


			/// <summary>
			/// Updates the specified column with a System.DateTime object.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateTime(int i, ref DateTime x) {
				check(i);
				updateTime(columns[i], ref x);
			}


			/// <summary>
			/// Updates the specified column with a System.DateTime object.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateTimestamp(int i, ref DateTime x) {
				check(i);
				updateTimestamp(columns[i], ref x);
			}


			/// <summary>
			/// Updates the specified column with an ASCII stream value, which will have the specified number of bytes.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateAsciiStream(int i, Stream x, int length) {
				check(i);
				updateAsciiStream(columns[i], x, length);
			}


			/// <summary>
			/// Updates the specified column with a binary stream value, which will have the specified number of bytes.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateBinaryStream(int i, Stream x, int length) {
				check(i);
				updateBinaryStream(columns[i], x, length);
			}


			/// <summary>
			/// Updates the specified column with a character stream value, which will have the specified number of bytes.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateCharacterStream(int i, StreamReader x, int length) {
				check(i);
				updateCharacterStream(columns[i], x, length);
			}


			/// <summary>
			/// Updates the specified column with an System.Object value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			/// <param name="scale">A factor used in arithmetical calculations for the column.</param>
			public void updateObject(int i, Object x, int scale) {
				check(i);
				updateObject(columns[i], x, scale);
			}


			/// <summary>
			/// Updates the specified column with an System.Object value.
			/// </summary>
			/// <param name="i">The zero-based index of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateObject(int i, Object x) {
				check(i);
				updateObject(columns[i], x);
			}


			/// <summary>
			/// Sets the specified column to null.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			public void updateNull(string columnName) {
				check(columnName);
				// Stores an explicit null entry. This differs from leaving the column unstaged:
				// insertRow binds it through SetObject instead of checking nullability.
				values[columnName] = null;
			}


			/// <summary>
			/// Updates the specified column with the specified Boolean value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateBoolean(string columnName, bool x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with the specified byte value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateByte(string columnName, byte x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with the specified short value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateShort(string columnName, short x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with the specified int value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateInt(string columnName, int x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with the specified long value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateLong(string columnName, long x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with the specified float value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateFloat(string columnName, float x) {
				check(columnName);
				// Boxed as float, so GetValue or GetFloat can read it back. GetDouble, which
				// unboxes as double, cannot.
				values[columnName] = (float) x;
			}


			/// <summary>
			/// Updates the specified column with the specified double value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateDouble(string columnName, double x) {
				check(columnName);
				values[columnName] = (double) x;
			}


			/// <summary>
			/// Updates the specified column with the specified System.Decimal object.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateBigDecimal(string columnName, Decimal x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with the specified string value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateString(string columnName, string x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with the specified array of type System.Byte.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateBytes(string columnName, byte[] x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with a System.DateTime object.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateDate(string columnName, ref DateTime x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with a System.DateTime object.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateTime(string columnName, ref DateTime x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with a System.DateTime object.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateTimestamp(string columnName, ref DateTime x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Updates the specified column with an ASCII stream value, which will have the specified number of bytes.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateAsciiStream(string columnName, Stream x, int length) {
				check(columnName);
				// Streams and scaled objects are wrapped so that setObjectWrapper can bind them
				// with their kind. GetValue returns the wrapper itself, not the stream.
				values[columnName] = new ObjectWrapper(ObjectWrapper.ASCII_STREAM, x, length);
			}


			/// <summary>
			/// Updates the specified column with a binary stream value, which will have the specified number of bytes.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateBinaryStream(string columnName, Stream x, int length) {
				check(columnName);
				values[columnName] = new ObjectWrapper(ObjectWrapper.BINARY_STREAM, x, length);
			}


			/// <summary>
			/// Updates the specified column with a character stream value, which will have the specified number of bytes.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateCharacterStream(string columnName, StreamReader x, int length) {
				check(columnName);
				values[columnName] = new ObjectWrapper(ObjectWrapper.CHARACTER_STREAM, x, length);
			}


			/// <summary>
			/// Updates the specified column with an System.Object value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			/// <param name="scale">A factor used in arithmetical calculations for the column.</param>
			public void updateObject(string columnName, object x, int scale) {
				check(columnName);
				values[columnName] = new ObjectWrapper(ObjectWrapper.OBJECT_WITH_SCALE, x, scale);
			}


			/// <summary>
			/// Updates the specified column with an System.Object value.
			/// </summary>
			/// <param name="columnName">The name of the column.</param>
			/// <param name="x">The new column value.</param>
			public void updateObject(string columnName, object x) {
				check(columnName);
				values[columnName] = x;
			}


			/// <summary>
			/// Inserts the contents of the insert row into this result set and into the
			/// database.  The cursor must be on the insert row when this method is called.
			/// </summary>
			public void insertRow() {
				if (!onInsertRow) {
					throw new CacheException(new CacheError("The cursor is currently not positioned on the insert row"));
				}
					// Lists columns 1 through Length-1 and leaves out the row id in columns[0].
					// With 4 entries this gives "INSERT INTO s.t (c1, c2, c3) VALUES (?,?,?)".
					statementText = "INSERT INTO " + tableName + " (";
					// When columns.Length is 2 both loops are skipped, so only the last column and
					// a single "?" remain.
					for (int i = 1; i < columns.Length - 1; i++) {
						statementText += columns[i] + ", ";
					}
					statementText += columns[columns.Length - 1] + ") VALUES (";
					
					for (int i = 1; i < columns.Length - 1; i++) {
						statementText += "?,";
					}
					statementText += "?)";
					// One command object is reused for both INSERT and UPDATE; only its text and
					// parameters change between calls.
					if (update == null) {
						update = new CacheCommand();
					}
					update.CommandText = statementText;
					
					object o;
					// Parameter positions line up with column indexes 1 and up, so the placeholder
					// order must match the column order above.
					for (int i = 1; i < columns.Length; i++) {
						// Staged keys are matched without regard to case, as check(string) accepts
						// any case.
						if (values.ContainsKey(columns[i])) {
							o = values[columns[i]];
							if (o is ObjectWrapper) {
								setObjectWrapper(update, i, (ObjectWrapper) o);
							} else {
								TransactionManager.manager.SetObject(update, i, o);
							}
						} else {
							// An unstaged column is sent as NULL when nullable and refused
							// otherwise.
							if (command.getColumnNullable(i) != 0) {
								TransactionManager.manager.SetNull(update, i, command.getColumnType(i));
							} else {
								throw new CacheException(new CacheError("Not all non-nullable columns in the insert row have value"));
							}
						}
					}

					TransactionManager.manager.ExecuteUpdate(update);
					// Staged values belong to the insert row, so they are dropped once it is sent.
					values.Clear();
					onInsertRow = false; 
			}


			/// <summary>
			/// Updates the underlying database with the new contents of the current row. Cannot be 
			/// called when the cursor is on the insert row.
			/// </summary>
			public void updateRow() {
				if (onInsertRow) {
					throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
				}
				// At least one staged value is needed, or the SET clause would be empty.
				if (values.Count == 0) {
					throw new CacheException(new CacheError("No values to update specified"));
				}
					statementText = "UPDATE " + tableName + " SET ";
					// The SET clause and the binding loop each enumerate the same key set.
					// Parameter numbers stay matched as long as both passes see the same order and
					// values is unchanged between them.
					IEnumerator enumerator = new HashSetSupport(values.Keys).GetEnumerator();
					object temp, o;
					if (enumerator.MoveNext()) {
						temp = enumerator.Current;
						statementText += (string)temp + " = ?";
					}
					while (enumerator.MoveNext()) {
						temp = enumerator.Current;
						statementText += ", " + (string)temp + " = ?";
					}
					// The row is identified by the row id column stored in columns[0].
					statementText += " WHERE " + columns[0] + " = ?";
					if (update == null) {
						update = new CacheCommand();
					}
					update.CommandText = statementText;
					int i = 1;
					enumerator = new HashSetSupport(values.Keys).GetEnumerator();
					while (enumerator.MoveNext()) {
						temp = enumerator.Current;
						o = values[temp];
						if (o is ObjectWrapper) {
							setObjectWrapper(update, i, (ObjectWrapper) o);
						} else {
							TransactionManager.manager.SetObject(update, i, o);
						}
						i++;
					}
					
					// The row id takes the last parameter, one past the SET values.
					TransactionManager.manager.SetValue(update, i, rowID);
					TransactionManager.manager.ExecuteUpdate(update);
			}


			/// <summary>
			/// Deletes the current row from the database. Cannot be called when the cursor 
			/// is on the insert row.
			/// </summary>
			public void deleteRow() {
				// After the last row there is no current row id to delete by.
				if (onInsertRow || isAfterLast_Renamed_Field) {
					throw new CacheException(new CacheError("Invalid cursor position"));
				}
					if (delete == null) {
						delete = new CacheCommand();
					}
					delete.CommandText = "DELETE FROM " + tableName + " WHERE " + columns[0] + " = ?";
					TransactionManager.manager.SetValue(delete, 1, rowID);
					delete.ExecuteNonQuery();
					// Resets the cursor to before the first row. currentColumn is set to the
					// column count so the next Read treats the current row as fully consumed.
					currentRow = 0;
					closed = false;
					isAfterLast_Renamed_Field = false;
					currentColumn = command.columns.Count;
			}



			/// <summary>
			/// Refreshes the current row with its most up-to-date value in the database.  
			/// Cannot be called when the cursor is on the insert row.
			/// </summary>
			public void refreshRow() {
			}


			/// <summary>
			/// Cancels any updates made on the current row of this result set.
			/// </summary>
			public void cancelRowUpdates() {
				if (onInsertRow) {
					throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
				}
				// Drops every staged value for the current row; nothing has been sent to the
				// server yet.
				values.Clear();
			}


			/// <summary>
			/// Moves the cursor to the insert row.
			/// </summary>
			public void moveToInsertRow() {
				onInsertRow = true;
				// Remembers where to return: row 0 stands for before the first row when the cursor
				// was after the last row.
				if (isAfterLast_Renamed_Field) {
					moveToCurrentRow_Renamed_Field = 0;
				} else {
					moveToCurrentRow_Renamed_Field = currentRow;
				}
			}


			/// <summary>
			/// Moves the cursor away from the insert row, back to the row that was the current row 
			/// before the cursor moved to the insert row.
			/// </summary>
			public void moveToCurrentRow() {
				if (onInsertRow) {
					// Restores only the row number. Other cursor flags and the staged values are
					// left as they are.
					currentRow = moveToCurrentRow_Renamed_Field;
				}
				onInsertRow = false;
			}

		/// <summary>
		/// Moves the cursor forward one row from its current position.  The cursor can't be positioned 
		/// on the insert row when this method is called.
		/// </summary>
		public override bool Read() {
			if (closed) {
				throw new CacheException(new CacheError("ResultSet closed", "S1000", 460));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			// Staged values belong to the row being left, so they are dropped before moving.
			values.Clear();
			// This type takes the streaming forward-only path over the wire buffer; other types
			// use the base cursor logic.
			if (command.resultSetType == 1003) {
				// maxRows of 0 means no limit.
				if (command.maxRows != 0 && currentRow == command.maxRows) return false;
				currentColumn = command.inMessage.wire.advance(currentColumn, command.columns.Count);	// move past any unread columns
				// A short advance or the end of the buffer means the current batch is used up.
				if (currentColumn != command.columns.Count || command.inMessage.wire.End) {	// check whether we need to fetch more data
					if (command.fetchDone) {
						isAfterLast_Renamed_Field = true;
						return false;
					} else {
						fetchMoreData();
						// Skips again within the newly fetched data to reach the start of the next
						// row.
						currentColumn = command.inMessage.wire.advance(currentColumn, command.columns.Count);
					}
				}
				command.inMessage.wire.saveCurrentRowPosition();
				// Columns are numbered from 1, matching the removed row id column.
				currentColumn = 1;
				currentRow++;
				// Saves the row id so that update and delete still target this row after further
				// column reads.
				rowID = RowID;
				return true;
			} else {
				bool retVal = base.Read();
				if (retVal) {
					rowID = RowID;
				}
				return retVal;
			}
		}

		/// <summary>
		/// Indicates whether the cursor is before the first row.  (If the result set doesn't 
		/// have any rows, returns false.)
		/// Cannot be called when the cursor is on the insert row.
		/// </summary>
		public override bool isBeforeFirst() {
			// Type 1003 is the forward-only path in Read, so positional queries are refused for
			// it.
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			return base.isBeforeFirst();
		}
		
		
		/// <summary>
		/// Indicates whether the cursor is after the last row.  (If the result set doesn't 
		/// have any rows, returns false.)  Cannot be called when the cursor is on the 
		/// insert row.
		/// </summary>
		public override bool isAfterLast() {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			return base.isAfterLast();
		}


		/// <summary>
		/// Indicates whether the cursor is on the first row.  (If the result set doesn't 
		/// have any rows, returns false.)  Cannot be called when the cursor is on the 
		/// insert row.
		/// </summary>
		public override bool isFirst() {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			return base.isFirst();
		}


		/// <summary>
		/// Indicates whether the cursor is on the last row.  (If the result set doesn't 
		/// have any rows, returns false.)  Cannot be called when the cursor is on the 
		/// insert row.
		/// </summary>
		public override bool isLast() {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			return base.isLast();
		}


		/// <summary>
		/// Moves the cursor to the beginning of the result set, before the 
		/// first row.  Cannot be called when the cursor is on the 
		/// insert row.
		/// </summary>
		public override void beforeFirst() {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}			
			values.Clear();
			base.beforeFirst();
		}


		/// <summary>
		/// Moves the cursor to the end of the result set, after the 
		/// last row.  Cannot be called when the cursor is on the 
		/// insert row.
		/// </summary>
		public override void afterLast() {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			values.Clear();
			base.afterLast();
		}


		/// <summary>
		/// Moves the cursor to the first row in this result set.  Cannot be called 
		/// when the cursor is on the insert row.
		/// </summary>
		/// <returns>true if the cursor is on a valid row; false if there are no rows 
		/// in the result set.</returns>
		public override bool first() {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			values.Clear();
			return base.first();
		}


		/// <summary>
		/// Moves the cursor to the last row in this result set.  Cannot be called 
		/// when the cursor is on the insert row.
		/// </summary>
		/// <returns>true if the cursor is on a valid row; false if there are no rows 
		/// in the result set.</returns>
		public override bool last() {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			values.Clear();
			return base.last();
		}


		/// <summary>
		/// Moves the cursor to the given row number in this result set. Cannot be called 
		/// when the cursor is on the insert row.
		/// </summary>
		/// <param name="row">The row number to move to.</param>
		/// <returns>true if the cursor is on a valid row; false if there are no rows in the result set.</returns>
		public override bool absolute(int row) {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			values.Clear();
			return base.absolute(row);
		}


		/// <summary>
		///   Moves the cursor down a relative number of rows, which can be positive or 
		/// negative.  Cannot be called when the cursor is on the insert row.
		/// </summary>
		/// <param name="rows">The number of rows to move by; a positive number moves 
		/// the cursor forward; a negative number moves it backward.</param>
		/// <returns>true if the cursor is on a valid row; false if there are no rows 
		/// in the result set.</returns>
		public override bool relative(int rows) {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			values.Clear();
			return base.relative(rows);
		}


		/// <summary>
		/// Moves the cursor to the previous row in this result set.  Cannot be called 
		/// when the cursor is on the insert row.
		/// </summary>
		/// <returns>true if the cursor is on a valid row; false if there are no rows 
		/// in the result set.</returns>
		public override bool previous() {
			if (command.resultSetType == 1003) {
			     throw new CacheException(new CacheError("Result set not scrollable"));
			}
			if (onInsertRow) {
				throw new CacheException(new CacheError("The cursor is currently positioned on the insert row"));
			}
			values.Clear();
			return base.previous();
		}
		
		public override int getType() {
			return command.resultSetType;
		}


		/// <summary>
		/// Indicates whether the current row has had an update made to it.
		/// </summary>
		/// <returns>false because this feature is not currently supported by this provider.</returns>
		public bool rowUpdated() {
			return false;
		}


		/// <summary>
		/// Indicates whether the current row has been inserted.  
		/// </summary>
		/// <returns>false because this feature is not currently supported by this provider.</returns>
		public bool rowInserted() {
			return false;
		}


		/// <summary>
		/// Indicates whether a row has been deleted.  A deleted row may leave a hole 
		/// in the result set.   
		/// </summary>
		/// <returns>false because this feature is not currently supported by this provider.</returns>
		public bool rowDeleted() {
			return false;
		}
		
		
		private void init() 
		{
			// The first column of the query must be the row id. It is recorded as columns[0] and
			// then removed from command.columns, so the command's own column numbering then lines
			// up with columns[1..].
			int cols = command.columns.Count;
			if (cols <= 0) {
				throw new CacheException(new CacheError("Invalid result set"));
			}
			
				// Read before RemoveAt so these describe the row id column.
				tableName = command.getColumnTableName(1);
				string schemaName = command.getColumnSchemaName(1);
				columns = new string[cols];
				columns[0] = command.getColumnName(1);
				command.columns.RemoveAt(0);
				for (int i = 1; i < cols; i++) {
					// Every updatable column must come from the same table as the row id, or the
					// generated statements would target the wrong table.
					if (!tableName.Equals(command.getColumnTableName(i))) {
						throw new CacheException(new CacheError("Positioned updates are only supported when the query references a single table"));
					}
					columns[i] = command.getColumnName(i);
				}
				values = new Hashtable(StringComparer.OrdinalIgnoreCase);
				currentColumn = command.columns.Count;
				// Qualified with the schema only after the comparisons above, which use the bare
				// table name.
				tableName = schemaName + "." + tableName;
		}


		protected internal override bool staticFetch(int offset, int size) {
			lock (this) {
				bool ok = base.staticFetch(offset, size);
				if (ok) {
					// Refreshes the cached row id whenever a new block of rows is loaded.
					rowID = RowID;
				}
				return ok;
			}
		}


		private void setObjectWrapper(CacheCommand stmt, int i, ObjectWrapper o) {
			if (o.type == ObjectWrapper.ASCII_STREAM) {
				TransactionManager.manager.SetValue(stmt, i, (Stream) o.obj);
			} else if (o.type == ObjectWrapper.BINARY_STREAM) {
				TransactionManager.manager.SetValue(stmt, i, (Stream) o.obj);
			} else if (o.type == ObjectWrapper.CHARACTER_STREAM) {
				TransactionManager.manager.SetValue(stmt, i, (StreamReader) o.obj);
			} else {
				// The column type is looked up by parameter index, which equals the column index
				// for INSERT. For UPDATE the parameter index follows enumeration order instead.
				int colType = command.getColumnType(i);
				switch(colType) {
					// Only column type 2 passes the type explicitly; lengthOrScale is not passed
					// on in either branch.
					case 2:
						TransactionManager.manager.SetObject(stmt, i, o.obj, colType);
						break;
					default:
						TransactionManager.manager.SetObject(stmt, i, o.obj);
						break;
				}
			}
		}
		
		private void check(int i)
		{
			if (closed) {
				throw new CacheException(new CacheError("ResultSet closed", "S1000", 460));
			}
			// Index 0 is the hidden row id column and cannot be read or staged.
			if (i <= 0 || i >= columns.Length) {
				throw new CacheException(new CacheError("Invalid column number", "S1002", 463));
			}
		}
		

		private void check(string name)
		{
			if (closed) {
				throw new CacheException(new CacheError("ResultSet closed", "S1000", 460));
			}
			for (int i = 1; i < columns.Length; i++) {
				// Case-insensitive match that starts at 1, so the row id column name is refused.
				if (columns[i].ToUpper().Equals(name.ToUpper())) return;
			}
			throw new CacheException(new CacheError("Invalid column name: " + name, "S1002", 463));
		}

	}
}
