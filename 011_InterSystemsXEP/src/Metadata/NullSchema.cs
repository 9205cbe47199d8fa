/*
 * Schema for a value that is always null. Writing emits a null element. Reading consumes one
 * element and yields null, and ReadAndSet consumes one element and sets the field to null.
 * ReadArray returns null without consuming anything.
 */
using System;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal class NullSchema : AbstractSchema
    {
        internal NullSchema() : base(SchemaType.NULL) 
        {
        }

        internal override object Read(IRISListReader vList, EventPersister persister)
        {
            try
            {
                // Advancing keeps the reader at the next field even though the value is discarded.
                vList.next();
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
            return null;
        }

        internal override object ReadArray(IRISListReader vList, EventPersister persister)
        {
            return null;
        }

        internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
        {
            try
            {
                vList.next();
                fieldInfo.Set(obj, null);
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }

        internal override void Write(object value, IRISListBuilder vList, EventPersister persister)
        {
            vList.SetNull();
        }
    }
}
