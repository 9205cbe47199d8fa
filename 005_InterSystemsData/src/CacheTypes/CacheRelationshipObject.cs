using System;
using System.Collections;
using System.Collections.Generic;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
    /// <summary>
    /// Represents a Cache relationship which is a collection of remote objects. This object supports collection-oriented persistent 
    /// operations such as insert, remove, clear, find, etc.
    /// You must use this class when accessing objects in a relationship.
    /// </summary>
    public class CacheRelationshipObject : CacheObject, ICollection
    {
        /// <summary>
        /// Server method name used by GetCountImpl to fetch the member count.
        /// </summary>
        private const string CountString = "Count";
        /// <summary>
        /// Client collection of child proxies, keyed by oref string; when it is non-null this proxy
        /// owns its children and closes them on Remove, Clear and final Close.
        /// </summary>
        private Dictionary<string, ICacheObject> clientColn;
        /// <summary>
        /// Set once GetAllObjects has filled the client collection; from then on Count, Find and
        /// enumeration read only the client collection, and mutating calls throw
        /// NotSupportedException.
        /// </summary>
        private bool cachedMode;

        /// <summary>
        /// When set, newly created relationship proxies keep a client collection of their subobjects.
        /// </summary>
        public static bool OpenAllChildObjects;

        /// <summary>
        /// Indicates whether this CacheRelationshipObject owns its subobjects. If so, the methods Remove and RemoveAt, which actually remove
        /// objects from the relationship, will close the client proxy.
        /// </summary>
        public bool OwnsChildObjects
        {
            get { return (clientColn != null); }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        public CacheRelationshipObject()
        {
            // The static flag is read only at construction, so changing it later does not affect
            // proxies that already exist.
            if (OpenAllChildObjects)
                clientColn = new Dictionary<string, ICacheObject>();
        }

        /// <summary>
        /// This method makes a recursive call to populate proxies for all the objects owned by this object. This is
        /// only called by the method OpenAllObjects, which in turn is only called within CacheADOConnection.GetRelationship.
        /// </summary>
        /// <param name="reader"></param>
        ///
        internal void GetAllObjects(MsgReader reader)
        {
            // Set before the checks, so a proxy that fails them is still left in cached mode.
            cachedMode = true;

            // Cached mode needs the client collection, because Count, Find and enumeration read it
            // without going to the server.
            if (clientColn == null)
                throw new CacheUserErrorException("Recursive OpenAllObjects() expected the relationship object proxy to have the flag OpenAllChildObjects set to true");
            // Filling it twice would make Dictionary.Add throw on a duplicate key partway through,
            // with some children already added.
            if (clientColn.Count != 0)
                throw new CacheUserErrorException("Recursive OpenAllObjects() expected the proxy object to be empty");

            int num;
            // The message holds the element count, then for each element its key followed by the
            // object data that MsgOpenAllObjectsElem reads.
            reader.GetNextNotNull(out num);
            for (int i = 0; i < num; ++i)
            {
                string key;
                reader.GetNextNotNull(out key);
                ICacheObject obj = conn.MsgOpenAllObjectsElem();
                // In cached mode the dictionary key is the relationship key from the message, not
                // the oref, so ClearClientColn has to work out the oref key again.
                clientColn.Add(key, obj);
                if (obj != null)
                { // can be null in the case of a ref to a stream
                    string clientKey = GetClientKey(obj);
                    obj.AddPropertyOwner(this, clientKey);
                }
            }
        }

        /// <summary>
        /// Returns the key under which an object is held in the client collection.
        /// </summary>
        /// <param name="obj"></param>
        ///
        internal string GetClientKey(object obj)
        {
            // Keys are the decimal text of the proxy oref, so the same server object always maps
            // to one entry; a null or non-ICacheObject argument throws.
            return ((ICacheObject)obj).Oref.ToString();
        }

        /// <summary>
        /// This object must override this method so that it can clear the client collection
        /// </summary>
        /// <param name="useCache"></param>
        ///
        public override void Close(bool useCache)
        {
            // The client collection is cleared only when the last reference is released, so
            // closing a shared proxy early does not close children that other holders still use.
            if (clientColn != null && RefCount == 1)
                ClearClientColn();
            base.Close(useCache);
        }

        /// <summary>
        /// see CacheRelationship.GetNext. This method also adds an entry in the client collection, if the object exists in the server
        /// collection. If an entry already exists in the client collection, it closes the object returned by the server.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        internal ICacheObject GetNext(ref string key)
        {
            ICacheObject val = GetNextImpl(ref key);
            if (clientColn != null && val != null)
            {
                string clientKey = GetClientKey(val);
                // The server can return an oref that is already cached; in that case the extra
                // reference from this call is released, and the caller still gets that same proxy.
                if (!clientColn.ContainsKey(clientKey))
                {
                    clientColn.Add(clientKey, val);
                    val.AddPropertyOwner(this, clientKey);
                }
                else
                {
                    val.Close();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.GetNext
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        internal ICacheObject GetNextImpl(ref string key)
        {
            AssertIsConnected();

            ICacheObject val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tObject);
                    // The key is passed by reference; the server moves it to the next position and
                    // it is read back at index 0.
                    sig.Add(key, true);

                    conn.RunMethod(this, "GetNext", sig);

                    sig.Get(0, out key);
                    val = ((CacheObjReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    // Clear and PostProcessing run even when RunMethod throws, so the pooled
                    // signature and the connection state are reset for the next call; every server
                    // call below follows this pattern.
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.GetAt
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        internal ICacheObject GetAtImpl(string key)
        {
            AssertIsConnected();

            ICacheObject val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tObject);
                    sig.Add(key, false);

                    conn.RunMethod(this, "GetAt", sig);

                    val = ((CacheObjReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.GetCount
        /// </summary>
        /// <returns></returns>
        internal long? GetCount()
        {
            // Forwards to GetCountImpl, which asks the server for the count each time.
            CacheRelationshipObject tmpThis = this;
            return tmpThis.GetCountImpl();
        }

        /// <summary>
        /// see CacheRelationship.GetCount
        /// </summary>
        /// <returns></returns>
        internal long? GetCountImpl()
        {
            AssertIsConnected();

            long? val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tInt);

                    conn.RunMethod(this, CountString, sig);

                    val = ((CacheIntReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.UnSwizzleAt
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public CacheStatus UnSwizzleAt(string key)
        {

            // Mutating calls are refused in cached mode because the server would change while the
            // client collection would not.
            if (cachedMode)
                throw new NotSupportedException();

            if (clientColn != null)
            {
                // GetAtImpl has the side effect of swizzling the object into the cache. We need to remove the object
                // from the cache so that the next call to GetAt will cause a new object to get swizzled in
                ICacheObject val = GetAtImpl(key);
                if (val == null)
                    return new CacheStatus(conn);

                /*
                 * Now unswizzle the object at the server. This decrements the swizzle count for the object.
                 * If we find this object in the client cache ...
                 */
                string clientKey = GetClientKey(val);
                // Closing the proxy that GetAtImpl returned drops the reference that call added,
                // before the cached copy is looked up.
                val.Close();    // this causes the swizzle count for the object to be decremented
                // TryGetValue leaves val null if this oref was never cached, for example when
                // it was not reached through GetNext or Add.
                clientColn.TryGetValue(clientKey, out val);
                if (val != null)
                {
                    /*
                     * Remove the object from the client cache
                     */
                    val.RemovePropertyOwner(this, clientKey);
                    // The owner is removed before Close so that Close does not try to take the
                    // object out of this collection again.
                    val.Close();    // this causes the the object to be closed - effectively it has already been unswizzled by %UnSwizzleAt but more references to it exist in the client, we're just cleaning them up.
                    clientColn.Remove(clientKey);
                }
            }

            // The server unswizzle runs whether or not a client collection exists.
            return UnSwizzleAtImpl(key);
        }

        /// <summary>
        /// see CacheRelationship.UnSwizzleAt
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        internal CacheStatus UnSwizzleAtImpl(string key)
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);
                    sig.Add(key, false);

                    conn.RunMethod(this, "%UnSwizzleAt", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.RemoveAt
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public byte[] RemoveAt(string key)
        {
            if (cachedMode)
                throw new NotSupportedException();

            // A key that holds no object returns null and sends no Remove call to the server.
            ICacheObject val = GetAtImpl(key);
            if (val == null)
                return null;
            return Remove(val);
        }

        /// <summary>
        /// see CacheRelationship.AddObjectId
        /// </summary>
        /// <param name="objId"></param>
        /// <returns></returns>
        public CacheStatus AddObjectId(string objId)
        {
            if (cachedMode)
                throw new NotSupportedException();

            CacheStatus val = AddObjectIdImpl(objId);
            // Any successful return marks the relationship modified, even when the returned status
            // is an error.
            IsModified = true;
            return val;
        }

        /// <summary>
        /// see CacheRelationship.AddObjectId
        /// </summary>
        /// <param name="objId"></param>
        /// <returns></returns>
        internal CacheStatus AddObjectIdImpl(string objId)
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);
                    sig.Add(objId, false);

                    conn.RunMethod(this, "InsertObjectId", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.Add
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public CacheStatus Add(ICacheObject obj)
        {
            if (cachedMode)
                throw new NotSupportedException();

            if (obj == null)
                throw new CacheUserErrorException("Unexpected null argument.");

            string key = GetClientKey(obj);

            // An object that is already cached counts as already added: a new success status is
            // returned and Insert is not sent again.
            if (clientColn != null)
                if (clientColn.ContainsKey(key))
                    return new CacheStatus(conn);

            CacheStatus val = AddImpl(obj);

            if (clientColn != null)
            {
                // Cached only after the server Insert returns, so an exception from AddImpl leaves
                // the client collection unchanged.
                clientColn.Add(key, obj);
                obj.AddPropertyOwner(this, key);
                // The extra reference belongs to the collection and is released by the Close in
                // Remove or ClearClientColn.
                obj.AddRef();
            }

            IsModified = true;
            return val;
        }

        /// <summary>
        /// see CacheRelationship.Add
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        internal CacheStatus AddImpl(ICacheObject obj)
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);
                    sig.Add(obj, conn, null, false);

                    conn.RunMethod(this, "Insert", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.Remove
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public byte[] Remove(ICacheObject obj)
        {
            if (cachedMode)
                throw new NotSupportedException();

            if (obj == null)
                throw new CacheUserErrorException("Unexpected null argument.");

            byte[] val = RemoveImpl(obj);

            if (clientColn != null)
            {
                string key = GetClientKey(obj);
                // The owner is removed before Close, and Close runs only if this collection
                // actually held the object, so the caller's own reference is not released.
                obj.RemovePropertyOwner(this, key);
                if (clientColn.Remove(key))
                    obj.Close();
            }

            IsModified = true;
            return val;
        }

        /// <summary>
        /// see CacheRelationship.Remove
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        internal byte[] RemoveImpl(ICacheObject obj)
        {
            AssertIsConnected();

            byte[] val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tBinary);
                    sig.Add(obj, conn, null, false);

                    conn.RunMethod(this, "Remove", sig);

                    val = ((CacheBinaryReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Drains the collection one entry at a time instead of enumerating it, because Close can
        /// call back into this object and change the dictionary during the loop.
        /// </summary>
        internal void ClearClientColn()
        {
            while (clientColn.Count > 0)
            {
                Dictionary<string, ICacheObject>.Enumerator etor = clientColn.GetEnumerator();
                etor.MoveNext();
                KeyValuePair<string, ICacheObject> pair = etor.Current;
                // The entry is removed before Close, so a re-entrant removal cannot find it and
                // close it a second time.
                clientColn.Remove(pair.Key);

                // getting the 'clientKey' from the collection is slow - instead, just assume the client key 
                // and collection key are the same unless we're in cached mode.
                string clientKey = (cachedMode ? GetClientKey(pair.Value) : pair.Key);

                pair.Value.RemovePropertyOwner(this, clientKey);
                pair.Value.Close();
            }
        }
        /// <summary>
        /// see CacheRelationship.Clear
        /// </summary>
        public void Clear()
        {
            if (cachedMode)
                throw new NotSupportedException();

            // The client side is cleared first; if the server Clear then fails, the cache is
            // already empty.
            if (clientColn != null)
                ClearClientColn();

            ClearImpl();
            IsModified = true;
        }

        /// <summary>
        /// see CacheRelationship.Clear
        /// </summary>
        internal void ClearImpl()
        {
            AssertIsConnected();

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tVoid);

                    conn.RunMethod(this, "Clear", sig);
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
        }


        /// <summary>
        /// see CacheRelationship.Find
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public string Find(ICacheObject obj)
        {

            if (cachedMode)
            {
                // Compares references, so only the exact proxy instance stored in the cache is
                // found; an equal copy returns null.
                foreach (string key in clientColn.Keys)
                    if (clientColn[key] == obj)
                        return key;
                return null;
            }
            return FindImpl(obj);
        }

        /// <summary>
        /// see CacheRelationship.Find
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        internal string FindImpl(ICacheObject obj)
        {
            AssertIsConnected();

            string val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tString);
                    sig.Add(obj, conn, null, false);

                    conn.RunMethod(this, "FindOref", sig);

                    val = ((CacheStringReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.Find
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string Find(string id)
        {
            // Always asks the server, even in cached mode.
            return FindImpl(id);
        }

        /// <summary>
        /// see CacheRelationship.Find
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        internal string FindImpl(string id)
        {
            AssertIsConnected();

            string val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tString);
                    sig.Add(id, false);

                    conn.RunMethod(this, "FindObjectId", sig);

                    val = ((CacheStringReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// see CacheRelationship.Find
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        public string Find(byte[] oid)
        {
            return FindImpl(oid);
        }

        /// <summary>
        /// see CacheRelationship.Find
        /// </summary>
        /// <param name="oid"></param>
        /// <returns></returns>
        internal string FindImpl(byte[] oid)
        {
            AssertIsConnected();

            string val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tString);
                    sig.Add(oid, false);

                    conn.RunMethod(this, "FindObject", sig);

                    val = ((CacheStringReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        // ICollection methods

        /// <summary>
        /// Doesn't make sense in Cache - it's an enumeration with a non-ordinal key.
        /// </summary>
        /// <param name="array"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public void CopyTo(Array array, int index)
        {
            throw new NotSupportedException();
        }


        /// <summary>
        /// The count of the number of objects in the relationship.
        /// </summary>
        public int Count
        {
            get
            {
                // Outside cached mode each read is a server call; .Value throws if the server
                // returns a null count, and the cast to int truncates counts above int.MaxValue.
                if (cachedMode)
                    return clientColn.Count;
                else
                    return (int)GetCount().Value;
            }
        }

        /// <summary>
        /// See ICollection.SyncRoot
        /// </summary>
        public object SyncRoot { get { return this; } }

        /// <summary>
        /// See ICollection.IsSynchronized
        /// </summary>
        public bool IsSynchronized { get { return false; } }

        /// <summary>
        /// Returns an enumeration of keys
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // In cached mode enumeration yields the cached proxies, not keys, and makes no server
            // calls.
            if (cachedMode)
                return ((ICollection<ICacheObject>)clientColn.Values).GetEnumerator();
            else
                return new Enumerator(this);
        }

        public IEnumerator GetEnumerator()
        {
            if (cachedMode)
                return ((ICollection<ICacheObject>)clientColn.Values).GetEnumerator();
            else
                return new Enumerator(this);
        }

        /// <summary>
        /// Enumerator class for CacheRelationshipObject.
        /// </summary>
        public class Enumerator : IEnumerator, IDisposable
        {
            private CacheRelationshipObject coln;
            private string key;
            private bool atEnd = false;

            /// <summary>
            /// The enumerator will leave objects in the client swizzled unless UnSwizzle is set to true.
            /// In the case of a Relationship's subobject (aka OpenAllChildObjects), UnSwizzle defaults to true. In the case of
            /// a Relationship, it defaults to false. In this case, one can iterate through all objects in the Relationship, perform some operation,
            /// and then close them. If UnSwizzle is set to true in this case, the nodes become disconnected, and must be explicitly closed,
            /// even though closing the Relationship proxy will not actually cause these nodes to be closed.
            /// </summary>
            public bool UnSwizzle = false;
            private ICacheObject val;

            internal void CloseCurrent()
            {
                // Now we wish to close this object that we have opened. If it is a copy, then it has already been
                // closed. If it is a reference to the object, then it is in our list of objects, and we wish
                // not to close it.
                // So, check in our list of objects if it is there. if not, then close it. - Actually we can't 
                // directly close it because this close will try to remove the object from the list of
                // objects as well, and we may not have closed other versions of the objects we opened. So,
                // we need to become less object-oriented here, and just call the icacobject close method.
                if (val == null) return;

                // A disconnected element or collection is left alone, and val is kept in that
                // case.
                if (val.IsConnected && coln.IsConnected)
                {
                    // UnSwizzleAt throws NotSupportedException in cached mode, but cached mode
                    // enumerates the dictionary and never creates this enumerator.
                    if (UnSwizzle)
                    {
                        /*
                         * UnSwizzle the object. This will work whether or not the relationship exists on the client side.
                         */
                        coln.UnSwizzleAt(key);
                    }
                    // A collection that owns its children keeps the proxy open in its client
                    // collection; otherwise this enumerator held the only reference it opened.
                    if (!coln.OwnsChildObjects)
                    {
                        val.Close();
                    }
                    val = null;
                }
            }

            /// <summary>
            /// default constructor
            /// </summary>
            /// <param name="coln"></param>
            public Enumerator(CacheRelationshipObject coln)
            {
                this.coln = coln;
                // Set the UnSwizzle variable. Things are different within a client-side proxy than within a parent cache relationship
                if (coln.OwnsChildObjects)
                    UnSwizzle = false;
                else
                    UnSwizzle = true;

                Reset();
            }

            /// <summary>
            /// see IEnumerator.MoveNext
            /// </summary>
            /// <returns></returns>
            public bool MoveNext()
            {
                CloseCurrent();
                // we don't need to close an object from a relationship explicitly - one can write
                // enumerators as required. The Enum's Close method will get called by the
                // dispose method when it is called implicitly within a foreach expression.
                // Well, it will get called once unless you have nested foreach statements ...
                val = coln.GetNext(ref key);
                if (CacheADOConnection.IgnoreNull)
                    return key != "";  // key == "" means the end of the relationship (and key == null means the next node is null)
                else
                    return key != null;
            }

            /// <summary>
            /// see IEnumerator.Reset
            /// </summary>

            public void Reset()
            {
                CloseCurrent();
                // A null key makes the next GetNext start from the beginning of the relationship.
                key = null;
                atEnd = false;
            }

            /// <summary>
            /// see IEnumerator.Current
            /// </summary>

            public object Current
            {
                get
                {
                    // atEnd is only ever set to false, so this check never throws; at the end
                    // Current returns whatever GetNext returned last.
                    if (atEnd)
                        throw new InvalidOperationException("iterator is at the end of the collection");
                    return val;
                }
            }

            /// <summary>
            /// see IDisposable.Dispose
            /// </summary>
            public void Dispose() { Reset(); }

            /// <summary>
            /// The key for the object at the current enumerator position
            /// </summary>
            public string Key { get { return key; } }
        }
    }
}
