/*
 * Schema for a field that points to another persistent object, stored as that object's id. The id
 * is either bare or, in OID format, the first element of a nested list whose second element is
 * null. Reading chooses by the referenced id key's serialized type: 64-bit integer ids are read as
 * longs and other ids as strings, and the persister then loads the referenced object by id.
 * Writing first stores the referenced object through the persister with immediate indexing, then
 * writes its key text.
 */
using System;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal class ReferenceSchema : AbstractSchema{
            private PersistentSchema referencedSchema;
            private bool oidFormat;
            
            internal ReferenceSchema(PersistentSchema referencedSchema, bool oidFormat) : base(SchemaType.REFERENCE)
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
                try
                {
                    object rval = null;
                    // The id type decides how the stored value is read; INT64 and INT64OID both
                    // read as long.
                    switch (referencedSchema.GetIdKey().serializedType.type) {
                        case SchemaType.INT64:
                        case SchemaType.INT64OID:
                            if (oidFormat)
                            {
                                IRISListReader outer = vList.getInnerList();
                                // A missing inner list means there is no reference, so null is
                                // returned.
                                if (outer != null)
                                {
                                    long id = outer.GetLong();
                                    // The reader's null flag, checked after GetLong, decides
                                    // whether an object is loaded; a null element leaves rval
                                    // null.
                                    if (!outer.m_item.isNull)
                                    {
                                        rval = persister.readObject(referencedSchema, id);
                                    }
                                }
                            } else {
                                long id = vList.GetLong();
                                if (!vList.m_item.isNull)
                                {
                                    rval = persister.readObject(referencedSchema, id);
                                }
                            }
                            break;
                        default:
                            string sid;
                            if (oidFormat)
                            {
                                IRISListReader inner = vList.getInnerList();
                                sid = (inner != null) ? inner.GetString() : null;
                            } else {
                                sid = vList.GetString();
                            }
                            // A null id string gives a null reference without calling the
                            // persister.
                            if ( sid != null ) {
                                rval = persister.readObject(referencedSchema, sid);
                            }
                            break;
                    }
                    return rval;
                }
                catch (Exception ex)
                {
                    throw new XEPException(ex.Message);
                }
            }

            internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
            {
                object value = Read(vList, persister);
                fieldInfo.Set(obj, value);
            }

            internal override object ReadArray(IRISListReader vList, EventPersister persister)
            {
                try
                {
                    object rval = null;
                    // Reads all ids as one array of longs or strings, without loading the
                    // referenced objects.
                    switch (referencedSchema.GetIdKey().serializedType.type)
                    {
                        case SchemaType.INT64:
                        case SchemaType.INT64OID:
                            rval = vList.GetInt64Array();
                            break;
                        default:
                            rval = vList.GetStringArray();
                            break;
                    }
                    return rval;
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
                    // Referencing a class whose id is generated throws even when value is null,
                    // since this check comes first.
                    if ( referencedSchema.GetIdKey().isGenerated ) {
                        throw new XEPException(String.Format(XEPMessage.XEP_STORE_REFERENCE_ERROR, referencedSchema.name.getFull()));
                    }
                    if ( value == null ) {
                        vList.SetNull();
                        return;
                    }
                    object[] keys = referencedSchema.GetIdKey().getKeyValues(value);
                    // Null key values mean the referenced object has no usable id, which also
                    // throws.
                    if ( keys == null ) {
                        throw new XEPException(String.Format(XEPMessage.XEP_STORE_REFERENCE_ERROR, referencedSchema.name.getFull()));
                    }
                    // The referenced object is written through the persister before its key is
                    // emitted here.
                    persister.writeObject(value, referencedSchema, Event.INDEX_MODE_IMMEDIATE);
                    if (oidFormat) {
                        IRISListBuilder outerList = persister.getList();
                        // The OID layout is a nested list of the key text then null; e.g. key text
                        // "42" gives ["42", null].
                        outerList.Set(referencedSchema.GetIdKey().keyToString(keys));
                        outerList.SetNull();
                        vList.Set(outerList);
                        persister.recycleList(outerList);
                    } else {
                        vList.Set(referencedSchema.GetIdKey().keyToString(keys));
                    }
                }
                catch (Exception ex)
                {
                    // XEPExceptions thrown above are wrapped again here with the same message.
                    throw new XEPException(ex.Message);
                }
            }
        
    }
}
