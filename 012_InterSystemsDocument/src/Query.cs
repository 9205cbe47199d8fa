/*
 * Builds a query against a collection and runs it on the server. Execute packs the query text,
 * timeout, limit, parameter count and parameter values into an IRISList in that order and sends
 * them as one server message. It wraps the JSON reply in a result collection bound to a connection
 * from the parent collection's pool, and the returned Cursor reads from it. Only the latest result
 * is kept: each new Execute drops the previous one and returns its connection, and Dispose does
 * the same for the last. ShorthandQuery sends a longer argument list that adds the collection
 * name, ordering, grouping and column definitions.
 */
using InterSystems.Data.IRISClient.ADO;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InterSystems.Document
{
    public class Query : IDisposable
    {
        /// <summary>
        /// The source collection, used for the server call and for taking and returning pooled
        /// connections.
        /// </summary>
        internal Collection collection;
        internal string queryText = null;
        internal bool executed = false;
        internal int limit = 0;
        internal long timeout = 0;
        /// <summary>
        /// Keyed by position, so values go out in ascending position order; only the values are
        /// sent, so positions 1 and 3 go out as the first and second values.
        /// </summary>
        internal SortedList<int, Object> parameters;
        internal bool closed = false;
        /// <summary>
        /// The result collection of the latest Execute; it holds a pooled connection until the next
        /// Execute or Dispose gives it back.
        /// </summary>
        internal Collection virtualCollection;

        internal Query(Collection c, string q)
        {
            collection = c;
            queryText = q;
            parameters = new SortedList<int, Object>();
        }

        public virtual Cursor Execute()
        {
            checkIfClosed();
            IRISList args = new IRISList();
            args.Add(queryText);
            args.Add(timeout);
            args.Add(limit);
            args.Add(parameters.Count);

            foreach (KeyValuePair<int, Object> entry in parameters)
            {
                args.Add(entry.Value);
            }
            string responseJSON = collection.serverString(Container.MESSAGE_COLLECTION_QUERY_EXECUTE, args);
            // Set only after the server call returns, so a call that throws leaves Limit still
            // usable.
            executed = true;
            // A new result replaces the previous one, so that one is dropped and its pooled
            // connection given back here, as Dispose does for the last.
            if (virtualCollection != null)
            {
                virtualCollection.Drop();
                collection.ReleaseConnection(virtualCollection.dedicatedConnection);
            }
            virtualCollection = Collection.GetCollection(collection.GetConnection(), responseJSON);
            return new Cursor(this, virtualCollection);
        }

        public Collection Execute(string collectionName)
        {
            executed = true;
            throw new NotSupportedException();
        }

        public Query SetParameter(int position, Object value)
        {
            checkIfClosed();
            // Uses Add rather than the indexer, so binding the same position twice throws
            // ArgumentException; ClearParameters must come first to rebind.
            parameters.Add(position, value);
            return this;
        }

        /// <summary>
        /// Safe to call more than once; only the first call clears parameters, drops the result
        /// collection and gives back the pooled connection the result collection held.
        /// </summary>
        public void Dispose()
        {
            if (closed)
            {
                return;
            }
            parameters.Clear();
            if (virtualCollection != null)
            {
                virtualCollection.Drop();
                collection.ReleaseConnection(virtualCollection.dedicatedConnection);
            }
            closed = true;
            GC.SuppressFinalize(this);
        }

        public Query ClearParameters()
        {
            checkIfClosed();
            parameters.Clear();
            return this;
        }

        /// <summary>
        /// Unlike Limit, the timeout and parameters may still change after Execute and apply to the
        /// next run.
        /// </summary>
        public Query SetTimeout(long seconds)
        {
            checkIfClosed();
            timeout = seconds;
            return this;
        }

        public Query Limit(int limit)
        {
            checkIfClosed();
            // Once any Execute has set the flag, the limit stays fixed for every later run.
            if (executed)
            {
                throw new DriverException("Cannot set limit, this query has already been executed.");
            }
            this.limit = limit;
            return this;
        }

        public Collection GetCollection()
        {
            return collection;
        }

        /// <summary>
        /// Guards Execute and the fluent setters; Dispose and GetCollection skip it, so they still
        /// work after closing.
        /// </summary>
        internal void checkIfClosed()
        {
            if (closed)
            {
                throw new DriverException("This query has already been closed.");
            }
        }

    }

    public class ShorthandQuery : Query
    {
        private string groupByClause = null;
        private string orderByClause = null;
        /// <summary>
        /// Three parallel lists read by the same index; AddColumnDefinition appends to all three on
        /// each call, so their counts stay equal.
        /// </summary>
        private List<string> columnDefNames;
        private List<string> columnDefPaths;
        private List<string> columnDefTypes;

        internal ShorthandQuery(Collection collection, string queryText) : base(collection, queryText)
        {
            columnDefNames = new List<string>();
            columnDefPaths = new List<string>();
            columnDefTypes = new List<string>();
        }

        /// <summary>
        /// Overrides the base Execute, so a call through a Query reference, such as the one
        /// OrderBy and GroupBy give back, runs the shorthand query too.
        /// </summary>
        public override Cursor Execute()
        {
            checkIfClosed();
            IRISList args = new IRISList();
            // The collection name comes first, so every later argument sits one place further on
            // than in the base Execute.
            args.Add(collection.name);
            args.Add(queryText);
            args.Add(timeout);
            args.Add(limit);
            args.Add(parameters.Count);

            foreach (KeyValuePair<int, Object> entry in parameters)
            {
                args.Add(entry.Value);
            }
            // Null clauses go out as empty strings, so the arguments after them keep their
            // positions.
            args.Add(orderByClause ?? "");
            args.Add(groupByClause ?? "");

            // A count, then one name, path and type triple per definition: two definitions send 2
            // followed by six strings.
            args.Add(columnDefNames.Count);
            for (int i = 0; i < columnDefNames.Count; i++)
            {
                args.Add(columnDefNames[i]);
                args.Add(columnDefPaths[i]);
                args.Add(columnDefTypes[i]);
            }
            string responseJSON = collection.serverString(Container.MESSAGE_COLLECTION_SHORTHAND_QUERY_EXECUTE, args);
            executed = true;
            // A new result replaces the previous one, so that one is dropped and its pooled
            // connection given back here, as Dispose does for the last.
            if (virtualCollection != null)
            {
                virtualCollection.Drop();
                collection.ReleaseConnection(virtualCollection.dedicatedConnection);
            }
            virtualCollection = Collection.GetCollection(collection.GetConnection(), responseJSON);
            return new Cursor(this, virtualCollection);
        }

        public Query GroupBy(string clause)
        {
            checkIfClosed();
            groupByClause = clause;
            return this;
        }

        /// <summary>
        /// A later call replaces the earlier clause, and the same holds for GroupBy.
        /// </summary>
        public Query OrderBy(string clause)
        {
            checkIfClosed();
            orderByClause = clause;
            return this;
        }

        /// <summary>
        /// A null type becomes VARCHAR, while a null name or path is stored as given.
        /// </summary>
        public void AddColumnDefinition(string name, string path, string type)
        {
            columnDefNames.Add(name);
            columnDefPaths.Add(path);
            if (type == null)
            {
                type = "VARCHAR";
            }
            columnDefTypes.Add(type);
        }
    }
}
