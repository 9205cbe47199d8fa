/*
 * Base class for named server-side containers that talks to the server over one connection per
 * call. Each instance holds either a dedicated connection or a pooled DataSource, and
 * GetConnection and ReleaseConnection hide which one is in use. Every server helper borrows a
 * connection, calls a class method on SERVER_NAME named "D" plus a message code, and releases the
 * connection in a finally block. The typed helpers build on serverString or serverIRISList.
 * serverInt parses the string and serverBoolean tests it for non-zero, while the list helpers
 * unpack a count-prefixed list.
 */
namespace InterSystems.Document;
using System.Collections.Generic;
using InterSystems.Data.IRISClient.ADO;


/**
 * A  Container  contains a set of {@link Document} objects, or a set of {@link Collection} objects.
 */
public abstract class Container
{
    internal static readonly string SERVER_NAME = "%DataModel.Document.Server";
    /// <summary>
    /// Message codes select the server method: the code is appended to "D", so
    /// MESSAGE_COLLECTION_INSERT_DOCUMENT (24) calls "D24".
    /// </summary>
    internal static readonly int MESSAGE_COLLECTIONS_GET_COLLECTIONS = 10, MESSAGE_COLLECTION_SIZE = 11, MESSAGE_COLLECTION_DROP = 12,
                                 MESSAGE_COLLECTION_RENAME = 13, MESSAGE_COLLECTION_GET_DOCUMENT = 14, MESSAGE_COLLECTION_GET_ALL_DOCUMENTS = 15,
                                 MESSAGE_COLLECTION_UPSERT_DOCUMENT = 16, MESSAGE_COLLECTION_UPSERT_DOCUMENTS = 17, MESSAGE_COLLECTION_REMOVE_DOCUMENT = 18,
                                 MESSAGE_COLLECTION_REMOVE_DOCUMENTS = 19, MESSAGE_COLLECTION_REPLACE_DOCUMENT = 20,
                                 MESSAGE_COLLECTION_REPLACE_DOCUMENTS = 21, MESSAGE_COLLECTION_INSERT_DOCUMENTS_NO_IDS = 22,
                                 MESSAGE_COLLECTION_INSERT_DOCUMENT_NO_ID = 23, MESSAGE_COLLECTION_INSERT_DOCUMENT = 24,
                                 MESSAGE_COLLECTION_INSERT_DOCUMENTS = 25, MESSAGE_COLLECTION_QUERY_EXECUTE = 26,
                                 MESSAGE_COLLECTION_SHORTHAND_QUERY_EXECUTE = 27,
                                 MESSAGE_EXECUTE_BATCH_SINGLE = 29, MESSAGE_EXECUTE_BATCH_MULTIPLE = 30,
                                 MESSAGE_COLLECTION_CREATE_INDEX = 31, MESSAGE_COLLECTION_DROP_INDEX = 32, MESSAGE_COLLECTION_CHECK_INDEX = 33,
                                 MESSAGE_COLLECTION_GET_INDICES = 34, MESSAGE_COLLECTION_GET_INDEX_DEFINITION = 35,
                                 MESSAGE_COLLECTION_UPDATE_RESTRICTION = 36, MESSAGE_COLLECTION_DELETE_RESTRICTION = 37,
                                 MESSAGE_COLLECTION_UPDATE_ONE = 38;
    internal string name;
    internal Connection dedicatedConnection;
    internal DataSource dataSource;

    internal Container(DataSource ds, string n)
    {
        dedicatedConnection = null;
        dataSource = ds;
        name = n;
    }
    /// <summary>
    /// The data source is taken from the connection, so GetDataSource works whichever constructor
    /// was used.
    /// </summary>
    internal Container(Connection connection, string n)
    {
        dedicatedConnection = connection;
        dataSource = connection.GetDataSource();
        name = n;
    }

    /**
     * Returns a reference to the  DataSource  object that created this one.
     *
     * @return  the parent  DataSource  object
     * @see DataSource#CreateDataSource
     */
    public DataSource GetDataSource() { return dataSource; }

