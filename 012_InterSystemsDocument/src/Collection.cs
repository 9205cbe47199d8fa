/*
 * Wraps one named server-side document collection, turning its operations into numbered messages
 * sent through inherited server helpers with the collection name first. Bulk writes build one
 * IRISList of header, items and an empty closing element. The chunk helpers send and restart that
 * list whenever it grows past CHUNK_SIZE, so a large batch goes out as several requests. The
 * acknowledged-write flag set by SetOption decides whether a write reads its reply or returns null
 * at once. The generated-ids flag rides in the bulk insert and upsert headers. The Async methods
 * run the synchronous calls on the thread pool.
 */
namespace InterSystems.Document
{
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Text.Json;
    using InterSystems.Data.IRISClient;
    using InterSystems.Data.IRISClient.ADO;

    /// <summary>
    /// Because who doesn't like collections?
    /// </summary>
    public class Collection : Container
    {
        internal const int PARALLEL_STREAM_THRESHOLD = 500;

        /// <summary>
        /// Limit on list.Size() past which the write*Chunk helpers send the pending list as a
        /// separate request and start a fresh one with the same header.
        /// </summary>
        internal const int CHUNK_SIZE = 100000;

        /// <summary>
        /// Option type codes accepted by SetOption and GetOption; each pairs with the value
        /// constants below.
        /// </summary>
        public const int OPTION_WRITE = 0;

        public const int OPTION_GET_GENERATED_IDS = 1;

        public const int OPTION_TERMINATE_BULK_ON_ERROR = 2;

        /// <summary>
        /// Values for OPTION_WRITE. WRITE_ACKNOWLEDGED makes writes wait for and return the server
        /// reply; WRITE_UNACKNOWLEDGED makes them send without reading a reply and return null.
        /// </summary>
        public const int WRITE_ACKNOWLEDGED = 0;

        public const int WRITE_UNACKNOWLEDGED = 1;

        /// <summary>
        /// Values for OPTION_GET_GENERATED_IDS. The chosen flag is sent as the second header
        /// element of bulk insert and upsert requests and passed to BulkResponse.addToBulkResponse.
        /// </summary>
        public const int GET_GENERATED_IDS_FALSE = 0;

        public const int GET_GENERATED_IDS_TRUE = 1;

        public const int TERMINATE_BULK_ON_ERROR_TRUE = 0;

        public const int TERMINATE_BULK_ON_ERROR_FALSE = 1;

        /// <summary>
        /// Both flags start true, so a new Collection acknowledges writes and asks for generated
        /// ids until SetOption changes them.
        /// </summary>
        private bool writeAcknowledged = true;

        private bool getGeneratedIds = true;

        private bool terminateBulkOnError = true;

        /// <summary>
        /// No dedicated connection is stored; requests start from the data source alone.
        /// </summary>
        private Collection(DataSource ds, string n) : base(ds, n)
        {
            dedicatedConnection = null;
            dataSource = ds;
            name = n;
        }

        /// <summary>
        /// Binds to the given connection and takes the data source from it, so both are set from
        /// one argument.
        /// </summary>
        private Collection(Connection connection, string n) : base(connection, n)
        {
            dedicatedConnection = connection;
            dataSource = connection.GetDataSource();
            name = n;
        }

        /// <summary>
        /// Rejects a null or empty name before building. No server call is made, so the
        /// collection's existence is not checked here.
        /// </summary>
        public static Collection GetCollection(DataSource dataSource, string collectionName)
        {
            isNullOrEmpty(collectionName, "Collection name");
            return new Collection(dataSource, collectionName);
        }

        public static Collection GetCollection(Connection connection, String collectionName)
        {
            isNullOrEmpty(collectionName, "Collection name");
            return new Collection(connection, collectionName);
        }

        /// <summary>
        /// Builds a temporary Collection with an empty name, which the public factories would
        /// reject. It is used only to send the list-collections message and return the names the
        /// server replies with.
        /// </summary>
        public static List<string> GetCollections(DataSource dataSource) { 

            return new Collection(dataSource, "").serverList(MESSAGE_COLLECTIONS_GET_COLLECTIONS); }

        public String GetName() { return name; }

        /// <summary>
        /// Replaces the dedicated connection stored for this instance; null is rejected, so this
        /// method cannot clear it.
        /// </summary>
        public void SetDedicatedConnection(Connection connection)
        {
            isNull(connection, "connection");
            dedicatedConnection = connection;
        }

        /// <summary>
        /// The local name changes only after the rename message returns without throwing, so a
        /// failed rename leaves this object using the old name.
        /// </summary>
        public void Rename(String newName)
        {
            isNullOrEmpty(newName, "New collection name");
            serverNoReply(MESSAGE_COLLECTION_RENAME, name, newName);
            name = newName;
        }

