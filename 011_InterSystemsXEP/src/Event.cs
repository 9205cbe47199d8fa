using System.Collections.Concurrent;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.List;
using InterSystems.XEP.Internal;
using InterSystems.XEP.Metadata;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace InterSystems.XEP
{
    /// <summary>
    /// Creates an <code>Event</code> object to provide read/write access to storage in a namespace.
    /// This is the core object in XEP.
    /// <p>An <code>Event</code> can store a custom class object and retrieve it as needed.
    /// It can also query the namespace using an SQL statement that yields records of the class that the 
    /// <code>Event</code> enables access to.
    /// You may create multiple <code>Event</code> objects for the same class.
    /// <p>Use one <code>Event</code> object to access storage in a single class.
    /// Do not attempt to access storage for a different class. Instead, create a different 
    /// <code>Event</code> object for each class to which you need access. 
    /// </summary>
    public class Event
    {
        internal ConcurrentQueue<byte[]> parallelInsertQueue = new ConcurrentQueue<byte[]>();
        internal ConcurrentDictionary<object, byte[]> parallelInsertMap = new ConcurrentDictionary<object, byte[]>();
        /// <summary>
        /// These three maps are rebuilt at the start of each bulk fetch and read by its tasks, so
        /// bulk fetches on the same Event must not overlap.
        /// </summary>
        private ConcurrentDictionary<int, object> parallelFetchResults;
        private ConcurrentDictionary<int, byte[]> parallelFetchIDBytesDictionary;
        private ConcurrentDictionary<int, byte[]> parallelFetchBytesDictionary;
        internal EventPersister persister;
        internal PersistentSchema schema;
        internal System.Type type;

        internal int fetchLevel;
        internal int indexMode;

        // Deprecated. Use the values defined for INDEX_MODE_DEFERRED or INDEX_MODE_IMMEDIATE.
        /// <summary>
        /// Constant indicating asynchronous index mode on.
        /// </summary>
        [Obsolete]
        public const int INDEX_MODE_ASYNC_ON = 0;

        // Deprecated. Use the values defined for INDEX_MODE_DEFERRED or INDEX_MODE_IMMEDIATE.
        /// <summary>
        /// Constant indicating asynchronous index mode off.
        /// </summary>
        [Obsolete]
        public const int INDEX_MODE_ASYNC_OFF = 0;

        // Deprecated. Use the values defined for INDEX_MODE_DEFERRED or INDEX_MODE_IMMEDIATE.
        /// <summary>
        /// Constant indicating synchronous index mode.
        /// </summary>
        [Obsolete]
        public const int INDEX_MODE_SYNC = 2;

        /// <summary>
        /// Constant indicating to use the default index mode, which is INDEX_MODE_DEFERRED
        /// if the schema contains more than 2 indexes and a generated ID, otherwise INDEX_MODE_IMMEDIATE.
        /// </summary>
        public const int INDEX_MODE_DEFAULT = -1;

        /// <summary>
        /// Constant indicating asynchronous index mode (build index in the background). Cannot be used if
        /// the id field is a user-defined ID.
        /// </summary>
        public const int INDEX_MODE_DEFERRED = 0;

        /// <summary>
        /// Constant indicating synchronous index mode (build index immediately).
        /// </summary>
        public const int INDEX_MODE_IMMEDIATE = 2;

        internal Event(PersistentSchema schema, int indexMode, EventPersister persister, string className)
        {
            if (schema == null || schema.globalName == null)
            {
                throw new XEPException(XEPMessage.XEP_CLASS_NOT_FOUND);
            } 
            // Deferred indexing is rejected for user-defined ids. This check runs before the
            // default mode is resolved, and the default can only resolve to deferred when the id
            // is generated.
            if (indexMode == INDEX_MODE_DEFERRED && !schema.GetIdKey().isGenerated)
            {
                throw new XEPException(XEPMessage.XEP_DEFERRED_INDEX_USER_ID);
            }

            // With the default mode, a schema with 3 or more indexes and a generated id gets
            // deferred indexing. A schema with 2 indexes, or with a user-defined id, gets
            // immediate indexing.
            if (indexMode == INDEX_MODE_DEFAULT)
            {
                if (schema.indexCount > 2 && schema.GetIdKey().isGenerated)
                {
                    indexMode = INDEX_MODE_DEFERRED;
                }
                else
                {
                    indexMode = INDEX_MODE_IMMEDIATE;
                }
            }

            this.schema = schema;
            this.indexMode = indexMode;
            this.persister = persister;
            // The loaded type gives the element type of the empty array that a bulk fetch returns
            // when it finds no objects.
            type = EventPersister.loadClass(className);
        }

        /// <summary>
        /// Returns the index mode used by this event.
        /// </summary>
        /// <returns>The index mode</returns>
        public int GetIndexMode()
        {
            return indexMode;
        }

        /// <summary>
        /// Closes this event. No resources are currently released.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Stores a single object.
        /// </summary>
        /// <param name="obj">The object</param>
        public void Store(object obj)
        {
            // A null object is rejected here, before the schema or persister is used.
            if (obj == null) 
            {
                throw new XEPException(XEPMessage.XEP_STORE_NULL_OBJECT);
            }
            PersistentSchema schema = getSchema();
            persister.writeObject(obj, schema, indexMode);
        }

        /// <summary>
        /// Stores an array of objects to the persistent data source.
        /// </summary>
        /// <param name="objects">The objects to store</param>
        public void Store(object[] objects)
        {
            if (objects == null)
            {
                throw new XEPException(XEPMessage.XEP_STORE_NULL_ARRAY);
            }
            PersistentSchema schema = getSchema();
            persister.writeObject(objects, schema, indexMode);
        }

        internal PersistentSchema getSchema()
        {
            return schema;
        }

        /// <summary>
        /// Returns an <code>EventQuery</code> object for the <code>Event</code> object.
        /// The query runs the given SQL statement against the class serviced by this <code>Event</code>.
        /// </summary>
        /// <param name="sqlText">Valid query on the persistent classes serviced by the <code>Event</code></param>
        /// <returns>The <code>EventQuery</code></returns>
        public EventQuery<T> CreateQuery<T>(string sqlText) where T : class
        {
            EventPersister.validateStringParameter(sqlText, "sql query text");
            return new EventQuery<T>(sqlText, persister.adoNETConnection, this);
        }

        /// <summary>
        /// For the given id, returns the corresponding object from
        /// the persistent data source.
        /// </summary>
        /// <param name="id">The object id</param>
        /// <returns type="object"></returns>
        public object GetObject(string id)
        {
            return persister.readObject(getSchema(), id);
        }

        /// <summary>
        /// For the given id, returns the corresponding object from
        /// the persistent data source.
        /// </summary>
        /// <param name="id">The object id</param>
        /// <returns type="object"></returns>
        public object GetObject(long id)
        {
            return persister.readObject(getSchema(), id);
        }

        /// <summary>
        /// Updates the object for the given <code>Schema</code> <code>Id</code> in the persistent data source.
        /// </summary>
        /// <param name="id">The object id</param>
        /// <param name="obj">The updated object</param>
        public void UpdateObject(long id, System.Object obj)
        {
            if (obj == null)
            {
                throw new XEPException("Cannot store null object.");
            }
            // The numeric id is passed on as its string form.
            updateObject(System.Convert.ToString(id), obj);
        }

        /// <summary>
        /// Deletes the object for the given <code>Schema</code> <code>Id</code>.
        /// </summary>
        /// <param name="id">The object id</param>
        public void DeleteObject(long id)
        {
            deleteObject(System.Convert.ToString(id));
        }

        /// <summary>
        /// Return the corresponding object for the given multi-part id of type <code>String[]</code>.
        /// </summary>
        /// <param name="idkeys">The array of the parts of the object identifier as a String[]</param>
        /// <returns type="object"></returns>
        public object GetObject(String[] idkeys)
        {
            return persister.readObject(getSchema(), idkeys);
        }

        /// <summary>
        /// Updates the object for the given <code>Schema</code> <code>Id</code> in the persistent data source.
        /// </summary>
        /// <param name="idkeys">The parts of the object id</param>
        /// <param name="obj">The updated object</param>
        public void UpdateObject(System.Object[] idkeys, System.Object obj)
        {
            // The id parts are joined into a single string key before the update.
            updateObject(getSchema().GetIdKey().keyToString(idkeys), obj);
        }

        /// <summary>
        /// Deletes the object for the given <code>Schema</code> <code>Id</code> in the persistent data source.
        /// </summary>
        /// <param name="idkeys">The object id</param>
        public void DeleteObject(System.Object[] idkeys)
        {  
            // The id parts are joined into a single string key, as in UpdateObject.
            deleteObject(getSchema().GetIdKey().keyToString(idkeys));
        }

        /// <summary>
        /// Checks whether the given object or class can be used as an Event class.
        /// </summary>
        /// <param name="objectOrClass">An object of a class or a Type object</param>
        public static void IsEvent(System.Object objectOrClass)
        {
            if (objectOrClass == null)
            {
                throw new XEPException("Null object or class.");
            }
            System.Type clz;
            // An argument that is itself a Type is checked as that type, not as System.Type.
            if (objectOrClass is System.Type)
            {
                clz = (System.Type)objectOrClass;
            }
            else
            {
                clz = objectOrClass.GetType();
            }
            Internal.TypeMap.isEvent(clz, new Stack<System.Type>());
        }

        /// <summary>
        /// Does nothing.
        /// Here for backward compatibility.
        /// </summary>
        public void StartIndexing()
        {
        }

        /// <summary>
        /// Does nothing.
        /// Here for backward compatibility.
        /// </summary>
        public void StopIndexing()
        {
        }

        /// <summary>
        /// When in INDEX_MODE_DEFERRED, allows the caller to ensure that all indices for the given
        /// schema are fully caught up with the current state of the database.
        /// Throws if the event is not in INDEX_MODE_DEFERRED.
        /// </summary>
        public bool WaitForIndexing(int timeout)
        {
            PersistentSchema schema = getSchema();
            // Any mode other than INDEX_MODE_DEFERRED throws.
            if (indexMode != INDEX_MODE_DEFERRED)
            {
                throw new XEPException(XEPMessage.XEP_DEFERRED_INDEX_BUILD_INVALID_MODE);
            }
            return persister.waitForIndexing(schema.serverClassname);
        }

        /// <summary>
        /// Returns the object of the given class with the given id read from the
        /// underlying store.
        /// </summary>
        /// <param name="idKey">The id</param>
        /// <returns type="object"></returns>
        internal System.Object readObject(System.String idKey)
        {
            return persister.readObject(getSchema(), idKey);
        }

        internal void deleteObject(System.String id)
        {
            persister.callApiXEP("DeleteObject", new System.Object[] { schema.name.getFull(), id });
        }

        /// <summary>
        /// Updates the given id with the given value.
        /// </summary>
        /// <param name="id">The id</param>
        /// <param name="obj">The object</param>
        internal void updateObject(System.String id, System.Object obj)
        {
            if (id == null)
            {
                throw new XEPException(XEPMessage.XEP_STORE_UPDATE_ID_REQ);
            }
            if (obj == null)
            {
                throw new XEPException(XEPMessage.XEP_STORE_NULL_OBJECT);
            }
            PersistentSchema schema = getSchema();
            persister.updateObject(id, obj, schema);
        }

        internal bool exists(PersistentSchema schema, System.Object[] ids)
        {
            return persister.exists(schema, ids);
        }

        /* Tests if a given type is one of the valid id types */
        private static bool isValidId(System.Type type)
        {
            // Only string, int and long are accepted as id types.
            return (type == typeof(System.String)
                || type == typeof(System.Int32)
                || type == typeof(long));
        }

        /// <summary>
        /// These values are sent as the id type in the bulk fetch header.
        /// </summary>
        internal static int NO_ID_KEYS = 0;

        internal static int USER_KEYS = 1;

        internal static int GENERATED_KEYS = 2;

        /// <summary>
        /// Improves performance for inserting a large number of objects in a single store operation
        /// by serializing them on multiple threads.
        /// Falls back to Store when splitFactor is 2 or less.
        /// </summary>
        /// <param name="objects">The objects to store</param>
        /// <param name="splitFactor">The number of threads to use for serialization</param>
        public void ParallelStore(object[] objects, int splitFactor)
        {
            // With a splitFactor of 2 or less, the whole array is stored in one call on the
            // calling thread.
            if (splitFactor <= 2)
            {
                // not enough threads for parallelization benefits when considered
                // with the added overhead for managing the threads.
                Store(objects);
                return;
            }

            int start = 0;
            // One thread fewer than splitFactor serializes. The loop below makes splitFactor-2
            // equal chunks and the final chunk takes the rest. For example, 10 objects with
            // splitFactor 4 give step 3, so the chunks are [0..2], [3..5] and [6..9].
            int numThreadsForSerialize = splitFactor - 1;
            int size = objects.Length;
            int step = size / numThreadsForSerialize;
            int endIdx = step - 1;

            List<Task> taskList = new List<Task>(splitFactor);

            for (int i = 0; i < splitFactor - 2; i++)
            {
                // The loop variables change after each iteration, so each task gets its own copies
                // of the bounds.
                int startCopy = start;
                int endCopy = endIdx;

                // schedule task which calls the correct method
                // use generic tasks, no need for return objects in this case.
                taskList.Add(Task.Factory.StartNew(() => runSerializeTask(objects, startCopy, endCopy)));
                
                // increment start and end by their step size (inclusive)
                start = (endIdx + 1);
                endIdx = start + step - 1;
                
            }//end-for

            // if we have left over objects to process due to uneven division in
            // comparison to number of available threads to use.
            if (start < size)
            {
                taskList.Add(Task.Factory.StartNew(() => runSerializeTask(objects, start, (objects.Length - 1))));
            }

            // wait until all tasks are complete.
            Task.WaitAll(taskList.ToArray());
            while (taskList.Count > 0)
            {
                for (int i = 0; i < taskList.Count; i++)
                {
                    if (taskList[i].IsCompleted)
                    {
                        taskList.RemoveAt(i);
                        break;
                    }
                }
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Used by the ParallelStore Method to run a given task in a thread.
        /// </summary>
        /// <param name="objects">The objects</param>
        /// <param name="start">The starting index</param>
        /// <param name="end">The ending index</param>
        internal void runSerializeTask(object[] objects, int start, int end)
        {
            // start and end are inclusive indexes into objects.
            persister.writeObject(objects, schema, indexMode, start, end);
        }

        /// <summary>
        /// Fetches the serialized objects matching the query parameters from the server in one call
        /// and converts them into objects on multiple threads.
        /// </summary>
        /// <param name="adoNETConnection">The connection to use</param>
        /// <param name="acn">The access control navigation parameter</param>
        /// <param name="sqlText">The query sql</param>
        /// <param name="parameters">The query parameters</param>
        /// <param name="splitFactor">The number of threads to use for conversion</param>
        /// <returns>The fetched objects.</returns>
        internal object[] remoteBulkFetch(InterSystems.Data.IRISClient.IRISADOConnection adoNETConnection,
            int acn, string sqlText, object[] parameters, int splitFactor)
        {
            PersistentSchema schema = getSchema();

            // store results per query index in a map
            parallelFetchResults = new ConcurrentDictionary<int, object>();

            InterSystems.Data.IRISClient.List.IRISListBuilder list = persister.getList();
            List<byte[]> idBytes = new List<byte[]>();
            List<byte[]> resultBytes = new List<byte[]>();

            // determine ID result set contents.
            int idType = 0;
            // A generated key field means no ids come back with the objects. Only user-defined
            // keys make the server send an id before each object.
            if (schema.GetIdKey().generatedKeyField != null)
            {
                idType = Event.NO_ID_KEYS;
            }
            else if (schema.GetIdKey() != null) // is user defined key.
            {
                idType = Event.USER_KEYS;
            }
            else
            {
                idType = Event.NO_ID_KEYS;
            }

            // the result of this block of code is to collect the bytes of
            // all objects in the result fetch to be processed into objects
            try
            {
                // Util.buffer is shared, so writing the parameters, writing the header and making
                // the call must all happen under one lock. The header goes at index 0 last because
                // its content needs bufStart, the end of the parameter bytes.
                lock (Util.bufferLock)
                {
                    // get upper bound within buffer for method parameter bytes
                    int bufStart = Util.writeParameters(persister, schema.name.getFull(), parameters);

                    // write API header at index 0 to finalize.
                    Util.writeHeader(87, bufStart, idType, acn);

                    // initialize a new list of byte[] to be the return value for the iris connection method call.
                    // NOTE: NOT recycling byte arrays to its pool of byte[] here!!!
                    List<byte[]> result = adoNETConnection.xepCallReturnListByteArrays(Util.buffer, bufStart);

                    // iterate over the result and process the bytes gathered from the call above.
                    for (int x = 0; x < result.Count; x++)
                    {
                        byte[] resultChunk = result[x];

                        list.Append(resultChunk);

                        // split the chunk into the bytes of each object (preceded by its id for user defined keys).
                        while (!list.atEnd())
                        {
                            // For user-defined keys, each object's bytes are preceded by its id
                            // bytes. That keeps idBytes[i] and resultBytes[i] paired by index, and
                            // the fetch tasks rely on this pairing.
                            if (idType == Event.USER_KEYS)
                            {
                                idBytes.Add(list.getBytes());
                            }
                            resultBytes.Add(list.getBytes());
                        }
                        // clear the list for more data appended to it
                        list.clearList();
                    }//end-for
                }//end-lock

                // An empty result returns a zero-length array, so no tasks are started.
                if (resultBytes.Count == 0)
                {
                    // The cast to object[] works only while type is a reference type. An array of
                    // a value type cannot be cast to object[].
                    return (object[])Array.CreateInstance(this.type, 0);
                }

                // recycle when done using the list
                persister.recycleList(list);

                parallelFetchBytesDictionary = new ConcurrentDictionary<int, byte[]>();
                parallelFetchIDBytesDictionary = new ConcurrentDictionary<int, byte[]>();

                // Both maps are keyed by position 0..n-1, so each task reads its own index range
                // directly. The id map stays empty unless the keys are user-defined, and the tasks
                // use that emptiness to pick the read path.
                for (int i = 0; i < idBytes.Count; i++)
                {
                    parallelFetchIDBytesDictionary.TryAdd(i, idBytes[i]);
                }
                for (int i = 0; i < resultBytes.Count; i++)
                {
                    parallelFetchBytesDictionary.TryAdd(i, resultBytes[i]);
                }

                return getAllParallel(schema, splitFactor);
            }
            catch (Exception)
            {
                throw;
            }
        }


        private void runBulkFetchTask(PersistentSchema schema, int start, int end)
        {
            // Each task takes its own list and recycles it at the end, so tasks never share a
            // list.
            InterSystems.Data.IRISClient.List.IRISListBuilder list = persister.getList();

            for (int i = start; i <= end; i++)
            {
                byte[] resultBytes;
                parallelFetchBytesDictionary.TryGetValue(i, out resultBytes);

                // The list is cleared before each object, so the reader sees only that object's
                // bytes.
                list.clearList();
                
                string[] idkeys = null;
                if (!parallelFetchIDBytesDictionary.IsEmpty)
                {
                    byte[] idBytes;
                    parallelFetchIDBytesDictionary.TryGetValue(i, out idBytes);
                    // The id bytes are decoded with Encoding.Default and split on "||" into the
                    // parts of a multi-part key.
                    idkeys = Regex.Split(Encoding.Default.GetString(idBytes), "\\|\\|");
                }

                // fill the list with the object's bytes
                list.Append(resultBytes);
    
                // convert
                IRISListReader reader = new IRISListReader(list);

                if (!parallelFetchIDBytesDictionary.IsEmpty)
                {
                    if(idkeys == null)
                    {
                        throw new XEPException(String.Format(XEPMessage.XEP_QUERY_BULK_FETCH_IDS,
                        schema.name.getFull()));
                    }
                    // each task writes only its own indices, so concurrent writes are safe.
                    parallelFetchResults[i] = schema.readObject(reader, persister, idkeys);
                }
                else
                {
                    // each task writes only its own indices, so concurrent writes are safe.
                    parallelFetchResults[i] = schema.Read(reader, persister);
                }
            }//end-for
            // recycle list when done with the data for thread safety.
            persister.recycleList(list);
        }

        private object[] getAllParallel(PersistentSchema schema, int splitFactor)
        {
            List<Task> taskList = new List<Task>(splitFactor);
            int size = parallelFetchBytesDictionary.Count;
            // splitFactor must be at least 1, because 0 throws DivideByZeroException here. For
            // example, 10 objects with splitFactor 3 give step 3, so the loop builds the chunks
            // [0..2] and [3..5] and the final chunk takes [6..9].
            int step = size / splitFactor;
            int startIndex = 0;
            int endIndex = step - 1;
            for (int i = 0; i < splitFactor - 1; i++)
            {
                int startCopy = startIndex;
                int endCopy = endIndex;
                taskList.Add(Task.Factory.StartNew(() => runBulkFetchTask(schema, startCopy, endCopy)));
                startIndex = endIndex + 1;
                endIndex = startIndex + step - 1;
            }

            // This last chunk absorbs the remainder of the division. When size is below
            // splitFactor, step is 0, every loop chunk has its end below its start, and this chunk
            // covers the whole range.
            if (startIndex < size)
            {
                taskList.Add(Task.Factory.StartNew(() => runBulkFetchTask(schema, startIndex, size - 1)));
            }

            // do not return until all tasks are complete!!!
            Task.WaitAll(taskList.ToArray());
            while (taskList.Count > 0)
            {
                for (int i = 0; i < taskList.Count; i++)
                {
                    if (taskList[i].IsCompleted)
                    {
                        taskList.RemoveAt(i);
                        break;
                    }
                }
                Thread.Sleep(0);
            }

            // Results are indexed 0..size-1 by position in the fetch, and every task has finished
            // by this point, so the map holds exactly size entries, one per fetched object.
            object[] results = (object[])Array.CreateInstance(schema.containerFactory.GetCSClass(),size);
            for (int i = 0; i < size; i++)
            {
                results[i] = parallelFetchResults[i];
            }
            return results;
        }
    }
}
