/*
 * Serializes dictionary or list values as a list of entries, each entry holding a key and then the
 * value as written by the values schema, and reads such fields back. Reading into a field takes
 * one of three paths: it skips the element when the persister says to skip arrays, it hands
 * primitive values to the values schema's array reader, or it rebuilds an array from the inner
 * list one element at a time. Write borrows two builders from the persister and reuses the item
 * builder for every entry by clearing it. It returns both builders to the persister when done.
 * Exceptions in ReadAndSet and Write are rethrown as XEPException carrying only the original
 * message, while plain Read and ReadArray return null.
 */
using System;
using System.Collections;
using InterSystems.Data.IRISClient.List;
using InterSystems.XEP.Internal;

namespace InterSystems.XEP.Metadata
{
    internal class MapSchema : AbstractSchema
    {
        internal AbstractSchema keySchema;
        internal AbstractSchema valuesSchema;

        internal MapSchema(AbstractSchema keySchema, AbstractSchema valuesSchema) : base(SchemaType.MAP)
        {
            this.keySchema = keySchema;
            this.valuesSchema = valuesSchema;
        }

        internal override bool IsPrimitive()
        {
            return false;
        }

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
            try
            {
                // When arrays are skipped, the element is consumed with next so the reader stays
                // aligned with the following field.
                if (persister.SkipArrays())
                {
                    vList.next();
                    return;
                }
                if (valuesSchema.IsPrimitive())
                {
                    fieldInfo.Set(valuesSchema.ReadArray(vList, persister), obj);
                    
                    return;
                }
                object o = null;
                // Non-primitive values sit in a nested list; a null inner list leaves the field
                // untouched.
                IRISListReader innerList = vList.getInnerList();
                if (innerList != null) {
                    switch (fieldInfo.typeCode)
                    {
                        // Only InternalTypeCode.ARRAY builds a result; any other code leaves the
                        // field unset.
                        case InternalTypeCode.ARRAY: 
                        {
                            Type type = TypeMap.getArrayType(fieldInfo.GetType());
                            // The array length is the inner list's element count, and each Read
                            // call takes the next value, so elements land in stored order.
                            int size = innerList.count();
                            o = Array.CreateInstance(type, size);
                            for (int i = 0; i < size; i++)
                                ((Array)o).SetValue(valuesSchema.Read(innerList, persister), i);
                            fieldInfo.Set(obj, o);
                            break;
                        }
                    }
                }
                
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
                // A null map is stored as a null element rather than as an empty list.
                if ( value == null )
                {
                    vList.SetNull();
                    return;
                }

                IRISListBuilder entryList = persister.getList();
                IRISListBuilder itemList = persister.getList();
                // Both builders are cleared before use so no earlier content reaches the output.
                entryList.clearList();
                itemList.clearList();
                if ( value is IDictionary ) {
                    foreach ( DictionaryEntry pair in (IDictionary) value ) {
                        // Each entry is the key text then the value; e.g. a dictionary holding "a"
                        // → 5 gives one entry with "a" followed by 5 as written by the values
                        // schema.
                        itemList.Set(pair.Key.ToString());
                        valuesSchema.Write(pair.Value, itemList, persister);
                        entryList.Set(itemList);
                        // The item builder is cleared so the next entry starts empty.
                        itemList.clearList();
                    }
                } else if ( value is IList ) {
                    // Lists are stored like maps with 1-based integer keys: a list of x and y
                    // becomes entries (1, x) and (2, y).
                    int keyCount = 0;
                    foreach ( object pair in (IList) value) {
                        itemList.Set(++keyCount);
                        valuesSchema.Write(pair, itemList, persister);
                        entryList.Set(itemList);
                        itemList.clearList();
                    }
                }
                
                // A value that is neither IDictionary nor IList still produces an empty entry list
                // here.
                vList.Set(entryList);
                persister.recycleList(itemList);
                persister.recycleList(entryList);
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }
    }
}