        public void Drop() { serverNoReply(MESSAGE_COLLECTION_DROP, name); }

        /// <summary>
        /// Parses the server's text reply as a 32-bit integer and widens it to long; a non-numeric
        /// reply makes Int32.Parse throw.
        /// </summary>
        public long Size() { return Int32.Parse(serverString(MESSAGE_COLLECTION_SIZE, name)); }

        /// <summary>
        /// Returns this so calls can be chained. A value outside the pair defined for its type
        /// leaves the setting unchanged without error, and an unknown type throws DriverException.
        /// </summary>
        public Collection SetOption(int type, int value)
        {
            switch (type)
            {
                case OPTION_WRITE:
                    if (value == WRITE_ACKNOWLEDGED)
                        writeAcknowledged = true;
                    else if (value == WRITE_UNACKNOWLEDGED)
                        writeAcknowledged = false;
                    break;
                case OPTION_GET_GENERATED_IDS:
                    if (value == GET_GENERATED_IDS_TRUE)
                        getGeneratedIds = true;
                    else if (value == GET_GENERATED_IDS_FALSE)
                        getGeneratedIds = false;
                    break;
                case OPTION_TERMINATE_BULK_ON_ERROR:
                    throw new NotImplementedException("Terminate Bulk on Error option not yet implemented");
                default:
                    throw new DriverException("Unrecognized option type: " + type);
            }
            return this;
        }

        /// <summary>
        /// Maps the stored flags back to the same constants SetOption accepts; an unknown type
        /// throws DriverException.
        /// </summary>
        public int GetOption(int type)
        {
            switch (type)
            {
                case OPTION_WRITE:
                    if (writeAcknowledged)
                        return WRITE_ACKNOWLEDGED;
                    else
                        return WRITE_UNACKNOWLEDGED;
                case OPTION_GET_GENERATED_IDS:
                    if (getGeneratedIds)
                        return GET_GENERATED_IDS_TRUE;
                    else 
                        return GET_GENERATED_IDS_FALSE;
                case OPTION_TERMINATE_BULK_ON_ERROR:
                    throw new NotImplementedException("Terminate Bulk on Error option not yet implemented");
                default:
                    throw new DriverException("Unrecognized option type: " + type);
            }
        }

        /// <summary>
        /// With acknowledged writes the server's string reply is returned; otherwise the message is
        /// sent without waiting and null is returned. The document goes as its JSON text with no id
        /// argument.
        /// </summary>
        public String Insert(Document document)
        {
            isNull(document, "document");
            if (!writeAcknowledged)
            {
                serverNoReply(MESSAGE_COLLECTION_INSERT_DOCUMENT_NO_ID, name, document.ToJSONString());
                return null;
            }
            return serverString(MESSAGE_COLLECTION_INSERT_DOCUMENT_NO_ID, name, document.ToJSONString());
        }

        /// <summary>
        /// Same flow as the previous overload, but the caller's id is sent between the collection
        /// name and the JSON.
        /// </summary>
        public String Insert(String id, Document document)
        {
            isEmpty(id);
            isNull(document, "document");
            if (!writeAcknowledged)
            {
                serverNoReply(MESSAGE_COLLECTION_INSERT_DOCUMENT, name, id, document.ToJSONString());
                return null;
            }
            return serverString(MESSAGE_COLLECTION_INSERT_DOCUMENT, name, id, document.ToJSONString());
        }

        /// <summary>
        /// An empty list returns an empty BulkResponse without contacting the server. Otherwise the
        /// request is [name, getGeneratedIds, json1, json2, ..., empty]. Each writeInsertChunk call
        /// may already send a full chunk and merge its reply into bulkResponse, and the remainder
        /// is closed and sent here. Example: three documents under the limit give [name, true, j1,
        /// j2, j3, empty] in one request.
        /// </summary>
        public BulkResponse Insert(List<Document> documents)
        {
            isNull(documents, "documents");
            if (documents.Count == 0)
                return new BulkResponse();
            IRISList list = new IRISList();
            list.Add(name);
            list.Add(getGeneratedIds);
            if (writeAcknowledged)
            {
                BulkResponse bulkResponse = new BulkResponse();
                foreach (Document doc in documents)
                    writeInsertChunk(name, doc, list, bulkResponse);
                // Closes the item sequence with an empty element, as the insert, upsert and remove
                // bulk requests here do before sending.
                list.AddEmpty();
                return serverBulkComplete(MESSAGE_COLLECTION_INSERT_DOCUMENTS_NO_IDS, list, 0, bulkResponse);
            }
            else
            {
                // Unacknowledged path: builds the same list, but every chunk is sent without
                // reading a reply and the method returns null.
                foreach (Document doc in documents)
                    writeInsertChunkNoReply(name, doc, list);
                list.AddEmpty();
                serverNoReply(MESSAGE_COLLECTION_INSERT_DOCUMENTS_NO_IDS, list);
                return null;
            }
        }