    internal void serverNoReply(int message, params object[] args) // No return value
    {
        Connection connection = GetConnection();
        try
        {
            var iris = connection.getIris();
            // The finally block releases the connection even when the server call throws.
            iris.ClassMethodVoid(SERVER_NAME, $"D{message}", args);
        }
        finally{ReleaseConnection(connection);}
    }
    internal string serverString(int message, params object[] args) // Return value is a single string
    {
        Connection connection = GetConnection();
        try
        {
            var iris = connection.getIris();
            return iris.ClassMethodString(SERVER_NAME, $"D{message}", args);
        }
        finally{ReleaseConnection(connection);}
    }
    internal int serverInt(int message, params object[] args) // Return value is a single integer
    {
        // int.Parse throws a FormatException if the server string is not an integer.
        return int.Parse(serverString(message, args));
    }
    internal bool serverBoolean(int message, params object[] args) // Return value is a single boolean
    {
        // Any non-zero value is true, so "2" gives true and "0" gives false.
        return serverInt(message, args) != 0;
    }
    internal IRISList serverIRISList(int message, params object[] args) // Return value is a list of strings
    {
        Connection connection = GetConnection();
        try
        {
            var iris = connection.getIris();
            return iris.ClassMethodIRISList(SERVER_NAME, $"D{message}", args);
        }
        finally{ReleaseConnection(connection);}
    }
    internal List<string> serverList(int message, params object[] args) // Return value is a list of strings
    {
        var iris_list = serverIRISList(message, args);
        var ret = new List<string>();
        // Element 1 holds the item count and the items start at element 2. For example, [3, a, b,
        // c] yields [a, b, c]; a null count yields an empty list.
        int? n = iris_list.GetInt32(1);
        if (!n.HasValue) return ret;
        for (int i=1; i<=n.Value; i++)
        {
            ret.Add(iris_list.GetString(i+1));
        }
        return ret;
    }
    /// <summary>
    /// A non-zero items value is used as the count without reading element 1. Strings are appended
    /// to the caller's list, which is then returned.
    /// </summary>
    internal List<string> serverList(int message, int items, List<string> list, params object[] args) // Return list of strings
    {
        var iris_list = serverIRISList(message, args);
        // An items value of 0 means the count is read from element 1 instead.
        if (items == 0)
        {
            int? n = iris_list.GetInt32(1);
            if (!n.HasValue) return list;
            items = n.Value;
        }
        for (int i=1; i<=items; i++)
        {
            list.Add(iris_list.GetString(i+1));
        }
        return list;
    }

    internal Connection GetConnection()
    {
        // A dedicated connection is shared by every call and is never taken from the pool.
        if (dedicatedConnection != null) return dedicatedConnection;
        else return dataSource.GetConnection();
    }
    /// <summary>
    /// The connection is borrowed only to obtain its IRIS handle and is handed back before that
    /// handle is returned.
    /// </summary>
    internal IRIS ServerGetIris()
    {
        Connection connection = GetConnection();
        var iris = connection.getIris();
        ReleaseConnection(connection);
        return iris;
    }

    internal void ReleaseConnection(Connection connection)
    {
        // Dedicated connections are not pushed back into the pool, so the pool only receives
        // connections it handed out.
        if (dedicatedConnection != null) return;
        else dataSource.ReleaseConnection(connection);
    }

    internal static void isNull(object obj, string name)
    {
        if (obj == null) throw new DriverException($"{name} cannot be null.");
    }
    internal static void isEmpty(string id)
    {
        // A null id passes this check; only the empty string is rejected.
        if (id != null && id.Equals("")) throw new DriverException("id cannot be empty string.");
    }
    internal static void isNullOrEmpty(string value, string text)
    {
        if (value == null || value.Equals("")) throw new DriverException($"{text} cannot be null or empty string.");
    }
}
