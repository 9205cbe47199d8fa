/*
 * Handles values whose stored form is refined by a logical type name layered over an underlying
 * schema. Read, ReadArray and Write each switch on logicalType. Recognized names use dedicated
 * reader and builder calls. Any other name, including the iris-reference and iris-embedded
 * constants, falls through to underlyingType. The three switches cover different names, so a type
 * can be read specially yet written through the underlying schema, as date and the time types are.
 */
using System;
using InterSystems.XEP.Internal;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal class LogicalSchema : AbstractSchema
    {
        /// <summary>
        /// Matched exactly and case-sensitively by the switch statements below; a logicalType that
        /// differs only in case is treated as unknown and handed to underlyingType.
        /// </summary>
        internal const string LOGICAL_TYPE_DECIMAL = "decimal";
        internal const string LOGICAL_TYPE_DATE = "date";
        internal const string LOGICAL_TYPE_TIME_MILLIS = "time-millis";
        internal const string LOGICAL_TYPE_TIME_MICROS = "time-micros";
        internal const string LOGICAL_TYPE_TIMESTAMP_MILLIS = "timestamp-millis";
        internal const string LOGICAL_TYPE_TIMESTAMP_MICROS = "timestamp-micros";
        internal const string LOGICAL_TYPE_DURATION = "duration";
        internal const string LOGICAL_TYPE_IRIS_REFERENCE = "iris-reference";
        internal const string LOGICAL_TYPE_IRIS_EMBEDDED = "iris-embedded";

        /// <summary>
        /// Schema used for every logical type that a given switch does not handle itself.
        /// </summary>
        private AbstractSchema underlyingType;
        internal string logicalType;

        internal override bool IsPrimitive()
        {
            return false;
        }

        internal LogicalSchema(string logicalType, AbstractSchema underlyingType) : base(SchemaType.LOGICAL)
        {
            this.logicalType = logicalType;
            this.underlyingType = underlyingType;
        }

        internal override object Read(IRISListReader vList, EventPersister persister)
        {
            object value = null;
            
            try
            {
                switch (logicalType)
                {
                    case LOGICAL_TYPE_TIMESTAMP_MILLIS:
                    case LOGICAL_TYPE_TIMESTAMP_MICROS:
                        // Millisecond and microsecond timestamps share one reader call; the
                        // precision in the name does not change how the value is read here.
                        value = vList.GetTimestamp();
                        break;
                    case LOGICAL_TYPE_DECIMAL:
                        // Read with GetBigDecimal, while Write stores the decimal as its ToString
                        // text.
                        value = vList.GetBigDecimal();
                        break;
                    // Dates are read as dates, like times below.
                    case LOGICAL_TYPE_DATE:
                        value = vList.GetDate();
                        break;
                    case LOGICAL_TYPE_TIME_MILLIS:
                    case LOGICAL_TYPE_TIME_MICROS:
                        value = vList.GetTime();
                        break;
                    // Duration is read back as the text that Write stores.
                    case LOGICAL_TYPE_DURATION:
                        value = vList.GetString();
                        break;
                    default:
                        value = underlyingType.Read(vList, persister);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
            return value;
        }

        /// <summary>
        /// Both the read and the field assignment sit inside the try, so a failure while setting
        /// the field also surfaces as an XEPException.
        /// </summary>
        internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
        {
            try
            {
                object value = Read(vList, persister);
                fieldInfo.Set(obj, value);
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }


        
        /// <summary>
        /// Only timestamp and decimal logical types have dedicated array readers; every other name,
        /// date and time included, decodes arrays through the underlying schema.
        /// </summary>
        internal override object ReadArray(IRISListReader vList, EventPersister persister)
        {
            object value = null;
            try
            {
                switch (logicalType)
                {
                    case LOGICAL_TYPE_TIMESTAMP_MILLIS:
                    case LOGICAL_TYPE_TIMESTAMP_MICROS:
                        value = vList.GetTimestampArray();
                        break;
                    case LOGICAL_TYPE_DECIMAL:
                        value = vList.GetDecimalArray();
                        break;
                    default:
                        value = underlyingType.ReadArray(vList, persister);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }

            return value;
        }


        internal override void Write(object value, IRISListBuilder vList, EventPersister persister)
        {
            try
            {
                switch (logicalType)
                {
                    case LOGICAL_TYPE_TIMESTAMP_MILLIS:
                    case LOGICAL_TYPE_TIMESTAMP_MICROS:
                        // The casts need a matching runtime type: a non-DateTime timestamp or a
                        // non-Decimal decimal throws InvalidCastException, which is rethrown as an
                        // XEPException.
                        vList.SetTimestamp((DateTime)value);
                        break;
                    case LOGICAL_TYPE_DECIMAL:
                        // Decimal.ToString uses the current culture, so 1.5 is stored as "1,5"
                        // under a culture whose decimal separator is a comma.
                        vList.Set(((Decimal)value).ToString());
                        break;
                    case LOGICAL_TYPE_DURATION:
                        // Stored as value.ToString(), and Read returns that text unchanged rather
                        // than converting it back.
                        vList.Set(value.ToString());
                        break;
                    default:
                        underlyingType.Write(value, vList, persister);
                        break;
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }
    }
}