        /// <summary>
        /// Sends [name, id1, json1, id2, json2, ..., empty] as a single request with no chunking.
        /// Mismatched counts throw before anything is sent, and two empty lists return an empty
        /// list. The reply is read by serverBulkErrorOnly, which also handles the unacknowledged
        /// case.
        /// </summary>
        public List<string> Insert(List<string> ids, List<Document> documents)
        {
            isNull(ids, "ids");
            isNull(documents, "documents");
            if (documents.Count != ids.Count)
                throw new DriverException("Number of ids must match the number of documents.");
            int nbr = documents.Count;
            if (nbr == 0)
                return new List<string>();
            IRISList list = new IRISList();
            list.Add(name);
            // All documents are serialized before the list is filled, so a serialization failure
            // leaves nothing sent.
            List<string> sDocs = documents.ConvertAll(document => document.ToJSONString());
            int i = 0;
            // The counter i captured by the lambda pairs each JSON string with the id at the same
            // index.
            sDocs.ForEach(sDoc => {
                list.Add(ids[i]);
                i++;
                list.Add(sDoc);
            });
            list.AddEmpty();
            return serverBulkErrorOnly(MESSAGE_COLLECTION_INSERT_DOCUMENTS, list, 0);
        }

        /// <summary>
        /// Takes the id from the document itself; the next overload builds the request.
        /// </summary>
        public String Upsert(Document document)
        {
           return Upsert(document.id, document);
        }

        /// <summary>
        /// Sends the id, the document's version and its JSON. Returns the server's string reply, or
        /// null without reading a reply when writes are unacknowledged.
        /// </summary>
        public String Upsert(String id, Document document)
        {
            isEmpty(id);
            if (!writeAcknowledged)
            {
                serverNoReply(MESSAGE_COLLECTION_UPSERT_DOCUMENT, name, id, document.version, document.ToJSONString());
                return null;
            }
            return serverString(MESSAGE_COLLECTION_UPSERT_DOCUMENT, name, id, document.version, document.ToJSONString());
        }

        /// <summary>
        /// Same flow as bulk Insert, but each document adds three elements: its id (empty string
        /// when null), its version and its JSON. Example: an id-less document and one with id "a"
        /// give [name, flag, "", v1, j1, "a", v2, j2, empty].
        /// </summary>
        public BulkResponse Upsert(List<Document> documents)
        {
            isNull(documents, "documents");
            int nbDocs = documents.Count;
            if (nbDocs == 0)
                return new BulkResponse();
            IRISList list = new IRISList();
            list.Add(name);
            list.Add(getGeneratedIds);
            if (writeAcknowledged)
            {
                BulkResponse bulkResponse = new BulkResponse();
                foreach (Document doc in documents)
                    writeUpsertChunk(name, doc, list, bulkResponse);
                list.AddEmpty();
                return serverBulkComplete(MESSAGE_COLLECTION_UPSERT_DOCUMENTS, list, 0, bulkResponse);
            }
            else
            {
                foreach (Document doc in documents)
                    writeUpsertChunkNoReply(name, doc, list);
                list.AddEmpty();
                serverNoReply(MESSAGE_COLLECTION_UPSERT_DOCUMENTS, list);
                return null;
            }
        }

        /// <summary>
        /// An acknowledged remove returns true only when the server's integer reply is 0. The
        /// version slot is sent as null, since only the id is known.
        /// </summary>
        public bool? Remove(String id)
        {
            isNullOrEmpty(id, "ID");
            if (writeAcknowledged)
                return serverInt(MESSAGE_COLLECTION_REMOVE_DOCUMENT, name, id, null) == 0;
            serverNoReply(MESSAGE_COLLECTION_REMOVE_DOCUMENT, name, id, null);
            return null;
        }

        /// <summary>
        /// Unlike the id overload, sends the document's own id and version; the result follows the
        /// same reply-equals-0 rule.
        /// </summary>
        public bool? Remove(Document document)
        {
            isNull(document, "document");
            if (writeAcknowledged)
                return serverInt(MESSAGE_COLLECTION_REMOVE_DOCUMENT, name, document.id, document.version) == 0;
            serverNoReply(MESSAGE_COLLECTION_REMOVE_DOCUMENT, name, document.id, document.version);
            return null;
        }

