using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Reflection;
using InterSystems.XEP.Internal;
using InterSystems.XEP.Metadata;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP
{
    /// <summary>
    /// EventPersister is a connection to a XEP event store database. The
    /// connection can be made to a remote server (see the initializer for
    /// remote connection parameters) or to a local database (see the initializer
    /// for local connection parameters). After connecting, the client may import
    /// schemas from its own <c>IPersistent</c> persistent classes or DLL files.
    /// An event store can also be used without importing schemas first. If no
    /// .NET class exists for data stored in an existing store, the client
    /// can retrieve a schema description of a class or DLL file and use that
    /// description to dynamically create event objects to read and write
    /// the data. All read and write methods come in two flavors: one that
    /// operates on XEP objects (<c>IPersistent</c> classes) and another that
    /// operates on dynamic events.
    /// </summary>
    public sealed class EventPersister
    {
        /// <summary>Server class that manages schemas.</summary>
        internal const string SERVER_SCHEMA_MANAGER = "%FOI.Schema";

        /// <summary>Server class used for XEP calls when it is present on the server.</summary>
        internal const string FOI_SERVER_CLASS = "%FOI.Server";

        /// <summary>
        /// When used as an argument of the <see cref="EventPersister.SetFetchLevel"/> method, causes
        /// all objects to be fully fetched.
        /// </summary>
        public const int FETCH_LEVEL_ALL = 11;

        /// <summary>
        /// When used as an argument of the <see cref="EventPersister.SetFetchLevel"/> method, causes
        /// subobjects and collections to be skipped while fetching objects.
        /// </summary>
        public const int FETCH_LEVEL_DATATYPES_ONLY = 12;

        /// <summary>
        /// When used as an argument of the <see cref="EventPersister.SetFetchLevel"/> method,
        /// causes collections of object types to be skipped while fetching objects.
        /// </summary>
        public const int FETCH_LEVEL_NO_ARRAY_TYPES = 13;

        /// <summary>
        /// When used as an argument of the <see cref="EventPersister.SetFetchLevel"/> method,
        /// causes subobjects to be skipped while fetching objects.
        /// </summary>
        public const int FETCH_LEVEL_NO_OBJECT_TYPES = 14;

        /// <summary>
        /// When used as an argument of the <see cref="EventPersister.SetFetchLevel"/> method,
        /// causes collections to be skipped while fetching objects.
        /// </summary>
        public const int FETCH_LEVEL_NO_COLLECTIONS = 15;

        private const int DEFAULT_BUFFER_SIZE = 5000000;
        private const int MAX_BUFFER_SIZE = 500000;

        /// <summary>
        /// Minimum version of API v1 that XEP supports. This is the initial version of XEP.
        /// </summary>
        public const int XEP_REQUIRED_PROTOCOL_VERSION = 61;

        internal Schemas schemas = null;

        private int fetchLevel = FETCH_LEVEL_ALL;

        private ServerIo server = null;

        internal bool closed;

        internal Generator generator = null;

        internal string protocolVersion = "0";

        internal InterfaceResolver interfaceResolver = null;

        // The underlying NET connection
        internal IRISADOConnection adoNETConnection = null;

        // The current NET transaction, if any.  The underlying connection always has a reference to this object.
        internal IRISTransaction transaction;

        private Stack<IRISListBuilder> vListQueue;

        internal EventPersister()
        {
            // A new persister starts closed. Every method guarded by checkIfClosed throws until
            // Connect succeeds.
            this.closed = true;
            this.schemas = new Schemas(this);
            vListQueue = new Stack<IRISListBuilder>();
        }


        /// <summary>
        /// Returns the ADO.NET connection. Is advisable not to use the connection
        /// directly, because XEP can perform asynchronous calls to the server at
        /// any time.
        /// </summary>
        /// <returns>ADO.NET connection object.</returns>
        public DbConnection GetAdoNetConnection()
        {
            // The connection is handed out only while the persister is open. After Close this
            // throws instead of returning a closed connection.
            if (this.closed)
            {
                throw new XEPException("The underlying connection is closed.");
            }
            else
            {
                return this.adoNETConnection;
            }
        }

        /// <summary>
        /// Registers an interface resolver for XEP to call when it encounters
        /// .NET interfaces during reading and writing events. If no interface
        /// resolver is registered, .NET interfaces are considered null on
        /// writes and read as null references.
        /// </summary>
        /// <param name="interfaceResolver">Object that implements <c>InterfaceResolver</c> and
        /// resolves request for interfaces into .NET objects that implement them.
        /// </param>
        public void SetInterfaceResolver(InterfaceResolver interfaceResolver)
        {
            // The resolver is set under the instance lock. GetInterfaceResolver reads the field
            // without locking.
            lock (this) { this.interfaceResolver = interfaceResolver; }
        }

        /// <summary>
        /// Returns the current interface resolver.
        /// </summary>
        /// <returns>Current interface resolver, if any, otherwise null.</returns>
        public InterfaceResolver GetInterfaceResolver()
        {
            return this.interfaceResolver;
        }

        /// <summary>
        /// Connects to a remote XEP event store with authorization.
        /// </summary>
        /// <param name="host">Network host name/IP address of server.</param>
        /// <param name="port">TCP port to connect to.</param>
        /// <param name="nmspace">Server namespace (need not exist, will be created if it does not).</param>
        /// <param name="username">Username for login.</param>
        /// <param name="password">Password for login.</param>
        /// <param name="log">When tracing for driver, full path to destination log file.</param>
        /// <exception cref="XEPException">Thrown when the login failed.</exception>
        public void Connect(String host, int port, String nmspace, String username,
          String password, String log)
        {
            validateStringParameter(host, "host");
            // The comparison ignores case, so "spchost", "SpcHost" and "SPCHOST" are all refused
            // by this TCP overload.
            if (host.ToUpper().Equals("SPCHOST"))
            {
                throw new XEPException("This flavor of connect is for TCP/IP connections only. Use the alternate overloading for local connections.");
            }
            validateStringParameter(nmspace, "namespace");

            // Pooling is turned off so each persister gets its own physical connection. Username,
            // password and log path are inserted as given, without validation.
            Connect("Server = " + host + ";Port=" + port + ";"+
              " Namespace=" + nmspace + ";"+
              " User ID = " + username + ";"+
              " Password = " + password + ";"+
              " Pooling=false;" +
              " LogFile="+ log + ";");
        }
        /// <summary>
        /// Connects to a remote XEP event store with authorization.
        /// </summary>
        /// <param name="host">Network host name/IP address of server.</param>
        /// <param name="port">TCP port to connect to.</param>
        /// <param name="nmspace">Server namespace (need not exist, will be created if it does not).</param>
        /// <param name="username">Username for login.</param>
        /// <param name="password">Password for login.</param>
        /// <exception cref="XEPException">Thrown when the login failed.</exception>
        public void Connect(String host, int port, String nmspace, String username,
          String password)
        {
            validateStringParameter(host, "host");
            if (host.ToUpper().Equals("SPCHOST"))
            {
                throw new XEPException("This flavor of connect is for TCP/IP connections only. Use the alternate overloading for local connections.");
            }
            validateStringParameter(nmspace, "namespace");

            Connect("Server = " + host + ";Port=" + port + ";" +
              " Namespace=" + nmspace + ";" +
              " User ID = " + username + ";" +
              " Password = " + password + ";" +
              " Pooling=false;");
        }

        /// <summary>
        /// Connects to a XEP event store using an ADO.NET connection string.
        /// </summary>
        /// <param name="connString">Specifies the connection to a local or remote database.</param>
        /// <exception cref="XEPException">Thrown when the login failed.</exception>
        public void Connect(String connString)
        {
            // The shared buffer is set up before the connection opens, so it is ready before any
            // server call is made.
            Util.initBuffer(DEFAULT_BUFFER_SIZE);

            adoNETConnection = new InterSystems.Data.IRISClient.IRISADOConnection();
            adoNETConnection.ConnectionString = connString;
            adoNETConnection.Open();

            // A server below protocol version 61 is refused after the connection has been opened.
            // In that case closed remains true and no server I/O object is created.
            if (adoNETConnection.ConnectionInfo.protocolVersion < XEP_REQUIRED_PROTOCOL_VERSION)
            {
                throw new XEPException(XEPMessage.XEP_CONNECTION_SERVER_VERSION_NOT_SUPPORTED);
            }

            server = CreateServerIo();

            // The persister counts as open only after the protocol check and the creation of
            // server I/O have both succeeded.
            this.closed = false;
        }

        /// <summary>
        /// Closes the connection to the XEP event store.
        /// Make sure your XEP schemas are up to date before using your application!
        /// </summary>
        public void Close()
        {
            // Calling Close again is a no-op.
            if (closed)
            {
                return;
            }

            if (this.adoNETConnection != null)
            {
                this.adoNETConnection.Close();
            }

            this.closed = true;
        }

        /// <summary>
        /// Returns true if the server is capable of Direct Load, false if not.
        /// </summary>
        /// <returns>An indication of whether the server is capable of Direct Load.</returns>
        /// <exception cref="XEPException">Thrown on error.</exception>
        public bool? IsDirectLoadAuthorized()
        {
            IRIS iris = GetIRIS();

            // Ensure use of backwards-compatible call if the new resource doesn't exist
            try
            {
                // If the resource check itself throws, the exception is swallowed. The method then
                // falls back to checking use permission on the older %Service_Native resource.
                if (iris.ClassMethodBool("%SYSTEM.Security", "ResourceExists", "%Service_DirectLoad") == true)
                {
                    // New resource exists; use it to check
                    return iris.ClassMethodBool("%SYSTEM.Security", "Check","%Service_DirectLoad", "U");
                }
            }
            catch (Exception) { } // fall through to old resource check


            return iris.ClassMethodBool("%SYSTEM.Security", "Check", "%Service_Native", "U");
        }

        /// <summary>
        /// Returns a dynamic event for the specified class on the server.
        /// No persistent class on the client is necessary.
        /// <para/>
        /// To write/read individual fields, see the <see cref="InterSystems.XEP.Event"/> 
        /// class and Write*/Read* methods of the <see cref="EventPersister"/> class.
        /// <para/>
        /// Since no persistent class is available, methods such as New and Save are
        /// not available either.
        /// </summary>
        /// <param name="className">Full name of class associated with event.</param>
        /// <returns>An event; must not be null.</returns>
        public Event GetEvent(String className)
        {
            // An index mode of -1 is the default for dynamic events. It is any non-zero mode, so
            // classes with indices get index option 2.
            return GetEvent(className, Event.INDEX_MODE_DEFAULT); // specify "is Default" to compiler
        }

        /// <summary>
        /// Returns a dynamic event for the specified class on the server,
        /// using the given index mode for writes.
        /// </summary>
        /// <param name="className">Full name of class associated with event.</param>
        /// <param name="indexMode">Index mode used when writing through the event.</param>
        /// <returns>An event; must not be null.</returns>
        public Event GetEvent(String className, int indexMode)
        {
            this.checkIfClosed();
            validateStringParameter(className, "class name");
            // The schema is looked up from the class name on each call, and the event is bound to
            // this persister.
            return new Event(schemas.GetPersistentSchema(className), indexMode, this, className);
        }

        internal static Type loadClass(string className)
        {
            // Deal with both full typename (namespace.class[+innerclass]) and
            // assemblyQualifiedName (namespace.class[+innerclass], [+assemblyname,...])
            // and all valid variations in both.

            Type t = Type.GetType(className);
            if (t != null)
            {
                return t;
            }

            // In absence of version# or full strongname, give it a chance by loading
            // directly from a suitable assembly, if any.

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();

            // Type.GetType without an assembly-qualified name searches only the calling assembly
            // and mscorlib. Scanning every loaded assembly finds types from other assemblies that
            // are already loaded.
            foreach (Assembly assembly in assemblies)
            {
                t = assembly.GetType(className);
                if (t != null)
                {
                    return t;
                }
            }

            // As a last resort, translate reverse recursive class references into the .NET representation:
            // Outer.Inner -> Outer+Inner
            // Also, just in case they specified the whole destination class name:
            // My.Outer.Inner -> Outer+Inner (assumes no nested namespaces)

            int lastDot = className.LastIndexOf('.');

            // A name without any dot cannot be a nested type, so no further lookup is attempted.
            if (lastDot == -1)
            {
                throw new Exception("Class not found: " + className);
            }

            // Only the last dot is turned into '+', so "Outer.Inner" becomes "Outer+Inner" and
            // "My.Outer.Inner" becomes "My.Outer+Inner". The lookup is then retried in every
            // loaded assembly.
            className = className.Substring(0, lastDot) + "+" + className.Substring(lastDot + 1, className.Length - (lastDot+1));

            foreach (Assembly assembly in assemblies)
            {
                t = assembly.GetType(className);
                if (t != null)
                {
                    return t;
                }
            }

            throw new Exception("Class not found: " + className);
        }

        /// <summary>
        /// Returns the schema object for the given schema name.
        /// </summary>
        /// <param name="schemaName">a schema name</param>
        /// <returns>a schema object or null when the name is unknown</returns>
        public AbstractSchema GetSchema(String schemaName)
        {
            return schemas.GetSchema(schemaName);
        }

        /// <summary>
        /// Returns the compressed description of a schema as a string.
        /// </summary>
        /// <param name="name">A schema name.</param>
        /// <returns>A JSON string representing the schema.</returns>
        public String GetSchemaJSON(String name)
        {
            return this.server.FunctionString("GetSchema", name);
        }

        /// <summary>
        /// Returns the compressed description of a class schema as a string.
        /// </summary>
        /// <param name="name">A class name.</param>
        /// <returns>A JSON string representing the schema.</returns>
        public String GetSchemaForClassJSON(String name)
        {
            return this.server.GetIris().ClassMethodString(SERVER_SCHEMA_MANAGER, "getSchemaForClass", name);
        }

        /// <summary>
        /// Returns the compressed description of a schema as a string.
        /// </summary>
        /// <param name="name">A schema name.</param>
        /// <returns>A JSON string representing the schema.</returns>
        public String GetSchemaRecordJSON(String name)
        {
            return this.server.FunctionString("GetRecordMetadata", name);
        }


        private void checkIfClosed()
        {
            if (closed)
            {
                throw new XEPException("Not connected.");
            }
        }

        internal IRISListReader getList(byte[] byteArray)
        {
            return new IRISListReader(byteArray, byteArray.Length, adoNETConnection.ConnectionInfo.serverLocale);
        }

        /// <summary>
        /// Builders are pooled in a stack to reuse their buffers across writes. A new builder with
        /// an initial capacity of 100000 is created only when the pool is empty. The lock lets
        /// several threads share the pool.
        /// </summary>
        internal IRISListBuilder getList()
        {
            lock (vListQueue)
            {
                return vListQueue.Count == 0 ?
                  new IRISListBuilder(100000, adoNETConnection.ConnectionInfo.serverLocale, adoNETConnection.ConnectionInfo.compactDoubleEnabled) :
                  vListQueue.Pop();
            }
        }

        /// <summary>
        /// The list is cleared before it is pushed, so every builder popped from the pool starts
        /// empty. Callers must not use a builder after recycling it.
        /// </summary>
        internal void recycleList(IRISListBuilder vList)
        {
            lock (vListQueue)
            {
                vList.clearList();
                vListQueue.Push(vList);
            }
        }

        /// <summary>
        /// Imports schemas for all classes in a DLL file
        /// or for a specific class specified by its fully qualified name, including the namespace.
        /// The argument is case sensitive when specifying a class name.
        /// For DLLs, if <c>IDENT^PACKAGE</c> causes a suffix to be
        /// appended to a .NET class name, supply the modified class name.
        /// </summary>
        /// <param name="classOrDLLName">Fully qualified name of a .NET class or path to a DLL file.</param>
        /// <returns>List of new and modified schemas that were compiled or interpreted.</returns>
        public String[] ImportSchema(String classOrDLLName)
        {
            validateStringParameter(classOrDLLName, "class or DLL file name");
            return ImportSchema(loadClasses(getClassesFromDLL(classOrDLLName)), true);
        }

        /// <summary>
        /// Imports the full schemas for all classes in a DLL file
        /// or for a specific class specified by its fully qualified name,
        /// including the namespace. The argument is case sensitive when
        /// specifying a class name.
        /// Full schemas are imported including all elements, regardless
        /// of whether you are using flat or full mode by default. Full
        /// schemas are required to access the class through SQL.
        /// <para/>
        /// For DLLs, if <c>IDENT^PACKAGE</c> causes a suffix to be
        /// appended to a .NET class name, supply the modified class name.
        /// </summary>
        /// <param name="classOrDLLName">Fully qualified name of a .NET class or path to a DLL file.</param>
        /// <returns>List of new and modified schemas that were compiled or interpreted.</returns>
        public String[] ImportSchemaFull(String classOrDLLName)
        {
            validateStringParameter(classOrDLLName, "class or DLL file name");
            return ImportSchema(loadClasses(getClassesFromDLL(classOrDLLName)), false);
        }

        /// <summary>
        /// Imports the full schema for the given classes, including
        /// non-flattened collections of objects.
        /// This method will trigger compilation on the server side if there
        /// are any new or out-of-date schemas.
        /// </summary>
        /// <param name="classNames">Fully qualified names of .NET classes.</param>
        /// <returns>List of new and modified schemas that were compiled or interpreted.</returns>
        public String[] ImportSchemaFull(String[] classNames)
        {
            return ImportSchema(loadClasses(classNames), false);
        }

        /// <summary>
        /// Imports a flat schemas for the given classes. This is faster than importing
        /// full schemas, but schemas imported in this mode are not capable of storing
        /// collections of objects (attemps to store such collections cause errors).
        /// Simple data types and collections of simple data types can be imported in
        /// full. Import full schemas to store collections of objects in XEP.
        /// <para/>
        /// This method will trigger compilation on the server side if there
        /// are any new or out-of-date schemas.
        /// </summary>
        /// <param name="classNames">names of classes to import.</param>
        /// <returns>list of new and modified schemas that were compiled or interpreted
        /// </returns>
        public String[] ImportSchema(String[] classNames)
        {
            return ImportSchema(loadClasses(classNames), true);
        }

        /// <summary>
        /// Removes all data entries for a given class.
        /// </summary>
        /// <param name="className">Fully qualified name of class in XEP store.</param>
        public void DeleteExtent(String className)
        {
            this.checkIfClosed();
            validateStringParameter(className, "class name");
            this.server.CallApiXEP("DeleteExtent", className);
        }

        /// <summary>
        /// Removes class schema and all data entries. All subclasses must already be deleted.
        /// </summary>
        /// <param name="className">Fully qualified name of class to delete.</param>
        public void DeleteClass(String className)
        {
            this.checkIfClosed();
            validateStringParameter(className, "class name");
            this.server.CallApiXEP("DeleteClass", className);
        }

        /// <summary>
        /// Starts a new transaction. The driver supports up to 255 levels of nested
        /// transactions.
        /// </summary>
        /// <exception cref="XEPException">Thrown when called on a closed connection.</exception>
        public void StartTransaction()
        {
            this.checkIfClosed();
            // Each call replaces the stored transaction with the one returned by BeginTransaction.
            // Commit and Rollback act only on the most recent one.
            this.transaction = this.adoNETConnection.BeginTransaction();
        }

        /// <summary>
        /// Commits changes to disk.
        /// </summary>
        /// <exception cref="XEPException">Thrown when called on a closed connection or without
        /// first calling <see cref="EventPersister.StartTransaction"/>.</exception>
        public void Commit()
        {
            this.checkIfClosed();

            // Without a prior StartTransaction there is nothing to commit, so a clear error is
            // raised instead of a null dereference.
            if (this.transaction == null)
            {
                throw new XEPException("Cannot commit - transaction not started.");
            }

            this.transaction.Commit();
        }

        /// <summary>
        /// Rolls back data modifications.
        /// </summary>
        /// <exception cref="XEPException">Thrown when called on a closed connection or without
        /// first calling <see cref="EventPersister.StartTransaction"/>.</exception>
        public void Rollback()
        {
            this.checkIfClosed();

            if (this.transaction == null)
            {
                throw new XEPException("Cannot rollback - transaction not started.");
            }

            this.transaction.Rollback();
        }

        /// <summary>
        /// This method is unsupported and has no effect on the transaction.
        /// </summary>
        /// The underlying driver does not support recursive transactions and thus
        /// don't support partial rollbacks. Attempts to use this method will result
        /// in an Exception.
        /// <param name="level">
        /// Transaction level to roll back. Level 0 is before any transaction is active.
        /// Must be smaller than or equal to the level returned by getTransactionLevel().
        /// </param>
        public void Rollback(int level)
        {
            // The connection check runs first, so a closed persister reports "Not connected."
            // before the not-supported error.
            this.checkIfClosed();
            throw new NotSupportedException("Not supported.");
        }

        /// <summary>
        /// This method is unsupported and has no effect on the transaction.
        /// </summary>
        /// The underlying driver does not support recursive transactions. Attempts to
        /// use this method will result in an Exception.
        ///
        /// <returns>
        /// nesting depth of current transaction.
        /// 0 if no transaction is active, 1 if one transaction is active,
        /// 2 if two transactions are active, and so on.
        /// </returns>
        public int GetTransactionLevel()
        {
            this.checkIfClosed();
            throw new NotSupportedException("Not supported.");
        }

        /// <summary>
        /// Returns true if the given schema is up-to-date. A schema is out of date if the
        /// given class has changed on the client since the schema was generated or
        /// the schema is not known in this XEP event store. Always check whether schemas
        /// are out of date before opening a XEP event store, and import schemas if they
        /// are not up-to-date.
        /// </summary>
        /// <param name="schemaName">fully qualified schema name</param>
        /// <param name="timestamp">Time stamp representing a class build.</param>
        /// <returns>True if the given schema is up-to-date, false otherwise.</returns>
        public bool isSchemaUpToDate(String schemaName, String timestamp)
        {
            lock (this)
            {
                // The server answers through a boolean class method, and the nullable result is
                // unwrapped directly.
                bool? found = this.server.GetIris().ClassMethodBool(SERVER_SCHEMA_MANAGER, "isSchemaUpToDate", schemaName, timestamp);
                // no exception means no result mismatch, just return unboxed bool
                return found.Value;
            }
        }

        /// <summary>
        /// Returns true if the given schema is up-to-date. A schema is out of date if the
        /// given class has changed on the client since the schema was generated or
        /// the schema is not known in this XEP event store. Always check whether schemas
        /// are out of date before opening a XEP event store, and import schemas if they
        /// are not up-to-date.
        /// </summary>
        /// <param name="schemaName">fully qualified schema name</param>
        /// <returns>True if the given schema is up-to-date, false otherwise.</returns>
        public bool isSchemaRuntimeUpToDate(String schemaName)
        {
            lock (this)
            {
                bool? found = this.server.GetIris().ClassMethodBool(SERVER_SCHEMA_MANAGER, "isRuntimeUpToDate", schemaName);
                // no exception means no result mismatch, just return unboxed bool
                return found.Value;
            }
        }

        private Type[] loadClasses(String[] classNames)
        {
            Type[] result = new Type[classNames.Length];

            for (int i = 0; i < classNames.Length; ++i)
            {
                result[i] = loadClass(classNames[i]);
            }

            return result;
        }

        // True if the given type doesn't need to be imported.
        private static bool skipImport(Type type, bool flatMode)
        {
            if (flatMode && type.IsInterface)
            {
                return true;
            }
            else if (typeof(InterfaceResolver).IsAssignableFrom(type))
            {
                return true;
            }
            return false;
        }

        // Generates schemas for the given classes and the classes they depend on,
        // compiles them on the server and returns the names of the generated schemas.
        private String[] ImportSchema(Type[] classes, bool flat)
        {
            this.checkIfClosed();
            // Schema import needs at least one class. A null or empty array is rejected before the
            // lock is taken.
            if (classes == null || classes.Length == 0)
            {
                throw new XEPException("Invalid argument: " + classes);
            }

            // The whole generate-and-compile sequence runs under the persister's lock. Concurrent
            // imports on this instance are serialized and share one lazily created Generator.
            lock (this) // Don't allow other clients to compile while we're inside
            {
                // Create a generator if there isn't one.
                if (generator == null)
                {
                    generator = new Generator(this);
                }

                // Set import mode (flat/full), may change during call.
                generator.setImportMode(flat);

                var fullClassNames = new List<String>();

                // The generator expands the requested classes with the classes they depend on and
                // orders them. Schemas are then generated in that order and compiled together in
                // one call.
                foreach (Type type in generator.ExpandAndOrderClassImportList(classes, flat))
                {
                    // In flat mode interfaces are not imported, and resolver implementations are
                    // never imported.
                    if (skipImport(type, flat)) continue;

                    fullClassNames.AddRange(generator.generate(type.FullName, type));
                }

                generator.compile(fullClassNames);
                return fullClassNames.ToArray();
            }
        }

        private String[] getClassesFromDLL(String classOrDLLName)
        {
            String[] classNames = { classOrDLLName };
            // Only a name ending in ".dll", in any letter case, is loaded as an assembly, and then
            // all of its public types are imported. Any other string is treated as a single class
            // name.
            if (classOrDLLName.ToUpper().EndsWith(".DLL"))
            {
                System.Type[] types = System.Reflection.Assembly.LoadFrom(classOrDLLName).GetExportedTypes();
                // An assembly with no exported types is an error rather than an import of nothing.
                if (types.Length == 0)
                {
                    throw new XEPException("No publicly accessible classes found in DLL: " + classOrDLLName);
                }
                classNames = new String[types.Length];
                for (int i = 0; i < types.Length; ++i)
                {
                    classNames[i] = types[i].FullName;
                }
            }
            return classNames;
        }

        // Checks whether the class has an empty extent.
        internal bool isExtentEmpty(String className)
        {
            lock (this)
            {
                // Any answer from the server other than "0" is treated as an empty extent.
                return !(this.server.FunctionString("IsExtentEmpty", className)).Equals(
                  "0");
            }
        }

        internal IRISListReader getData(PersistentSchema schema, long id)
        {
            // A schema with exactly one serial map that is final is read directly from its global
            // node. Every other schema goes through the server's getObjectUM function, which
            // assembles the object there. A missing node yields null rather than an exception.
            if (schema.serialMaps.Length == 1 && schema.isFinal)
            {
                byte[] b_res = this.server.GetBytes(schema.globalName, id);
                if (b_res != null)
                    return getList(b_res);
                return null;
            }
            else
            {
                byte[] b_rslt = this.server.FunctionBytes("getObjectUM", schema.globalName, id);
                if (b_rslt != null)
                    return getList(b_rslt);
                return null;
            }
        }

        internal IRISListReader getData(PersistentSchema schema, String[] id)
        {
            if (schema.serialMaps.Length == 1 && schema.isFinal)
            {
                try
                {
                    byte[] b_res = this.server.GetBytes(schema.globalName, id);
                    
                    if (b_res != null)
                        return getList(b_res);
                    return null;
                }
                catch (Exception e)
                {
                    throw new XEPException(e.Message);
                }
            }
            else
            {
                // The server function takes the global name followed by each id subscript as
                // separate arguments. For ids {"A","7"} the call arguments become {globalName,
                // "A", "7"}.
                String[] globalAndSubs = new String[id.Length + 1];
                globalAndSubs[0] = schema.globalName;
                int index = 0;
                foreach (String sub in id) // Copy ref pointers manually
                    globalAndSubs[++index] = sub;
                byte[] b_rslt = this.server.FunctionBytes("getObjectUM", globalAndSubs);
                if (b_rslt != null)
                    return getList(b_rslt);
                return null;
            }

        }

        /// <summary>
        /// A null id array is rejected up front, because a class without id keys cannot be looked
        /// up. Any failure in the server call is reported as XEPException with the original
        /// message.
        /// </summary>
        internal bool exists(PersistentSchema schema, Object[] ids)
        {
            if (ids == null)
            {
                throw new System.NullReferenceException("Class " + schema.name.getFull() + " has no id keys");
            }

            try
            {
                IRIS iris = this.GetIRIS();
                int r = iris.IsDefined(schema.globalName, ids);
                // IsDefined returns zero when the node does not exist. Any positive value counts
                // as existing, including a node that has only subnodes.
                return (r > 0);
            }
            catch (Exception exc)
            {
                throw new XEPException(exc.Message);
            }
        }

        // internal - called from PersistentSchema because composite ids need
        // special handling.
        internal Object readObject(PersistentSchema schema, String id)
        {
            // A composite id arrives as one string with parts joined by "||". For example, "A||7"
            // becomes {"A", "7"}. A string with no "||" yields a one-element array.
            String[] ids = System.Text.RegularExpressions.Regex.Split(id, "\\|\\|");
            return schema.readObject(getData(schema, ids), this, ids);
        }

        internal Object readObject(PersistentSchema schema, String[] id)
        {
            return schema.readObject(getData(schema, id), this, id);
        }

        internal Object readObject(PersistentSchema schema, long id)
        {
            return schema.readObject(getData(schema, id), this, id);
        }

        /// <summary>
        /// Wait for indexing to complete. Until indexing completes, an indexed query
        /// may not return all the records that it should since some updates would
        /// only be applied to the index when the indexing completes.
        /// </summary>
        /// <param name="className">Class that needs indexing completed.</param>
        /// <returns>True if indexing is completed for given class.</returns>
        public bool waitForIndexing(String className)
        {
            // The server call throws XEPException on failure, so reaching the return means
            // indexing finished.
            this.server.CallApiXEP("WaitForIndexing", className);
            return true;
        }

        // Writes the given object represented by a string array in dynamic mode --
        // using the given schema.
        internal void writeDynamicObject(Object[] obj, PersistentSchema schema, int indexMode)
        {
            IRISListBuilder vList = getList();
            schema.Write(obj, vList, this, false);
            this.persistObject(vList, false, schema, indexMode);
            recycleList(vList);
        }

        // Writes the given object represented by an array of string arrays
        // in dynamic mode -- using the given schema.
        internal void writeDynamicArray(Object[] objects, PersistentSchema schema, int indexMode)
        {
            // The whole array is written as one inclusive range, from 0 to Length - 1.
            writeObject(objects, schema, indexMode, 0, objects.Length - 1);
        }

        // Updates the entire object.
        internal void updateObject(String id, Object obj, PersistentSchema schema)
        {
            IRISListBuilder vList = getList();
            schema.Write(obj, vList, this, false);
            // Updates always request the persister function with mode 2. A key is sent only for
            // key-based schemas whose function starts with 'U'. Otherwise 0 tells the server the
            // object is addressed by id alone.
            char[] pFunction = schema.getPersisterFunction(false, Event.INDEX_MODE_IMMEDIATE); // updates are always full
            int keyType_YN_0_5 = 0;
            if (pFunction[0] == 'U')
            {
                keyType_YN_0_5 = schema.keyDegree;
            }
            server.CallApiXEP("UpdateObject", id, vList.GetData(), schema.serverClassname, keyType_YN_0_5, schema.nodeCount);
            recycleList(vList);
        }

        // Writes the given object.
        internal void writeObject(Object obj, PersistentSchema schema, int indexMode)
        {
            IRISListBuilder vList = getList();
            schema.Write(obj, vList, this, false);
            this.persistObject(vList, false, schema, indexMode);
            recycleList(vList);
        }

        // Writes an array of objects. All of the objects must be of the same type
        // corresponding to the given schema.
        internal long[] writeObject(Object[] objs, PersistentSchema schema, int indexMode)
        {
            long[] ids = new long[objs.Length];
            writeObject(objs, schema, indexMode, 0, objs.Length - 1);
            return ids;
        }

        internal void writeObject(Object[] objs, PersistentSchema schema, int indexMode, int start, int end)
        {
            IRISListBuilder tmpList = getList();
            try
            {
                // Two-part strategy to avoid stack overflows in $LB:
                // create main buffer (unbounded size, "buffer")
                // start new empty temp buffer, if it goes over buffer size limit, clear it
                // and append main buffer (main. append temp) to main buffer.

                String persisterFunction = new String(schema.getPersisterFunction(false, indexMode));

                // The "SSND" persister function streams objects one at a time into a server-side
                // buffer instead of building one large list on the client. The start call takes
                // the global name, the index option and a buffer argument, and the finish call
                // must receive the exact number of objects buffered.
                if (("SSND".Equals(persisterFunction)))
                {
                    int indexOpt = this.getIndexOption(schema, indexMode);
                    IRIS iris = this.GetIRIS();
                    iris.xepSSNDStart(schema.globalName, indexOpt, 32000);
                    
                    int numObj = 0;

                    for (int i = start; i <= end; i++)
                    {
                        schema.Write(objs[i], tmpList, this, false);

                        try
                        {
                            iris.xepSSNDBufferObject(tmpList);
                            // tmpList must be emptied after each object. Otherwise the next Write
                            // would append to the previous object's bytes.
                            tmpList.clearList();
                            ++numObj;
                        }
                        catch (Exception)
                        {
                            throw new XEPException(XEPMessage.XEP_BUFFER_APPEND_ERROR);
                        }
                    }
                    // This is reached only if every object was buffered. An exception inside the
                    // loop skips the finish call.
                    iris.xepSSNDFinish(numObj);
                }
                else
                {
                    IRISListBuilder vList = getList();
                    try
                    {
                        int numArrayElements = 0;
                        // For once, we do a change of style and skip 'this' in unqualified calls
                        for (int i = start; i <= end; i++)
                        {
                            schema.Write(objs[i], tmpList, this);
                            // A batch is flushed before appending the next object whenever the
                            // combined length would exceed MAX_BUFFER_SIZE, so each server call
                            // carries at most that many bytes plus one object. For example, with
                            // 499,000 bytes buffered and a 2,000-byte object, the buffered list is
                            // sent first and the object starts a fresh batch.
                            if (vList.GetLength() + tmpList.GetLength() > MAX_BUFFER_SIZE)
                            {
                                // The flush sends only the objects already appended. The current
                                // object stays in tmpList and is appended to the emptied vList
                                // just below, so nothing is lost or sent twice.
                                persistObject(vList, true, schema, indexMode);
                                numArrayElements = 0;
                                vList.clearList();
                            }

                            try
                            {
                                vList.append(tmpList);
                                tmpList.clearList();
                                ++numArrayElements;
                            }
                            catch (Exception)
                            {
                                throw new XEPException(XEPMessage.XEP_BUFFER_APPEND_ERROR);
                            }

                        } // END for each object
                        // Store rest of the array.
                        if (numArrayElements > 0)
                        {
                            persistObject(vList, true, schema, indexMode);
                        }
                    }
                    catch (Exception e)
                    {
                        throw new XEPException(e.Message);
                    }
                    finally
                    {
                        // The batch list is recycled here even if a flush failed. recycleList
                        // clears it first, so partial data cannot leak into the next user of the
                        // pooled list.
                        recycleList(vList);
                    }
                }
            }
            catch (XEPException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new XEPException(e.Message);
            }
            finally
            {
                // tmpList goes back to the pool on every exit path, including failures. A list
                // taken with getList should always be returned with recycleList.
                recycleList(tmpList);
            }
        }

        // Writes the given list to the XEP event store using the
        // given indexing strategy.
        private void persistObject(IRISListBuilder vList, bool isArray, PersistentSchema schema, int indexMode)
        {
            int indexOpt = this.getIndexOption(schema, indexMode);

            char[] pFunction = schema.getPersisterFunction(false, indexMode);
            String persisterFunction = new String(pFunction);
            String tag = "write" + (isArray ? "Array" : "Object") + persisterFunction;

            // Persister functions starting with 'S' store by a system-assigned id. Any other
            // prefix writes by key and carries the schema's key degree. The server tag combines
            // "write", "Array" or "Object", and the persister function, so for a batch with
            // function "SSND" the tag is "writeArraySSND".
            if (pFunction[0] == 'S')
            {
                // Index options 0 and 1 address the data global directly. Option 2 passes the
                // server class name instead, so the server can maintain the indices itself.
                if (indexOpt < 2)
                {
                    if ("SSND".Equals(persisterFunction))
                    {
                        this.server.GetIris().xepSSND(vList.GetData(), schema.globalName, indexOpt);
                    }
                    else if (schema.nodeCount == 1)
                    {
                        this.server.CallApiVoid(tag, vList.GetData(), schema.globalName, indexOpt);
                    }
                    else
                    {
                        this.server.CallApiVoid(tag, vList.GetData(), schema.globalName, schema.nodeCount, indexOpt);
                    }
                }
                else if (schema.nodeCount == 1)
                {
                    this.server.CallApiVoid(tag, vList.GetData(), schema.serverClassname, indexOpt);
                }
                else
                {
                    this.server.CallApiVoid(tag, vList.GetData(), schema.serverClassname, schema.nodeCount, indexOpt);
                }
            }
            else
            {
                // Map key
                this.persistObjectKey(vList, schema, tag, indexOpt);
            }
        }

        private void persistObjectKey(IRISListBuilder vList, PersistentSchema schema, String persisterFunction, int indexOpt)
        {
            // Only index option 0 writes straight to the global. Options 1 and 2 both pass the
            // server class name.
            if (indexOpt == 0)
            {
                if (schema.nodeCount == 1)
                {
                    this.server.CallApiVoid(persisterFunction, vList.GetData(), schema.globalName, schema.keyDegree, indexOpt);
                }
                else
                {
                    this.server.CallApiVoid(persisterFunction, vList.GetData(), schema.globalName, schema.keyDegree, schema.nodeCount, indexOpt);
                }
            }
            // Direct Load - two cases for transactions handled by %apiXEP
            else if (schema.nodeCount == 1)
            {
                this.server.CallApiVoid(persisterFunction, vList.GetData(), schema.serverClassname, schema.keyDegree, indexOpt);
            }
            else
            {
                this.server.CallApiVoid(persisterFunction, vList.GetData(), schema.serverClassname, schema.keyDegree, schema.nodeCount, indexOpt);
            }
        }

        /// <summary>
        /// Returns <c>true</c> if <c>SetFetchLevel(FETCH_LEVEL_DATATYPES_ONLY)</c> or 
        /// <c>SetFetchLevel(FETCH_LEVEL_NO_COLLECTIONS)</c> was set.
        /// </summary>
        /// <returns></returns>
        public bool SkipCollections()
        {
            // DATATYPES_ONLY skips collections, subobjects and arrays alike. Each other level
            // skips only its own kind.
            return (this.fetchLevel == FETCH_LEVEL_DATATYPES_ONLY) || (this.fetchLevel == FETCH_LEVEL_NO_COLLECTIONS);
        }

        /// <summary>
        /// Returns <c>true</c> if <c>SetFetchLevel(FETCH_LEVEL_DATATYPES_ONLY)</c> or
        /// <c>SetFetchLevel(FETCH_LEVEL_NO_OBJECT_TYPES)</c> was set.
        /// </summary>
        /// <returns></returns>
        public bool SkipObjects()
        {
            return (this.fetchLevel == FETCH_LEVEL_DATATYPES_ONLY) || (this.fetchLevel == FETCH_LEVEL_NO_OBJECT_TYPES);
        }

        /// <summary>
        /// Returns <c>true</c> if <c>SetFetchLevel(FETCH_LEVEL_DATATYPES_ONLY)</c> or
        /// <c>SetFetchLevel(FETCH_LEVEL_NO_ARRAY_TYPES)</c> was set.
        /// </summary>
        /// <returns></returns>
        public bool SkipArrays()
        {
            return (this.fetchLevel == FETCH_LEVEL_DATATYPES_ONLY) || (this.fetchLevel == FETCH_LEVEL_NO_ARRAY_TYPES);
        }

        // Used by various methods to check for null, empty argument
        // descriptions.
        internal static void validateStringParameter(string parameter, string name)
        {
            // Both null and empty strings are rejected, and the argument name is included in the
            // error message.
            if (String.IsNullOrEmpty(parameter))
            {
                throw new XEPException("Invalid " + name + " argument: " + parameter);
            }
        }

        internal IRIS GetIRIS()
        {
            try
            {
                // A fresh IRIS object is created over the current connection on each call.
                // Creation failures are reported as XEPException.
                return InterSystems.Data.IRISClient.ADO.IRIS.CreateIRIS(this.adoNETConnection);
            }
            catch (Exception exc)
            {
                throw new XEPException(exc.Message);
            }
        }

        //
        // write helpers
        //
        internal int getIndexOption(PersistentSchema schema, int indexMode)
        {
            // Mapping from index mode to the option sent to the server: no indices gives 0
            // regardless of mode, mode 0 gives 1, and any other mode gives 2. For example, a class
            // with 3 indices written with mode -1 gets option 2.
            if (schema.indexCount == 0)
            {
                // Class has no indices, no point in specifying indexing strategy.
                return 0;
            }

            // Mode 0 is the only mode that maps to option 1, provided the class has indices.
            if (indexMode == Event.INDEX_MODE_DEFERRED)
            {
                return 1;
            }
            else
            {
                // Class has indices, index mode isn't "direct", probably not a sub-class instance.
                return 2;
            }
        }

        internal void SaveSchema(String classText)
        {
            // Class text is split into up to five 30000-character pieces, one per server argument,
            // with unused slots sent as empty strings. For example, a 65000-character text goes as
            // 30000, 30000 and 5000 characters. Text of 150000 characters or more is rejected.
            if (classText.Length < 30000)
            {
                this.server.CallApiXEP("SaveSchema", classText, "", "", "", "");
            }
            else if (classText.Length < 60000)
            {
                this.server.CallApiXEP("SaveSchema", classText.Substring(0, 30000), classText.Substring(30000), "", "", "");
            }
            else if (classText.Length < 90000)
            {
                this.server.CallApiXEP("SaveSchema", classText.Substring(0, 30000), classText.Substring(30000, 30000), classText.Substring(60000), "", "");
            }
            else if (classText.Length < 120000)
            {
                this.server.CallApiXEP("SaveSchema", classText.Substring(0, 30000), classText.Substring(30000, 30000), classText.Substring(60000, 30000), classText.Substring(90000), "");
            }
            else if (classText.Length < 150000)
            {
                this.server.CallApiXEP("SaveSchema", classText.Substring(0, 30000), classText.Substring(30000, 30000), classText.Substring(60000, 30000), classText.Substring(90000, 30000), classText.Substring(120000));
            }
            else
            {
                throw new XEPException("Class text too long.");
            }
        }

        internal ServerIo CreateServerIo()
        {
            IRIS iris = InterSystems.Data.IRISClient.ADO.IRIS.CreateIRIS(this.adoNETConnection);
            // Check whether %FOI.Server API exists
            bool? foiExists = iris.ClassMethodBool("%Dictionary.CompiledClass", "%ExistsId", EventPersister.FOI_SERVER_CLASS);
            
            // The server exposes its XEP calls either through the %FOI.Server class or through the
            // %apiXEP routine. The choice is made once per connection, and every later server call
            // goes through the object returned here.
            if (foiExists == true)
            {
                return new ServerFoi(iris);
            }
            return new ServerApi(iris);
        }

        internal void callApiXEP(string tag, params object[] args)
        {
            server.CallApiXEP(tag, args);
        }

        internal interface ServerIo
        {
            IRIS GetIris();
            void CallApiXEP(string tag, params Object[] args);
            void CallApiVoid(string tag, params Object[] args);
            bool? FunctionBoolean(string tag, params Object[] args);
            byte[] FunctionBytes(String tag, params Object[] args);
            long? FunctionLong(string tag, params Object[] args);
            string FunctionString(String tag, params Object[] args);
            byte[] GetBytes(string globalName, params object[] subscripts);
        }

        // Calls the server through the %apiXEP routine
        internal class ServerApi : ServerIo
        {
            private readonly InterSystems.Data.IRISClient.ADO.IRIS iris;

            public InterSystems.Data.IRISClient.ADO.IRIS GetIris()
            {
                return this.iris;
            }

            internal ServerApi(InterSystems.Data.IRISClient.ADO.IRIS iris)
            {
                this.iris = iris;
            }

            public void CallApiXEP(String tag, params Object[] args)
            {
                // A non-empty string returned by the server is an error message and becomes an
                // XEPException. An empty or null result means success.
                string result = this.iris.FunctionString(tag, "%apiXEP", args);
                if (!string.IsNullOrEmpty(result))
                {
                    throw new XEPException(result);
                }
            }

            public void CallApiVoid(String tag, params Object[] args)
            {
                this.iris.Procedure(tag, "%apiXEP", args);
            }

            public bool? FunctionBoolean(string tag, params object[] args)
            {
                return this.iris.FunctionBool(tag, "%apiXEP", args);
            }

            public byte[] FunctionBytes(String tag, params Object[] args)
            {
                return this.iris.FunctionBytes(tag, "%apiXEP", args);
            }

            public long? FunctionLong(string tag, params object[] args)
            {
                return this.iris.FunctionLong(tag, "%apiXEP", args);
            }

            public string FunctionString(String tag, params Object[] args)
            {
                return this.iris.FunctionString(tag, "%apiXEP", args);
            }

            public byte[] GetBytes(string globalName, params object[] subscripts)
            {
                return this.iris.GetBytes(globalName, subscripts);
            }
        }

        // Calls the server through class methods of %FOI.Server
        internal class ServerFoi : ServerIo
        {
            private readonly InterSystems.Data.IRISClient.ADO.IRIS iris;

            public InterSystems.Data.IRISClient.ADO.IRIS GetIris()
            {
                return this.iris;
            }

            public ServerFoi(InterSystems.Data.IRISClient.ADO.IRIS iris)
            {
                this.iris = iris;
            }

            public void CallApiXEP(String tag, params Object[] args)
            {
                // This follows the same convention as the routine path: a non-empty result is the
                // server's error text.
                String result = this.iris.ClassMethodString(EventPersister.FOI_SERVER_CLASS, tag, args);
                if (!string.IsNullOrEmpty(result))
                {
                    throw new XEPException(result);
                }
            }

            public void CallApiVoid(String tag, params Object[] args)
            {
                this.iris.ClassMethodVoid(EventPersister.FOI_SERVER_CLASS, tag, args);
            }

            public bool? FunctionBoolean(string tag, params object[] args)
            {
                return this.iris.ClassMethodBool(EventPersister.FOI_SERVER_CLASS, tag, args);
            }

            public byte[] FunctionBytes(String tag, params Object[] args)
            {
                return this.iris.ClassMethodBytes(EventPersister.FOI_SERVER_CLASS, tag, args);
            }

            public long? FunctionLong(string tag, params object[] args)
            {
                return this.iris.ClassMethodLong(EventPersister.FOI_SERVER_CLASS, tag, args);
            }

            public string FunctionString(String tag, params Object[] args)
            {
                return this.iris.ClassMethodString(EventPersister.FOI_SERVER_CLASS, tag, args);
            }

            public byte[] GetBytes(string globalName, params object[] subscripts)
            {
                return this.iris.GetBytes(globalName, subscripts);
            }
        }
    }
}
