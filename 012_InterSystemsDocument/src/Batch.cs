using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InterSystems.Data.IRISClient.ADO;

namespace InterSystems.Document
{
    /// <summary>Provides a mechanism for doing bulk insert/update/replace/remove on documents in the connected schema.</summary>
	public class Batch : Container
    {
        /// <summary>
        /// Operation codes written into the request ahead of each entry's payload; the server and
        /// DeserializeEntry both dispatch on these values, so they must stay stable.
        /// </summary>
        private const int TYPE_INSERT_ONE = 0;
        private const int TYPE_UPSERT_ONE = 1;
        private const int TYPE_REMOVE_ONE = 2;
        private const int TYPE_REPLACE_ONE = 3;
        private const int TYPE_INSERT_MANY = 4;
        private const int TYPE_UPSERT_MANY = 5;
        private const int TYPE_REMOVE_MANY = 6;
        private const int TYPE_REPLACE_MANY = 7;
        private const int TYPE_INSERT_ONE_WITH_ID = 8;
        private const int TYPE_INSERT_MANY_WITH_IDS = 9;
        private const int TYPE_UPSERT_ONE_WITH_ID = 10;
        /// <summary>
        /// A concurrent queue so operations can be added from several threads; Execute serializes
        /// and deserializes in the same enqueue order.
        /// </summary>
        internal ConcurrentQueue<BatchEntry> entries;      // bulk write operations in this batch.
        private string collectionName;                     // The name of the collection on which this batch acts.
        /// <summary>
        /// Set in init and reset by Clear; Execute and the serializers throw when it is false.
        /// </summary>
        private bool singleCollection;                     // Whether or not all entries have the same collection.
        private bool writeAcknowledged;                    // True if we should wait for a bulk write response.
        private bool getGeneratedIds;                      // True if we should retrieve the ids of the written documents.
        private bool terminateBulkOnError;                 // True if we should stop the bulk write when there is an error inserting/updating/replacing.

        /// <summary>Create a new batch of type <see cref="Batch"/>. Uses default batch settings.</summary>
        /// <param name="dataSource"><see cref="Connection"/> from which this batch was created.</param>
        /// <param name="collectionName">Name of the document collection on which this batch operates.</param>
        /// <returns>A new batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public static Batch CreateBatch(DataSource dataSource, string collectionName)
        {
            // Default settings wait for the reply, return generated ids and stop the batch on the
            // first error.
            return new Batch(dataSource, collectionName, true, true, true);
        }

        /// <summary>Create a new batch of type <see cref="Batch"/>. Uses default batch settings.</summary>
        /// <param name="connection"><see cref="Connection"/> from which this batch was created.</param>
        /// <param name="collectionName">Name of the document collection on which this batch operates.</param>
        /// <returns>A new batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public static Batch CreateBatch(Connection connection, string collectionName)
        {
            return new Batch(connection, collectionName, true, true, true);
        }

        /// <summary>Create a new batch of type <see cref="Batch"/>.</summary>
        /// <param name="dataSource"><see cref="Connection"/> from which this batch was created.</param>
        /// <param name="collectionName">Name of the document collection on which this batch operates.</param>
        /// <param name="writeAcknowledged">True if we should wait for a bulk write response.</param>
        /// <param name="getGeneratedIds">True if we should retrieve the ids of the written documents.</param>
        /// <param name="terminateBatchOnError">True if we should stop the bulk write when there is an error inserting/updating/replacing.</param>
        /// <returns>A new batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public static Batch CreateBatch(DataSource dataSource, string collectionName, bool writeAcknowledged, bool getGeneratedIds, bool terminateBatchOnError)
        {
            return new Batch(dataSource, collectionName, writeAcknowledged, getGeneratedIds, terminateBatchOnError);
        }

        /// <summary>Create a new batch of type <see cref="Batch"/>.</summary>
        /// <param name="connection"><see cref="Connection"/> from which this batch was created.</param>
        /// <param name="collectionName">Name of the document collection on which this batch operates.</param>
        /// <param name="writeAcknowledged">True if we should wait for a bulk write response.</param>
        /// <param name="getGeneratedIds">True if we should retrieve the ids of the written documents.</param>
        /// <param name="terminateBatchOnError">True if we should stop the bulk write when there is an error inserting/updating/replacing.</param>
        /// <returns>A new batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public static Batch CreateBatch(Connection connection, string collectionName, bool writeAcknowledged, bool getGeneratedIds, bool terminateBatchOnError)
        {
            return new Batch(connection, collectionName, writeAcknowledged, getGeneratedIds, terminateBatchOnError);
        }