        /// <summary>
        /// Builds [name, id1, id2, ..., empty] through the remove chunk helpers, which reject a
        /// null id before adding it. Each reply string is parsed as an integer and mapped to true
        /// when it is 0, giving one bool per reply element. An empty id list returns an empty list
        /// without a request.
        /// </summary>
        public List<bool> Remove(List<String> ids)
        {
            isNull(ids, "ids");
            if (ids.Count == 0)
                return new List<bool>();
            IRISList list = new IRISList();
            list.Add(name);
            if (writeAcknowledged)
            {
                List<string> errors = new List<string>();
                ids.ForEach(item => writeRemoveChunk(name, item, list, errors));
                list.AddEmpty();
                return serverList(MESSAGE_COLLECTION_REMOVE_DOCUMENTS, 0, errors, list).ConvertAll(s => int.Parse(s) == 0);
            }
            else
            {
                ids.ForEach(item => writeRemoveChunkNoReply(name, item, list));
                list.AddEmpty();
                serverNoReply(MESSAGE_COLLECTION_REMOVE_DOCUMENTS, list);
                return null;
            }
        }

        /// <summary>
        /// Sends id, version and JSON. Returns true when the server's integer reply is 0, or null
        /// when writes are unacknowledged.
        /// </summary>
        public bool? Replace(String id, Document document)
        {
            isNullOrEmpty(id, "ID");
            isNull(document, "document");
            if (writeAcknowledged)
                return serverInt(MESSAGE_COLLECTION_REPLACE_DOCUMENT, name, id, document.version, document.ToJSONString()) == 0;
            serverNoReply(MESSAGE_COLLECTION_REPLACE_DOCUMENT, name, id, document.version, document.ToJSONString());
            return null;
        }

        /// <summary>
        /// The request is [name, count, id1, version1, json1, ...], with the count up front and no
        /// closing element or chunking. Each reply string becomes true when it parses to 0.
        /// Example: ids a and b give [name, 2, a, va, ja, b, vb, jb].
        /// </summary>
        public List<bool> Replace(List<String> ids, List<Document> documents)
        {
            isNull(ids, "ids");
            isNull(documents, "documents");
            int nbIds = ids.Count;
            int nbDocs = documents.Count;
            if (nbDocs != nbIds)
                throw new DriverException("Number of ids must match the number of documents.");
            if (nbIds == 0)
                return new List<bool>();
            IRISList list = new IRISList();
            list.Add(name);
            list.Add(nbIds);
            List<String> sDocs = documents.ConvertAll(document => document.ToJSONString());
            int i = 0;
            sDocs.ForEach(sDoc =>
            {
                list.Add(ids[i]);
                list.Add(documents[i].version);
                list.Add(sDoc);
                i++;
            });
            if (writeAcknowledged)
            {
                return serverList(MESSAGE_COLLECTION_REPLACE_DOCUMENTS, list).ConvertAll(s => int.Parse(s) == 0);
            }
            else
            {
                serverNoReply(MESSAGE_COLLECTION_REPLACE_DOCUMENTS, list);
                return null;
            }
        }

        /// <summary>
        /// Reads the reply list at fixed positions: 1 is the id, 2 the version, 3 the JSON text. A
        /// null or empty JSON, or JSON that Document.FromJSONString turns into null, yields null.
        /// Otherwise the id and version from the reply overwrite those of the parsed document, and
        /// a null version throws DriverException.
        /// </summary>
        public Document Get(String id)
        {
            isNullOrEmpty(id, "ID");
            IRISList list = serverIRISList(MESSAGE_COLLECTION_GET_DOCUMENT, name, id);
            String s = list.GetString(3);
            if (s == null || s.Length == 0)
                return null;
            Document doc = Document.FromJSONString(s);
            if (doc == null)
                return null;
            doc.id = list.GetString(1);
            int? version = list.GetInt32(2);
            if (version == null)
                throw new DriverException("Document version cannot be null");
            doc.version = (int) version;
            return doc;
        }

        public List<Document> GetAll()
        {
            // serverFlatDocuments decodes the reply into id/version/JSON triples, and
            // Document.processFlatDocument turns each into a Document.
            return serverFlatDocuments(MESSAGE_COLLECTION_GET_ALL_DOCUMENTS, name).ConvertAll(Document.processFlatDocument);
        }

        /// <summary>
        /// Neither query factory contacts the server; each checks its text and binds a new query
        /// object to this collection.
        /// </summary>
        public Query CreateQuery(String queryText)
        {
            isNullOrEmpty(queryText, "queryText");
            return new Query(this, queryText);
        }

