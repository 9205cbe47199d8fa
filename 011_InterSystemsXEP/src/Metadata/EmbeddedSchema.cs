/*
 * Reads and writes an object stored inline inside its owner by delegating to the referenced
 * RecordSchema, with oidFormat choosing between two layouts. Without it, the record is written
 * straight into the owner's list and read back from one inner list. With it, the record is wrapped
 * in an extra inner list that ends in a null element, and reading descends two list levels.
 */
using System;
using InterSystems.XEP.Internal;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal class EmbeddedSchema : AbstractSchema
    {
        RecordSchema referencedSchema;
        bool oidFormat;

        internal EmbeddedSchema(RecordSchema referencedSchema, bool oidFormat) : base(SchemaType.REFERENCE)
        {
            this.referencedSchema = referencedSchema;
            this.oidFormat = oidFormat;
        }

        internal override bool IsPrimitive()
        {
            return false;
        }

        internal override object Read(IRISListReader vList, EventPersister persister)
        {
            object value = null;
            try
            {
                IRISListReader innerList;
                if (oidFormat)
                {
                    innerList = vList.getInnerList().getInnerList();
                }
                else
                {
                    innerList = vList.getInnerList();
                }
                value = referencedSchema.Read(innerList, persister);
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
            return value;
        }

        /// <summary>
        /// Reads through Read and assigns the result, so the field receives whatever the referenced
        /// record schema returns.
        /// </summary>
        internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
        {
            object value = Read(vList, persister);
            fieldInfo.Set(obj, value);
        }

        
        /// <summary>
        /// Arrays of embedded objects are not decoded by this schema; it always returns null.
        /// </summary>
        internal override object ReadArray(IRISListReader vList, EventPersister persister)
        {
            try
            {
                return null;
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }


        internal override void Write(object value, IRISListBuilder vList, EventPersister persister)
        {
            try
            {
                if (!oidFormat)
                {
                    referencedSchema.Write(value, vList, persister);
                }
                else
                {
                    // The borrowed list collects the record plus a trailing null, is appended to
                    // vList as one element, and is recycled only after that append.
                    IRISListBuilder innerList = persister.getList();
                    referencedSchema.Write(value, innerList, persister);
                    innerList.SetNull();
                    vList.Set(innerList);
                    persister.recycleList(innerList);
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }

    }
}
