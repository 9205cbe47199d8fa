/*
 * Stores enum values as their name strings: Write appends value.ToString() and Read returns the
 * stored string unchanged. ReadAndSet turns that string back into an enum value with Enum.Parse,
 * so the stored text must match a member name of the target type.
 */
using System;
using InterSystems.XEP.Internal;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal class EnumSchema : NamedSchema
    {        
        /// <summary>
        /// Symbol names supplied at construction; the read and write paths in this class do not
        /// consult them.
        /// </summary>
        internal string[] symbols;

        internal EnumSchema(SchemaName name, bool isFinal, string importTimestamp,
            string serverClassname, string signature, string superClasses, ContainerFactory containerFactory,
            string containerType, string[] symbols) : base(SchemaType.ENUM, name, isFinal, importTimestamp,
            serverClassname, signature, superClasses, containerFactory, containerType)
        {
            this.symbols = symbols;
        }

        internal override bool IsPrimitive()
        {
            return false;
        }

        internal override object Read(IRISListReader vList, EventPersister persister)
        {
            string value = null;
            try
            {
                value = vList.GetString();
                if (value == null)
                {
                    return null;
                }
                else
                {
                    return value;
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }

        /// <summary>
        /// Parses against the type returned by fieldInfo.GetType(). This Enum.Parse overload is
        /// case-sensitive, so stored "Red" matches a member Red but "red" does not, and its
        /// exception propagates without being wrapped.
        /// </summary>
        internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
        {
            String value = (String)Read(vList, persister);
            fieldInfo.Set(obj, Enum.Parse(fieldInfo.GetType(), value));
        }


        
        /// <summary>
        /// Enum arrays are not decoded by this schema; it always returns null.
        /// </summary>
        internal override object ReadArray(IRISListReader vList, EventPersister persister)
        {
            return null;
        }


        internal override void Write(object value, IRISListBuilder vList, EventPersister persister)
        {
            try
            {
                vList.Set(value.ToString());
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }
    }
}