        public ShorthandQuery CreateShorthandQuery(String shorthandClause)
        {
            isNullOrEmpty(shorthandClause, "shorthandClause");
            return new ShorthandQuery(this, shorthandClause);
        }

        public List<String> GetIndices() {
            return serverList(MESSAGE_COLLECTION_GET_INDICES, name);
        }

        /// <summary>
        /// CreateIndex, DropIndex and GetIndexDefinition pass their argument after the collection
        /// name with no local check; only GetIndexDefinition reads a reply.
        /// </summary>
        public void CreateIndex(String indexDefinition)
        {
            serverNoReply(MESSAGE_COLLECTION_CREATE_INDEX, name, indexDefinition);
        }

        public void DropIndex(String indexName)
        {
            serverNoReply(MESSAGE_COLLECTION_DROP_INDEX, name, indexName);
        }

        public String GetIndexDefinition(String indexName)
        {
            return serverString(MESSAGE_COLLECTION_GET_INDEX_DEFINITION, name, indexName);
        }

        /// <summary>
        /// The request is [name, restriction, set section, unset section], with the sections built
        /// by packUpdateCollections. With acknowledged writes the reply is merged into a fresh
        /// BulkResponse; otherwise null is returned without a reply. Example: restriction r, set
        /// {"a": 1}, unset ["b"] gives [name, r, 1, "a", 1, 1, "b"].
        /// </summary>
        public BulkResponse Update(String restriction, Dictionary<String, object> setPathValueMap, List<String> unsetPathList)
        {
            checkRestriction(restriction);
            IRISList list = prepareList();
            list.Add(restriction);
            packUpdateCollections(list, setPathValueMap, unsetPathList);
            if (writeAcknowledged)
                return serverBulkComplete(MESSAGE_COLLECTION_UPDATE_RESTRICTION, list, 0, new BulkResponse());
            serverNoReply(MESSAGE_COLLECTION_UPDATE_RESTRICTION, list);
            return null;
        }

        /// <summary>
        /// Encodes each optional path as a short flag: 0 when the path is null or empty, otherwise
        /// 1 followed by the path (and, for set, the value). At least one path must be given, and
        /// that check runs before the restriction check. Example: Update(r, null, null, "x") sends
        /// [name, r, 0, 1, "x"].
        /// </summary>
        public BulkResponse Update(String restriction, String setPath, object setValue, String unsetPath)
        {
            if ((setPath == null || setPath.Equals("")) && (unsetPath == null || unsetPath.Equals("")))
            {
                throw new DriverException("Invalid path specified.");
            }
            checkRestriction(restriction);
            IRISList list = prepareList();
            list.Add(restriction);
            if (setPath == null || setPath.Equals(""))
            {
                list.Add((short)0);
            }
            else
            {
                list.Add((short)1);
                list.Add(setPath);
                // setValue is added as is, unlike the map overload, which routes values through
                // writeUpdateArgument.
                list.Add(setValue);
            }
            if (unsetPath == null || unsetPath.Equals(""))
            {
                list.Add((short)0);
            }
            else
            {
                list.Add((short)1);
                list.Add(unsetPath);
            }
            if (writeAcknowledged)
                return serverBulkComplete(MESSAGE_COLLECTION_UPDATE_RESTRICTION, list, 0, new BulkResponse());
            serverNoReply(MESSAGE_COLLECTION_UPDATE_RESTRICTION, list);
            return null;
        }

        /// <summary>
        /// Set-only and unset-only shortcuts pass null for the other path.
        /// </summary>
        public BulkResponse Update(String restriction, String setPath, object setValue)
        {
            return Update(restriction, setPath, setValue, null);
        }

        public BulkResponse Update(String restriction, String unsetPath)
        {
            return Update(restriction, null, null, unsetPath);
        }

        /// <summary>
        /// Same shortcut pattern for a single document addressed by id.
        /// </summary>
        public string UpdateOne(String id, String setPath, object value)
        {
            return UpdateOne(id, setPath, value, null);
        }

        public string UpdateOne(String id, string unsetPath)
        {
            return UpdateOne(id, null, null, unsetPath);
        }

        /// <summary>
        /// Same packing as the map form of Update, but keyed by document id. It returns the string
        /// at position 1 of the reply and waits for the reply whatever writeAcknowledged holds.
        /// </summary>
        public string UpdateOne(String id, Dictionary<String, object> setPathValueMap, List<String> unsetPathList)
        {
            isNullOrEmpty(id, "id");
            IRISList list = prepareList();
            list.Add(id);
            packUpdateCollections(list, setPathValueMap, unsetPathList);
            return serverIRISList(MESSAGE_COLLECTION_UPDATE_ONE, list).GetString(1);
        }

