/*
 * Maps arrays of up to five dimensions onto nested IRIS lists. Writing dispatches on
 * arrayDimension. At dimension 0 or 1, primitive items go to the item schema's WriteArray as one
 * block, and non-primitive items are written element by element into a pooled inner list.
 * Dimensions 2 to 5 nest one list per level, using lists borrowed from persister.getList and
 * returned with recycleList. Reading mirrors this, and persister.SkipArrays lets the reader step
 * past an array element without decoding it. Failures are rethrown as an XEPException that carries
 * only the original message.
 */
using System;
using InterSystems.XEP.Internal;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal class ArraySchema : AbstractSchema
    {
        /// <summary>
        /// Schema of the array's elements; every read and write path hands per-element work to it.
        /// </summary>
        internal AbstractSchema itemsSchema;
        /// <summary>
        /// Number of dimensions; 0, the single-argument constructor's default, and 1 both take the
        /// one-dimensional paths in Write, while Read treats only 0 specially.
        /// </summary>
        internal int arrayDimension;

        internal ArraySchema(AbstractSchema itemsSchema) : this(itemsSchema, 0)
        {
        }

        internal ArraySchema(AbstractSchema itemsSchema, int dimension) : base(SchemaType.ARRAY)
        {
            this.itemsSchema = itemsSchema;
            arrayDimension = dimension;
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
                // When the persister skips arrays, the reader is moved past this element with
                // next() and null is returned.
                if (persister.SkipArrays())
                {
                    vList.next();
                }
                else if (arrayDimension == 0)
                {
                    // With dimension 0 the item schema decodes the whole array itself; any other
                    // dimension goes through ReadArray below, which calls itemsSchema.Read.
                    value = itemsSchema.ReadArray(vList, persister);
                }
                else
                {
                    value = ReadArray(vList, persister);
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
            return value;
        }

        /// <summary>
        /// A skipped array leaves the field untouched; otherwise the field is set to the decoded
        /// array, or to null when the inner list is missing or empty.
        /// </summary>
        internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
        {
            try
            {
                if (persister.SkipArrays())
                {
                    vList.next();
                }
                else
                {
                    // Primitive items arrive packed in a single inner list that the item schema
                    // decodes as one array.
                    if (itemsSchema.IsPrimitive())
                    {
                        IRISListReader fieldList = vList.getInnerList();
                        
                        if (fieldList == null || fieldList.GetLength() == 0)
                        {
                            fieldInfo.Set(obj, null);
                            return;
                        }

                        fieldInfo.Set(obj, itemsSchema.ReadArray(fieldList, persister));
                    }
                    else
                    {
                        // Non-primitive items: each entry of the inner list is read with
                        // itemsSchema.Read and stored into a newly created array.
                        object array = null;
                        IRISListReader nestedList = vList.getInnerList();

                        if (nestedList != null)
                        {

                            switch (fieldInfo.typeCode)
                            {
                                case InternalTypeCode.ARRAY:
                                    // The element type comes from TypeMap.getArrayType applied to
                                    // fieldInfo.GetType(), and the array is sized to the inner
                                    // list's count; for example, 3 entries give a length-3 array
                                    // filled at indexes 0 to 2.
                                    Type subType = TypeMap.getArrayType(fieldInfo.GetType());
                                    int count = nestedList.count();
                                    array = Array.CreateInstance(subType, count);
                                    for (int i = 0; i < count; i++)
                                    {
                                        ((Array)array).SetValue(itemsSchema.Read(nestedList, persister), i);
                                    }
                                    break;
                                // For these type codes no array is built, so the field is set to
                                // null below.
                                case InternalTypeCode.IREAD:
                                case InternalTypeCode.PERSISTENT_TYPE:
                                    break;
                            }
                            fieldInfo.Set(obj, array);
                        }
                        else
                        {
                            fieldInfo.Set(obj, null);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }

        
        /// <summary>
        /// Decodes one element through itemsSchema.Read on the same reader; returns null when
        /// arrays are skipped or no item schema is set.
        /// </summary>
        internal override object ReadArray(IRISListReader vList, EventPersister persister)
        {
            object array = null;
            try
            {
                if (persister.SkipArrays())
                {
                    vList.next();
                }
                else
                {
                    if (itemsSchema != null)
                    {
                        array = itemsSchema.Read(vList, persister);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
            return array;
        }

        
        internal override void Write(object value, IRISListBuilder vList, EventPersister persister)
        {
            try
            {
                // A null array becomes a single null element in vList rather than an empty inner
                // list.
                if (value == null)
                {
                    vList.SetNull();
                }
                else
                {
                    if (arrayDimension > 1)
                    {
                        // Dimensions 2 to 5 each have their own nested writer; any higher
                        // dimension throws XEP_OBJECT_MAPPER_ARRAY_DIMENSIONS, which the catch
                        // below wraps again.
                        switch (arrayDimension)
                        {
                            case 2:
                                WriteArray2Dim(value, vList, persister);
                                break;
                            case 3:
                                WriteArray3Dim(value, vList, persister);
                                break;
                            case 4:
                                WriteArray4Dim(value, vList, persister);
                                break;
                            case 5:
                                WriteArray5Dim(value, vList, persister);
                                break;
                            default:
                                throw new XEPException(XEPMessage.XEP_OBJECT_MAPPER_ARRAY_DIMENSIONS);
                        }
                    }
                    else if (itemsSchema.IsPrimitive())
                    {
                        itemsSchema.WriteArray(value, vList, persister);
                    }
                    else
                    {
                        WriteArray1Dim(value, vList, persister);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }

        /// <summary>
        /// Builds one inner list holding every element of array and appends it to vList as a single
        /// element.
        /// </summary>
        private void WriteArray1Dim(object array, IRISListBuilder vList, EventPersister persister)
        {
            IRISListBuilder innerVList = persister.getList();
            if (itemsSchema.IsPrimitive())
            {
                // Primitive items are written into the pooled innerVList, which is then appended
                // to vList as one inner list.
                itemsSchema.WriteArray(array, innerVList, persister);
            }
            else if (array.GetType() == typeof(Array))
            {
                // Non-primitive items are written one at a time, by index here or by enumeration
                // below, each through itemsSchema.Write into innerVList.
                int length = ((Array)array).Length;
                for (int i = 0; i < length; i++)
                {
                    itemsSchema.Write(((Array)array).GetValue(i), innerVList, persister);
                }
            }
            else
            {
                foreach (object nestedObject in(System.Collections.IEnumerable)array)
                {
                    itemsSchema.Write(nestedObject, innerVList, persister);
                }
            }
            vList.Set(innerVList);
            // The borrowed list goes back to the persister only after it has been appended, since
            // the persister can hand it out again.
            persister.recycleList(innerVList);
        }


        /// <summary>
        /// Each row becomes an inner list through WriteArray1Dim, the rows are collected in
        /// section, and section is appended to vList as one element; for example, a 2x3 array
        /// yields one list of two lists of three items each.
        /// </summary>
        private void WriteArray2Dim(object array, IRISListBuilder vList, EventPersister persister)
        {
            IRISListBuilder section = persister.getList();
            int length = ((Array)array).Length;
            for (int i = 0; i < length; i++)
            {
                WriteArray1Dim(((Array)array).GetValue(i), section, persister);
            }
            vList.Set(section);
            persister.recycleList(section);
        }


        /// <summary>
        /// Uses one borrowed tempList for all outer indexes instead of taking a new list for each
        /// index.
        /// </summary>
        private void WriteArray3Dim(object array, IRISListBuilder vList, EventPersister persister)
        {
            int length = ((Array)array).Length;

            IRISListBuilder section = persister.getList();
            IRISListBuilder tempList = persister.getList();
            for (int i = 0; i < length; i++)
            {
                // Clearing is required because tempList is reused; without it, each appended entry
                // would also contain the rows of every earlier index.
                tempList.clearList();
                object innerArray = ((Array)array).GetValue(i);
                int innerLength = ((Array)innerArray).Length;
                for (int j = 0; j < innerLength; j++)
                {
                    WriteArray1Dim(((Array)innerArray).GetValue(j), tempList, persister);
                }
                section.Set(tempList);
            }
            persister.recycleList(tempList);

            vList.Set(section);
            persister.recycleList(section);
        }


        /// <summary>
        /// Same pattern one level deeper: tempList2 gathers the innermost rows for one j and is
        /// cleared for each j, and tempList gathers those for one i and is cleared for each i.
        /// </summary>
        private void WriteArray4Dim(object array, IRISListBuilder vList, EventPersister persister)
        {
            int length = ((Array)array).Length;

            IRISListBuilder section = persister.getList();
            IRISListBuilder tempList = persister.getList();
            IRISListBuilder tempList2 = persister.getList();
            for (int i = 0; i < length; i++)
            {
                tempList.clearList();
                object innerArray = ((Array)array).GetValue(i);
                int innerLength = ((Array)innerArray).Length;
                for (int j = 0; j < innerLength; j++)
                {
                    tempList2.clearList();
                    object innerArray2 = ((Array)innerArray).GetValue(j);
                    int innerLength2 = ((Array)innerArray2).Length;
                    for (int k = 0; k < innerLength2; k++)
                    {
                        WriteArray1Dim(((Array)innerArray2).GetValue(k), tempList2, persister);
                    }
                    tempList.Set(tempList2);
                }
                section.Set(tempList);
            }
            // The temporary lists are returned only after all loops finish, because every
            // iteration reuses them.
            persister.recycleList(tempList);
            persister.recycleList(tempList2);

            vList.Set(section);
            persister.recycleList(section);
        }


        /// <summary>
        /// Innermost level appends each element's inner list straight into tempList3; the three
        /// outer temp lists are reused and cleared per level as in the 4-dimensional writer.
        /// </summary>
        private void WriteArray5Dim(object array, IRISListBuilder vList, EventPersister persister)
        {
            int length = ((Array)array).Length;

            IRISListBuilder section = persister.getList();
            IRISListBuilder tempList = persister.getList();
            IRISListBuilder tempList2 = persister.getList();
            IRISListBuilder tempList3 = persister.getList();
            for (int i = 0; i < length; i++)
            {
                tempList.clearList();
                object innerArray = ((Array)array).GetValue(i);
                int innerLength = ((Array)innerArray).Length;
                for (int j = 0; j < innerLength; j++)
                {
                    tempList2.clearList();
                    object innerArray2 = ((Array)innerArray).GetValue(j);
                    int innerLength2 = ((Array)innerArray2).Length;
                    for (int k = 0; k < innerLength2; k++)
                    {
                        // Cleared for each k so the block appended to tempList2 holds only the
                        // innermost arrays of that k.
                        tempList3.clearList();
                        object innerArray3 = ((Array)innerArray2).GetValue(k);
                        int innerLength3 = ((Array)innerArray3).Length;
                        for (int l = 0; l < innerLength3; l++)
                        {
                            WriteArray1Dim(((Array)innerArray3).GetValue(l), tempList3, persister);
                        }
                        tempList2.Set(tempList3);
                    }
                    tempList.Set(tempList2);
                }
                section.Set(tempList);
            }
            persister.recycleList(tempList);
            persister.recycleList(tempList2);
            persister.recycleList(tempList3);

            // section is appended last and recycled afterward, in the same order as the
            // lower-dimension writers.
            vList.Set(section);
            persister.recycleList(section);
        }

    }
}