        /// <summary>
        /// Assures the nullable analysis that entries and collectionName are set once init returns,
        /// although they are assigned outside the constructors.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(entries), nameof(collectionName))]
        private void init(DataSource ds, Connection conn, string colName, bool wa, bool gid, bool toe)
        {
            this.dataSource = ds;
            this.dedicatedConnection = conn;
            this.collectionName = colName;
            singleCollection = true;
            this.writeAcknowledged = wa;
            this.getGeneratedIds = gid;
            this.terminateBulkOnError = toe;
            entries = new ConcurrentQueue<BatchEntry>();
        }

        private Batch(Connection connection, string name, bool wa, bool gid, bool toe) : base(connection, name)
        {
            // Passes the dedicatedConnection field as the base constructor left it, so the
            // dedicated connection comes from the base class rather than directly from the
            // argument.
            this.init(connection.GetDataSource(), dedicatedConnection, name, wa, gid, toe);
        }

        private Batch(DataSource ds, string name, bool wa, bool gid, bool toe) : base(ds, name)
        {
            // A batch built from a data source has no dedicated connection until
            // SetDedicatedConnection is called.
            this.init(ds, null, name, wa, gid, toe);
        }

        /// <summary>Sets the dedicated connection.</summary>
        /// <param name="connection">The dedicated conenction.</param>
        public void SetDedicatedConnection(Connection connection)
        {
            Container.isNull(connection, "connection");
            this.dedicatedConnection = connection;
        }

        /// <summary>Sets the name of the document collection on which this batch operates.</summary>
        /// <param name="name">Name of the document collection.</param>
        /// <exception cref="NotImplementedException">Always.</exception>
        public Batch SetCollection(string name)
        {
            // Every entry is tagged with the one collection name given at creation, so changing it
            // is refused.
            throw new NotImplementedException("Multiple collections are not yet supported.");
        }

        /// <summary>Add an delete operation to this batch. Only one operation according to the first parameter will be performed.</summary>
        /// <param name="id">Document id of the document that will be deleted.</param>
        /// <returns>This batch.</returns>
        public Batch Remove(string id)
        {
            Container.isNullOrEmpty(id, "id");
            // A single remove is sent as its id only; no document is serialized.
            entries.Enqueue(new BatchEntry(TYPE_REMOVE_ONE, this.collectionName, null, id));
            return this;
        }

        /// <summary>Add multiple delete operations to this batch, identified using and ids.</summary>
        /// <param name="ids">A list of document ids.</param>
        /// <returns>This batch.</returns>
        public Batch Remove(List<string> ids)
        {
            Container.isNull(ids, "ids");
            // The ids list is stored by reference, so changes made to it before Execute are sent.
            entries.Enqueue(new BatchEntry(TYPE_REMOVE_MANY, this.collectionName, null, ids, true));
            return this;
        }

        /// <summary>Add a delete operation to this batch. Only one operation according to the first parameter will be performed.</summary>
        /// <param name="document">The document to be deleted. Operates based on the document id.</param>
        /// <returns>This batch.</returns>
        public Batch Remove(Document document)
        {
            Container.isNull(document, "document");
            // Removes by the document's id; the id is not checked here, so a document without an
            // id is still queued.
            entries.Enqueue(new BatchEntry(TYPE_REMOVE_ONE, this.collectionName, document, document.id));
            return this;
        }

        /// <summary>Adds an replace operation to this batch. This replaces an existing document with the one provided.</summary>
        /// <param name="id">The id of the document to be replaced.</param>
        /// <param name="document">The document to replace the original document.</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Replace(string id, Document document)
        {
            Container.isNullOrEmpty(id, "id");
            Container.isNull(document, "document");
            entries.Enqueue(new BatchEntry(TYPE_REPLACE_ONE, this.collectionName, document, id));
            return this;
        }


        /// <summary>Adds a bulk replace operation to this batch. This replaces existing documents with the ones provided.</summary>
        /// <param name="ids">A list of ids corresponding to the documents that will be replaced.</param>
        /// <param name="documents">A list of documents</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Replace(List<string> ids, List<Document> documents)
        {
            Container.isNull(ids, "ids");
            Container.isNull(documents, "documents");
            // Ids and documents are paired by position, both when serializing and when reading ids
            // back, so the counts must be equal.
            if (documents.Count != ids.Count)
            {
                throw new DriverException("Number of ids must match the number of documents.");
            }
            entries.Enqueue(new BatchEntry(TYPE_REPLACE_MANY, this.collectionName, documents, ids, true));
            return this;
        }