        /// <summary>
        /// Each flag is 1 when its path is not null, followed by the path (and the value for set).
        /// Example: UpdateOne(id, "a", 5, null) sends [name, id, 1, "a", 5, 0].
        /// </summary>
        public string UpdateOne(String id, String setPath, object setValue, String unsetPath)
        {
            isNullOrEmpty(id, "id");
            if (string.IsNullOrEmpty(setPath) && string.IsNullOrEmpty(unsetPath))
            {
                throw new DriverException("Invalid path specified.");
            }
            IRISList list = new IRISList();
            list.Add(name);
            list.Add(id);
            if (setPath != null) {
                list.Add((short)1);
                list.Add(setPath);
                list.Add(setValue);
            } else {
                list.Add((short)0);
            }
            if (unsetPath != null) {
                list.Add((short)1);
                list.Add(unsetPath);
            } else {
                list.Add((short)0);
            }
            return serverIRISList(MESSAGE_COLLECTION_UPDATE_ONE, list).GetString(1);
        }


        /// <summary>
        /// Sends [name, restriction] and merges an acknowledged reply into a new BulkResponse;
        /// unacknowledged writes return null.
        /// </summary>
        public BulkResponse Delete(String restriction)
        {
            checkRestriction(restriction);
            IRISList list = prepareList();
            list.Add(restriction);
            if (writeAcknowledged)
                return serverBulkComplete(MESSAGE_COLLECTION_DELETE_RESTRICTION, list, 0, new BulkResponse());
            serverNoReply(MESSAGE_COLLECTION_DELETE_RESTRICTION, list);
            return null;
        }

        /// <summary>
        /// Each Async method wraps its synchronous counterpart in Task.Run. The blocking server
        /// call runs on a thread pool thread, and any exception surfaces when the task is awaited.
        /// </summary>
        public async System.Threading.Tasks.Task<string> InsertAsync(Document document) {
            return await System.Threading.Tasks.Task.Run(() => Insert(document));
        }

        public async System.Threading.Tasks.Task<string> InsertAsync(string id, Document document) {
            return await System.Threading.Tasks.Task.Run(() => Insert(id, document));
        }

        public async System.Threading.Tasks.Task<BulkResponse> InsertAsync(List<Document> documents) {
            return await System.Threading.Tasks.Task.Run(() => Insert(documents));
        }

        public async System.Threading.Tasks.Task<List<string>> InsertAsync(List<string> ids, List<Document> documents) {
            return await System.Threading.Tasks.Task.Run(() => Insert(ids, documents));
        }

        public async System.Threading.Tasks.Task<string> UpsertAsync(Document document) {
            return await System.Threading.Tasks.Task.Run(() => Upsert(document));
        }

        public async System.Threading.Tasks.Task<string> UpsertAsync(string id, Document document) {
            return await System.Threading.Tasks.Task.Run(() => Upsert(id, document));
        }

        public async System.Threading.Tasks.Task<BulkResponse> UpsertAsync(List<Document> documents) {
            return await System.Threading.Tasks.Task.Run(() => Upsert(documents));
        }

        public async System.Threading.Tasks.Task<bool?> RemoveAsync(string id) {
            return await System.Threading.Tasks.Task.Run(() => Remove(id));
        }

        public async System.Threading.Tasks.Task<bool?> RemoveAsync(Document document) {
            return await System.Threading.Tasks.Task.Run(() => Remove(document));
        }

        public async System.Threading.Tasks.Task<List<bool>> RemoveAsync(List<string> ids) {
            return await System.Threading.Tasks.Task.Run(() => Remove(ids));
        }

        public async System.Threading.Tasks.Task<bool?> ReplaceAsync(string id, Document document) {
            return await System.Threading.Tasks.Task.Run(() => Replace(id, document));
        }

        public async System.Threading.Tasks.Task<List<bool>> ReplaceAsync(List<string> ids, List<Document> documents) {
            return await System.Threading.Tasks.Task.Run(() => Replace(ids, documents));
        }

        public async System.Threading.Tasks.Task<Document> GetAsync(string id) {
            return await System.Threading.Tasks.Task.Run(() => Get(id));
        }

        public async System.Threading.Tasks.Task<List<Document>> GetAllAsync() {
            return await System.Threading.Tasks.Task.Run(() => GetAll());
        }

        public async System.Threading.Tasks.Task<BulkResponse> UpdateAsync(String restriction, Dictionary<String, object> setPathValueMap, List<String> unsetPathList) {
            return await System.Threading.Tasks.Task.Run(() => Update(restriction, setPathValueMap, unsetPathList));
        }

