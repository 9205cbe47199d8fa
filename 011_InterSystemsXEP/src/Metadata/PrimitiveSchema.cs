/*
 * Schema for primitive types: its read methods return null and ReadAndSet does nothing. It writes
 * single array elements, and whole lists element by element, by passing each value to the list
 * builder. WriteSerialized stores any object as a byte array produced by BinaryFormatter, or as a
 * null element for null. Builder errors in element and array writes are rethrown as XEPException
 * with the original message.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal class PrimitiveSchema : AbstractSchema
    {
        private static MemoryStream stream = new MemoryStream();
        private static BinaryFormatter formatter = new BinaryFormatter();
        
        internal PrimitiveSchema(SchemaType schemaType) : base(schemaType) {}

        internal override object Read(IRISListReader vList, EventPersister persister)
        {
            return null;
        }

        internal override object ReadArray(IRISListReader vList, EventPersister persister)
        {
            return null;
        }

        internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
        {
            return;
        }

        internal void WriteArrayElement(object value, IRISListBuilder vList, EventPersister persister)
        {
            try
            {
                vList.Set(value);
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }
        
        internal override void WriteArray(object value, IRISListBuilder vList, EventPersister persister)
        {
            var array = (System.Collections.IList)value;
            // Each list element becomes one element of vList in index order; an empty list writes
            // nothing.
            for (int i = 0; i < ((System.Collections.IList)value).Count; ++i) {
                try {
                    vList.Set(((System.Collections.IList)value)[i]);
                }
                catch (Exception ex)
                {
                    throw new XEPException(ex.Message);
                }
            }
        }

        internal static void WriteSerialized(object obj, IRISListBuilder vList)
        {
            if (obj == null)
            {
                vList.SetNull();
                return;
            }
            try
            {
                // A fresh stream per call means each value starts from an empty buffer, and
                // ToArray returns only the bytes written.
                MemoryStream stream = new MemoryStream();
                formatter.Serialize(stream, obj);
                vList.Set(stream.ToArray());
            }
            catch (IOException ex)
            {
                throw new XEPException(ex.Message);
            }
        }
    }
}