        /// <summary>Adds an insert operation to this batch. This operation inserts the provided document.</summary>
        /// <param name="document">The document to be inserted into the document collection.</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Insert(Document document)
        {
            Container.isNull(document, "document");
            entries.Enqueue(new BatchEntry(TYPE_INSERT_ONE, this.collectionName, document));
            return this;
        }

        /// <summary>Adds an insert operation to this batch. This operation inserts the provided document with the provided id.</summary>
        /// <param name="id">The id of the document.</param>
        /// <param name="document">The document to be inserted into the document collection.</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Insert(string id, Document document)
        {
            // The id is only checked for emptiness here, not for null.
            Container.isEmpty(id);
            Container.isNull(document, "document");
            entries.Enqueue(new BatchEntry(TYPE_INSERT_ONE_WITH_ID, this.collectionName, document, id));
            return this;
        }
        /// <summary>Adds a bulk insert operation to this batch. This operation inserts the provided documents.</summary>
        /// <param name="documents">A list of documents to be inserted into the document collection.</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Insert(List<Document> documents)
        {
            Container.isNull(documents, "documents");
            // Takes the batch-level generated-ids setting, which also fixes how many response
            // slots this entry uses.
            entries.Enqueue(new BatchEntry(TYPE_INSERT_MANY, this.collectionName, documents, null, this.getGeneratedIds));
            return this;
        }

        /// <summary>Adds a bulk insert operation to this batch. This operation inserts the provided documents.</summary>
        /// <param name="ids">A list of ids corresponding to the documents that will be inserted.</param>
        /// <param name="documents">A list of documents to be inserted into the document collection.</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Insert(List<string> ids, List<Document> documents)
        {
            Container.isNull(ids, "ids");
            Container.isNull(documents, "documents");
            if (documents.Count != ids.Count)
            {
                throw new DriverException("Number of ids must match the number of documents.");
            }
            // The ids are supplied, so the generated-ids flag is fixed to true and is not read
            // when serializing this type.
            entries.Enqueue(new BatchEntry(TYPE_INSERT_MANY_WITH_IDS, this.collectionName, documents, ids, true));
            return this;
        }

        /// <summary>Adds an update operation to this batch. This operation updates the provided document does not exist.</summary>
        /// <param name="document">The document to be updated in the document collection.</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Upsert(Document document)
        {
            Container.isNull(document, "document");
            // Both branches queue the with-id upsert type; with no id the three-argument
            // BatchEntry sends an empty string as the id.
            if (document.id == null)
            {
                // Generate an id.
                entries.Enqueue(new BatchEntry(TYPE_UPSERT_ONE_WITH_ID, this.collectionName, document));
            }
            else
            {
                entries.Enqueue(new BatchEntry(TYPE_UPSERT_ONE_WITH_ID, this.collectionName, document, document.id));
            }
            return this;
        }