        /// <summary>
        /// One id/version/JSON triple read from a flat reply, kept until
        /// Document.processFlatDocument turns it into a Document.
        /// </summary>
        internal class FlatDocument {

            internal string data;

            internal string id;

            internal int version;

            internal FlatDocument(string i, int v, string d)
            {
                id = i;
                version = v;
                data = d;
            }
        }

        /// <summary>
        /// Sends the list, then merges the reply into bulkResponse through
        /// BulkResponse.addToBulkResponse with the current getGeneratedIds flag and returns its
        /// result. The reassignment changes only the local parameter, so the caller's variable
        /// still refers to the list it built.
        /// </summary>
        private BulkResponse serverBulkComplete(int message, IRISList list, int items, BulkResponse bulkResponse)
        {
            list = serverIRISList(message, list);
            bulkResponse = BulkResponse.addToBulkResponse(bulkResponse, list, items, getGeneratedIds);
            return bulkResponse;
        }

        /// <summary>
        /// Unacknowledged writes are sent without a reply and return null. With items 0, the entry
        /// count is read from reply position 1, and a null count returns null. Positions 2 through
        /// items+1 are then collected as strings. Example: reply [2, s1, s2] gives [s1, s2].
        /// </summary>
        private List<string> serverBulkErrorOnly(int message, IRISList list, int items) {

            if (!writeAcknowledged)
            {
                serverNoReply(message, list);
                return null;
            }
            list = serverIRISList(message, list);
            List<String> errors = new List<string>();
            if (items == 0) {

                int? i = list.GetInt32(1);
                if (i == null)
                {
                    return null;
                }
                items = (int)i;

            }
            for (int i = 1; i <= items; i++) {
                errors.Add(list.GetString(i + 1));
            }

            return errors;
        }

        /// <summary>
        /// Walks the reply in steps of three (id, version, JSON) from position 1 and stops at the
        /// first null or empty id. A null version becomes 0 through GetValueOrDefault. Example: [a,
        /// 1, ja, b, 4, jb, empty] gives two triples.
        /// </summary>
        private List<FlatDocument> serverFlatDocuments(int message, params Object[] args)
        {
            IRISList list = serverIRISList(message, args);
            List<FlatDocument> docs = new List<FlatDocument>();
            int i = 1;
            while (true)
            {
                String id = list.GetString(i++);
                if (string.IsNullOrEmpty(id)) break;
                int version = list.GetInt32(i++).GetValueOrDefault();
                string data = list.GetString(i++);
                docs.Add(new FlatDocument(id, version, data));
            }
            return docs;
        }

        /// <summary>
        /// Appends one JSON document under a lock on the shared list. Once list.Size() passes
        /// CHUNK_SIZE, the list is closed, sent and its reply merged into bulkResponse. It is then
        /// cleared and given the same [name, getGeneratedIds] header, so later documents start a
        /// new request that the caller finishes.
        /// </summary>
        private void writeInsertChunk(String collectionName, Document document, IRISList list, BulkResponse bulkResponse)
        {
            lock (list)
            {
                list.Add(document.ToJSONString());
                if (list.Size() > CHUNK_SIZE)
                {
                    list.AddEmpty();
                    serverBulkComplete(MESSAGE_COLLECTION_INSERT_DOCUMENTS_NO_IDS, list, 0, bulkResponse);
                    list.Clear();
                    list.Add(collectionName);
                    list.Add(getGeneratedIds);
                }
            }
        }

        /// <summary>
        /// No-reply twin of writeInsertChunk: a full chunk is sent without reading a reply, then
        /// the header is rebuilt.
        /// </summary>
        private void writeInsertChunkNoReply(string collectionName, Document document, IRISList list)
        {
            lock (list)
            {
                list.Add(document.ToJSONString());
                if (list.Size() > CHUNK_SIZE)
                {
                    list.AddEmpty();
                    serverNoReply(MESSAGE_COLLECTION_INSERT_DOCUMENTS_NO_IDS, list);
                    list.Clear();
                    list.Add(collectionName);
                    list.Add(getGeneratedIds);
                }
            }
        }

        /// <summary>
        /// Upsert chunks append id (empty string when null), version and JSON as one group inside
        /// the lock, and the size check follows all three, so a send never splits a document's
        /// elements.
        /// </summary>
        private void writeUpsertChunkNoReply(String collectionName, Document document, IRISList list)
        {
            lock (list)
            {
                list.Add(document.id ?? "");
                list.Add(document.version);
                list.Add(document.ToJSONString());
                if (list.Size() > CHUNK_SIZE)
                {
                    list.AddEmpty();
                    serverNoReply(MESSAGE_COLLECTION_UPSERT_DOCUMENTS, list);
                    list.Clear();
                    list.Add(collectionName);
                    list.Add(getGeneratedIds);
                }
            }
        }

