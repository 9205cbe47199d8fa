/*
 * Maps between three views of a parameter's type: the ADO.NET DbType, the IRISDbType sent to the
 * server, and the .NET type its values take. Each factory builds a new map from a switch.
 * FromSqlType first turns a server SQL type code into an IRISDbType and then takes the rest from
 * FromIRISDbType, so both paths agree on the DbType and .NET type. Codes a switch does not name
 * fall back to string, except in FromSqlType, which throws.
 */
using System;
using System.Data;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Pairs a parameter's DbType with the IRISDbType sent for it and the .NET type of its values.
	/// </summary>
	internal sealed class TypeMap
	{
		/// <summary>
		/// The fields are readonly and set only by the private constructor, so a map cannot change
		/// once built and the shared _NVarChar instance can be handed out as is.
		/// </summary>
		internal readonly DbType _dbType;
		internal readonly IRISDbType _cacheType;
		internal readonly Type _type;

		private TypeMap(DbType dbType, IRISDbType cacheType, Type type)
		{
			_dbType = dbType;
			_cacheType = cacheType;
			_type = type;
		}

		/// <summary>
		/// Ready-made map for plain string parameters, equal to what FromDbType gives for
		/// DbType.String through its default case.
		/// </summary>
		internal static readonly TypeMap _NVarChar = new TypeMap(DbType.String, IRISDbType.NVarChar, typeof(string));

		internal static TypeMap FromDbType(DbType dbType)
		{
			// Unsigned types take the next wider server type so their whole range fits: ushort, up
			// to 65535, goes to Int rather than SmallInt; uint goes to BigInt; and ulong, past
			// long's maximum, goes to Numeric.
			switch (dbType)
			{
				case DbType.Binary:         return new TypeMap(dbType, IRISDbType.VarBinary, typeof(byte[]));
				case DbType.Boolean:        return new TypeMap(dbType, IRISDbType.Bit, typeof(bool));
				case DbType.Byte:           return new TypeMap(dbType, IRISDbType.TinyInt, typeof(byte));
				case DbType.SByte:          return new TypeMap(dbType, IRISDbType.TinyInt, typeof(sbyte));
				case DbType.Int16:          return new TypeMap(dbType, IRISDbType.SmallInt, typeof(short));
				case DbType.UInt16:         return new TypeMap(dbType, IRISDbType.Int, typeof(ushort));
				case DbType.Int32:          return new TypeMap(dbType, IRISDbType.Int, typeof(int));
				case DbType.UInt32:         return new TypeMap(dbType, IRISDbType.BigInt, typeof(uint));
				case DbType.Int64:          return new TypeMap(dbType, IRISDbType.BigInt, typeof(long));
				case DbType.UInt64:         return new TypeMap(dbType, IRISDbType.Numeric, typeof(ulong));
				case DbType.Decimal:
				case DbType.Currency:
				case DbType.VarNumeric:     return new TypeMap(dbType, IRISDbType.Numeric, typeof(decimal));
				// Single is sent as Double, but the map keeps float as the .NET type, so the
				// value's own type is kept while the server type is the wider one.
				case DbType.Single:         return new TypeMap(dbType, IRISDbType.Double, typeof(float));
				case DbType.Double:         return new TypeMap(dbType, IRISDbType.Double, typeof(double));
				case DbType.Date:           return new TypeMap(dbType, IRISDbType.Date, typeof(DateTime));
				case DbType.Time:           return new TypeMap(dbType, IRISDbType.Time, typeof(TimeSpan));
				case DbType.DateTime:
				case DbType.DateTime2:      return new TypeMap(dbType, IRISDbType.DateTime, typeof(DateTime));
				// DateTimeOffset shares the DateTime server type; only the .NET type tells it
				// apart from DateTime and DateTime2.
				case DbType.DateTimeOffset: return new TypeMap(dbType, IRISDbType.DateTime, typeof(DateTimeOffset));
				case DbType.Guid:           return new TypeMap(dbType, IRISDbType.UniqueIdentifier, typeof(Guid));
				// Object and every DbType not listed (String, AnsiString, Xml and the rest) are
				// sent as NVarChar; Object keeps object as its .NET type, while the rest take
				// string.
				case DbType.Object:         return new TypeMap(dbType, IRISDbType.NVarChar, typeof(object));
				default:                    return new TypeMap(dbType, IRISDbType.NVarChar, typeof(string));
			}
		}

		internal static TypeMap FromIRISDbType(IRISDbType cacheType)
		{
			// This is the reverse direction, and each server type picks one DbType, so DbTypes
			// that share a server type come back as one of them: Int64 and UInt32 both map to
			// BigInt, and BigInt gives back Int64.
			switch (cacheType)
			{
				case IRISDbType.SmallInt:         return new TypeMap(DbType.Int16, cacheType, typeof(short));
				case IRISDbType.Double:           return new TypeMap(DbType.Double, cacheType, typeof(double));
				case IRISDbType.Date:             return new TypeMap(DbType.Date, cacheType, typeof(DateTime));
				case IRISDbType.Time:             return new TypeMap(DbType.Time, cacheType, typeof(TimeSpan));
				case IRISDbType.DateTime:         return new TypeMap(DbType.DateTime, cacheType, typeof(DateTime));
				case IRISDbType.VarBinary:
				case IRISDbType.LongVarBinary:
				// TimeStamp is grouped with the binary types here, and its values are byte arrays,
				// not dates.
				case IRISDbType.TimeStamp:        return new TypeMap(DbType.Binary, cacheType, typeof(byte[]));
				case IRISDbType.Int:              return new TypeMap(DbType.Int32, cacheType, typeof(int));
				case IRISDbType.Numeric:          return new TypeMap(DbType.Decimal, cacheType, typeof(decimal));
				case IRISDbType.ResultSet:        return new TypeMap(DbType.Object, cacheType, typeof(object));
				case IRISDbType.TinyInt:          return new TypeMap(DbType.Byte, cacheType, typeof(byte));
				case IRISDbType.Bit:              return new TypeMap(DbType.Boolean, cacheType, typeof(bool));
				case IRISDbType.UniqueIdentifier: return new TypeMap(DbType.Guid, cacheType, typeof(Guid));
				case IRISDbType.BigInt:           return new TypeMap(DbType.Int64, cacheType, typeof(long));
				// The default covers NVarChar, LongVarChar and any other server type not listed,
				// all read as strings.
				default:                          return new TypeMap(DbType.String, cacheType, typeof(string));
			}
		}

		/// <summary>
		/// A type code with no IRISDbType throws ArgumentException.
		/// </summary>
		internal static TypeMap FromSqlType(SQL_TYPE sqlType)
		{
			// Character codes are split only by length: the fixed, varying and wide codes all
			// become NVarChar, and both long codes become LongVarChar. The TYPE_ codes 91–93 join
			// DATE, TIME and TIMESTAMP (9–11).
			switch (sqlType)
			{
				case SQL_TYPE.CHAR:
				case SQL_TYPE.VARCHAR:
				case SQL_TYPE.WCHAR:
				case SQL_TYPE.WVARCHAR:       return FromIRISDbType(IRISDbType.NVarChar);
				case SQL_TYPE.LONGVARCHAR:
				case SQL_TYPE.WLONGVARCHAR:   return FromIRISDbType(IRISDbType.LongVarChar);
				case SQL_TYPE.BINARY:
				case SQL_TYPE.VARBINARY:      return FromIRISDbType(IRISDbType.VarBinary);
				case SQL_TYPE.LONGVARBINARY:  return FromIRISDbType(IRISDbType.LongVarBinary);
				case SQL_TYPE.NUMERIC:
				case SQL_TYPE.DECIMAL:        return FromIRISDbType(IRISDbType.Numeric);
				case SQL_TYPE.INTEGER:        return FromIRISDbType(IRISDbType.Int);
				case SQL_TYPE.SMALLINT:       return FromIRISDbType(IRISDbType.SmallInt);
				case SQL_TYPE.TINYINT:        return FromIRISDbType(IRISDbType.TinyInt);
				case SQL_TYPE.BIGINT:         return FromIRISDbType(IRISDbType.BigInt);
				case SQL_TYPE.BIT:            return FromIRISDbType(IRISDbType.Bit);
				case SQL_TYPE.FLOAT:
				case SQL_TYPE.REAL:
				case SQL_TYPE.DOUBLE:         return FromIRISDbType(IRISDbType.Double);
				case SQL_TYPE.DATE:
				case SQL_TYPE.TYPE_DATE:      return FromIRISDbType(IRISDbType.Date);
				case SQL_TYPE.TIME:
				case SQL_TYPE.TYPE_TIME:      return FromIRISDbType(IRISDbType.Time);
				case SQL_TYPE.TIMESTAMP:
				case SQL_TYPE.TYPE_TIMESTAMP: return FromIRISDbType(IRISDbType.DateTime);
				case SQL_TYPE.GUID:           return FromIRISDbType(IRISDbType.UniqueIdentifier);
				// Any code with no case reaches here, including a value outside the enum read from
				// the server.
				default:                      throw ODC.UnknownSQLType(sqlType);
			}
		}
	}
}