        /// <summary>Adds an update operation to this batch. This operation updates the provided document does not exist.</summary>
        /// <param name="id">The id of the document.</param>
        /// <param name="document">The document to be updated in the document collection.</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Upsert(string id, Document document)
        {
            Container.isEmpty(id);
            Container.isNull(document, "document");
            entries.Enqueue(new BatchEntry(TYPE_UPSERT_ONE_WITH_ID, this.collectionName, document, id));
            return this;
        }
        /// <summary>Adds a bulk update operation to this batch. This operation updates the provided documents. Any nonexistent documents are inserted.</summary>
        /// <param name="documents">A list of documents to be updated and added if they don't exist in the document collection.</param>
        /// <returns>This batch.</returns>
        /// <exception cref="DriverException">If an error occurs.</exception>
        public Batch Upsert(List<Document> documents)
        {
            Container.isNull(documents, "documents");
            entries.Enqueue(new BatchEntry(TYPE_UPSERT_MANY, this.collectionName, documents, null, this.getGeneratedIds));
            return this;
        }
        /// <summary>Executes the batch and blocks until all of its underlying commands are finished executing.</summary>
        /// <returns>A list of bulk responses. A <see cref="BulkResponse"/> is created for each operation in the batch.</returns>
        public List<BulkResponse> Execute()
        {
            // An empty batch is rejected before any request is built.
            if (this.entries.IsEmpty)
            {
                throw new DriverException("Batch is empty.");
            }

            // Request layout: collection name, acknowledgement flag, entry count, then each
            // entry's type followed by its payload.
            IRISList args = new IRISList();
            if (this.singleCollection)
            {
                args.Add(this.collectionName);
            }
            args.Add(this.writeAcknowledged);
            // Count and ToList are read separately; an entry added between the two calls would
            // make the count disagree with the entries sent.
            args.Add(this.entries.Count);
            // Entries are copied with ToList first, so serialization works on a snapshot in queue
            // order.
            this.entries.ToList().ForEach(entry => SerializeEntry(args, entry, singleCollection));

            IRISList response;
            if (this.singleCollection)
            {
                if (this.writeAcknowledged)
                {
                    response = this.serverIRISList(Container.MESSAGE_EXECUTE_BATCH_SINGLE, new object[] { args });
                }
                else
                {
                    // Without acknowledgement no reply is read, so the caller receives null
                    // instead of a list.
                    this.serverNoReply(Container.MESSAGE_EXECUTE_BATCH_SINGLE, new object[] { args });
                    return null;
                }
            }
            else
            {
                // Unreachable while singleCollection is true, which init and Clear both set.
                throw new NotSupportedException("Multiple collections are not yet supported.");
            }
            List<BulkResponse> result = new List<BulkResponse>();
            // Response positions start at 1; each entry advances index past the slots it used, so
            // entries must be read in the same order they were sent.
            int index = 1;
            foreach (BatchEntry entry in this.entries)
            {
                result.Add(DeserializeEntry(response, entry, ref index));
            }

            return result;
        }

        /// <summary>Execute this this asynchronously.</summary>
        /// <returns>A task with a <see cref="BulkResponse"/> result.</returns>
        public async Task<List<BulkResponse>> ExecuteAsync()
        {
            // Runs the blocking Execute on the thread pool; exceptions surface when the task is
            // awaited.
            return await Task.Run(
                () => this.Execute()
            );
        }

        /// <summary>Clear the entries in this batch, and prepare it for reuse.</summary>
        public void Clear()
        {
            while (this.entries.TryDequeue(out _)) { }
            // Restores the single-collection state so the batch can be filled and run again.
            this.singleCollection = true;
        }