        /// <summary>
        /// Acknowledged twin of the method above; a sent chunk's reply is merged into bulkResponse.
        /// </summary>
        private void writeUpsertChunk(String collectionName, Document document, IRISList list, BulkResponse bulkResponse)
        {
            lock (list)
            {
                list.Add(document.id ?? "");
                list.Add(document.version);
                list.Add(document.ToJSONString());
                if (list.Size() > CHUNK_SIZE)
                {
                    list.AddEmpty();
                    serverBulkComplete(MESSAGE_COLLECTION_UPSERT_DOCUMENTS, list, 0, bulkResponse);
                    list.Clear();
                    list.Add(collectionName);
                    list.Add(getGeneratedIds);
                }
            }
        }

        /// <summary>
        /// Null ids throw before the lock is taken. The remove header is only the collection name,
        /// so a send rebuilds just that.
        /// </summary>
        private void writeRemoveChunkNoReply(String collectionName, String id, IRISList list)
        {
            isNull(id, "id");
            lock (list)
            {
                list.Add(id);
                if (list.Size() > CHUNK_SIZE)
                {
                    list.AddEmpty();
                    serverNoReply(MESSAGE_COLLECTION_REMOVE_DOCUMENTS, list);
                    list.Clear();
                    list.Add(collectionName);
                }
            }
        }

        /// <summary>
        /// Acknowledged twin of the method above; a full chunk goes through serverList with the
        /// errors list passed along.
        /// </summary>
        private void writeRemoveChunk(String collectionName, String id, IRISList list, List<String> errors)
        {
            isNull(id, "id");
            lock (list)
            {
                list.Add(id);
                if (list.Size() > CHUNK_SIZE)
                {
                    list.AddEmpty();
                    serverList(MESSAGE_COLLECTION_REMOVE_DOCUMENTS, 0, errors, list);
                    list.Clear();
                    list.Add(collectionName);
                }
            }
        }

        /// <summary>
        /// Shared by the restriction-based Update and Delete: a null or empty restriction throws
        /// DriverException before any list is built.
        /// </summary>
        private static void checkRestriction(String restriction)
        {
            if (restriction == null || restriction.Equals(""))
            {
                throw new DriverException("Invalid restriction (null or empty)");
            }
        }

        /// <summary>
        /// Encodes a path list as its count followed by each path in order.
        /// </summary>
        private static void packList(IRISList argsList, List<String> list)
        {
            argsList.Add(list.Count);
            list.ForEach(path => argsList.Add(path));
        }
        /// <summary>
        /// Encodes a map as its count followed by key/value pairs in the dictionary's enumeration
        /// order, each value written by writeUpdateArgument.
        /// </summary>
        private static void packMap(IRISList list, Dictionary<string, Object> map)
        {
            list.Add(map.Count);
            foreach (string key in map.Keys)
            {
                list.Add(key);
                writeUpdateArgument(list, map[key]);
            }
        }

        /// <summary>
        /// Writes the set section, then the unset section; an absent or empty section is the single
        /// short 0 instead of a count. If both are absent or empty, a DriverException is thrown
        /// before anything is added.
        /// </summary>
        private void packUpdateCollections(IRISList list, Dictionary<String, Object> setPathValueMap, List<String> unsetPathList)
        {
            if (setPathValueMap == null || setPathValueMap.Count == 0)
            {
                if (unsetPathList == null || unsetPathList.Count == 0)
                {
                    throw new DriverException("Both set and unset collections are empty.");
                }
                list.Add((short)0);
            }
            else
            {
                packMap(list, setPathValueMap);
            }
            if (unsetPathList == null || unsetPathList.Count == 0)
            {
                list.Add((short)0);
            }
            else
            {
                packList(list, unsetPathList);
            }
        }

        /// <summary>
        /// Null becomes an empty element. JSONObject and JSONArray are serialized to a JSON string
        /// with System.Text.Json, and any other value is added for IRISList to encode.
        /// </summary>
        private static void writeUpdateArgument(IRISList list, Object argument)
        {
            if (argument == null)
            {
                list.AddEmpty();
            }
            else if (argument is JSONObject || argument is JSONArray)
            {
                list.Add(JsonSerializer.Serialize(argument));
            }
            else
            {
                list.Add(argument);
            }
        }

        /// <summary>
        /// Starts a request list holding just the collection name.
        /// </summary>
        private IRISList prepareList()
        {
            IRISList list = new IRISList();
            list.Add(name);
            return list;
        }
    }
}