        /// <summary>
        /// The slot order written for each type must match the order DeserializeEntry reads.
        /// </summary>
        private static void SerializeEntry(IRISList args, BatchEntry entry, bool singleCollection)
        {
            // Serialize operation type, id, and document.
            args.Add(entry.type);
            if (!singleCollection)
            {
                throw new NotImplementedException("Multiple collections are not yet supported.");
            }
            switch (entry.type)
            {
                case TYPE_INSERT_ONE:
                    args.Add(entry.id);
                    args.Add(entry.document.ToJSONString());
                    break;
                case TYPE_UPSERT_ONE:
                    args.Add(entry.id);
                    args.Add(entry.document.version);
                    args.Add(entry.document.ToJSONString());
                    break;
                case TYPE_REMOVE_ONE:
                    args.Add(entry.id);
                    break;
                case TYPE_REPLACE_ONE:
                    args.Add(entry.id);
                    args.Add(entry.document.version);
                    args.Add(entry.document.ToJSONString());
                    break;
                case TYPE_INSERT_ONE_WITH_ID:
                    args.Add(entry.id);
                    args.Add(entry.document.ToJSONString());
                    break;
                // Sends the same id-then-JSON layout as an insert with id; the type code still
                // tells the server to upsert.
                case TYPE_UPSERT_ONE_WITH_ID:  // Same as insert one with id
                    args.Add(entry.id);
                    args.Add(entry.document.ToJSONString());
                    break;
                case TYPE_INSERT_MANY:
                    // Writes the count and the generated-ids flag ahead of the documents so the
                    // server knows how many follow and whether to return ids.
                    int size = entry.documents.Count;
                    args.Add(size);
                    args.Add(entry.generatedIds);
                    for (int i = 0; i < size; i++)
                    {
                        args.Add(entry.documents[i].ToJSONString());
                    }
                    break;
                case TYPE_UPSERT_MANY:
                    size = entry.documents.Count;
                    args.Add(size);
                    args.Add(entry.generatedIds);
                    for (int i = 0; i < size; i++)
                    {
                        Document d = entry.documents[i];
                        // Each upserted document sends its own id and version before its JSON.
                        args.Add(d.id);
                        args.Add(d.version);
                        args.Add(d.ToJSONString());
                    }
                    break;
                case TYPE_REMOVE_MANY:
                    size = entry.ids.Count;
                    args.Add(size);
                    for (int i = 0; i < size; i++)
                    {
                        args.Add(entry.ids[i]);
                    }
                    break;
                case TYPE_REPLACE_MANY:
                    size = entry.documents.Count;
                    args.Add(size);
                    for (int i = 0; i < size; i++)
                    {
                        Document tmp = entry.documents[i];
                        // Ids are taken by position, which relies on the equal-length check done
                        // in Replace.
                        args.Add(entry.ids[i]);
                        args.Add(tmp.version);
                        args.Add(tmp.ToJSONString());
                    }
                    break;
                case TYPE_INSERT_MANY_WITH_IDS:
                    size = entry.documents.Count;
                    args.Add(size);
                    for (int i = 0; i < size; i++)
                    {
                        args.Add(entry.ids[i]);
                        args.Add(entry.documents[i].ToJSONString());
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads one entry's result at index and moves index past it; for example an insert many of
        /// 3 documents with generated ids uses 6 slots, as id, error pairs.
        /// </summary>
        private BulkResponse DeserializeEntry(IRISList response, BatchEntry entry, ref int index)
        {
            if (!this.singleCollection)
            {
                throw new NotImplementedException("Multiple collections are not yet supported.");
            }
            BulkResponse bir;
            switch (entry.type)
            {
                case TYPE_INSERT_ONE:
                    bir = new BulkResponse(response.GetString(index), null);
                    index += 1;
                    break;
                case TYPE_INSERT_ONE_WITH_ID:
                case TYPE_UPSERT_ONE_WITH_ID:
                    // This type returns two slots, the id and then an error.
                    bir = new BulkResponse(response.GetString(index), response.GetString(index + 1));
                    index += 2;
                    break;
                case TYPE_UPSERT_ONE:
                case TYPE_REMOVE_ONE:
                case TYPE_REPLACE_ONE:
                    // These types return one slot, the error, and no id.
                    bir = new BulkResponse(null, response.GetString(index));
                    index += 1;
                    break;
                case TYPE_INSERT_MANY:
                case TYPE_UPSERT_MANY:
                    // Uses the batch flag rather than the entry's, matching the flag used when the
                    // entry was queued.
                    bir = new BulkResponse(response, entry.documents.Count, this.getGeneratedIds, index);
                    if (this.getGeneratedIds)
                    {
                        index += 2 * entry.documents.Count;
                    }
                    else
                    {
                        index += entry.documents.Count;
                    }
                    break;
                case TYPE_REMOVE_MANY:
                    // Removals return one error slot per id and no ids.
                    bir = new BulkResponse(response, entry.ids.Count, false, index);
                    index += entry.ids.Count;
                    break;
                case TYPE_REPLACE_MANY:
                case TYPE_INSERT_MANY_WITH_IDS:
                    bir = new BulkResponse();
                    // These types return only one id slot per document, with no error slots.
                    bir.AddIdsToResponse(response, entry.documents.Count, index);
                    index += entry.documents.Count;
                    break;
                // Any type code without a case stops deserialization with an exception.
                default:
                    throw new DriverException("Unrecognized batch entry type: " + entry.type);
            }
            return bir;
        }

        internal class BatchEntry
        {
            internal int type;                 // Type of batch operation.
            internal string collectionName;    // collection on which to perform this entry.
            internal Document document;        // For all singleton operations, this is the only document.
            internal string id;                // For all singleton operations, this is the only id.
            internal List<Document> documents; // For all multi-document operations, all relevant documents.
            internal List<string> ids;         // For all multi-id operations, all relevant ids.
            internal bool generatedIds = true; // Whether this operation should generate ids.

            internal BatchEntry(int t, string cn, Document d, string i)
            {
                this.type = t;
                this.document = d;
                this.collectionName = cn;
                this.id = i;
            }
            internal BatchEntry(int t, string cn, Document d)
            {
                this.type = t;
                this.collectionName = cn;
                this.document = d;
                this.id = "";
            }
            internal BatchEntry(int t, string cn, string i)
            {
                this.type = t;
                this.collectionName = cn;
                this.id = i;
            }
            internal BatchEntry(int t, string cn, List<Document> ds, List<string> sl, bool gid)
            {
                this.type = t;
                this.documents = ds;
                this.collectionName = cn;
                this.ids = sl;
                this.generatedIds = gid;
            }
        }
    }
}
