using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
    /// <summary> 
    /// CacheRelationshipObject is the client representation of a Cache Relationship object.
    /// It contains many CacheClass objects. It implements the ICollection interface directly or
    /// indirectly, supporting access, and element-wise removal.
    /// <para>
    /// You do not create CacheRelationshipObject directly. They are created as return values
    /// on method invocation, property access, or explicit OID open calls on objects 
    /// of appropriate type.
    /// </para>
    /// </summary> 
    public class CacheRelationshipObject : CacheObject , ICollection, INotifyCollectionChanged
    {
        /// <summary>
        /// Property name raised by OnCollectionReset and also the server method name used by
        /// GetCountImpl, so one rename changes both the change notification and the remote call.
        /// </summary>
        private const string CountString = "Count";

        // this client copy is maintained in one particular case only, namely when OpenAllChildObjects is set to true
        // when OpenAllChildObjects is false it is null
        // when OpenAllChildObjects is true the client copy contains mirror copies of the child objects
        private Dictionary<string, ICacheObject> clientColn = null;

        // this flag is set only by recursive calls of OpenCompleteObject()
        // cachedMode true means that we are working on the client copy, i.e. server is actually irrelevant
        private bool cachedMode = false;

        /// <summary>
        /// True exactly when the instance was built while OpenAllChildObjects was set; the
        /// enumerator uses this to decide who closes each child proxy.
        /// </summary>
        public bool OwnsChildObjects { get { return (clientColn != null); } }


        /// <summary>
        /// Read only in the constructor, so changing it affects relationship proxies created
        /// afterwards and never existing ones. Being static, it is shared by every connection in
        /// the process.
        /// </summary>
        public static bool OpenAllChildObjects = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CacheRelationshipObject()
        {
            if (OpenAllChildObjects)
                clientColn = new Dictionary<string, ICacheObject>();
        }

        /// <summary>
        /// Fills the local copy from a reply stream: a count, then for each entry a key string
        /// followed by an object element. Switches the proxy into cached mode first, so every
        /// mutating public method then throws NotSupportedException.
        /// </summary>
        internal void GetAllObjects(MsgReader reader)
        {
            cachedMode = true;

            // Only valid on a proxy built with OpenAllChildObjects set, and only once, because
            // keys already present would make Dictionary.Add throw on a repeat.
            if (clientColn == null)
                throw new CacheUserErrorException(
                    "Recursive OpenAllObjects() expected the relationship object proxy to have the flag OpenAllChildObjects set to true");

            if (clientColn.Count != 0)
                throw new CacheUserErrorException(
                        "Recursive OpenAllObjects() expected the proxy object to be empty");

            int count;
            reader.GetNextNotNull(out count);
            for (int i = 0; i < count; ++i)
            {
                String key;
                reader.GetNextNotNull(out key); 

                // A null element is still stored under its key, so Count in cached mode includes
                // null entries and enumeration can yield null values.
                ICacheObject obj = conn.MsgOpenAllObjectsElem();
                clientColn.Add(key, obj);

                if (obj != null)
                {
                    // Here the dictionary key is the server key read from the stream, but the
                    // property owner is registered under the Oref string; ClearClientColn depends
                    // on cachedMode to pick the matching key when removing the owner.
                    string clientKey = GetClientKey(obj);
                    obj.AddPropertyOwner(this, clientKey);
                }
            }
        }

        /// <summary>
        /// Local key for a child proxy: its Oref as decimal text, for example Oref 42 gives "42".
        /// Throws InvalidCastException if obj is not an ICacheObject.
        /// </summary>
        internal string GetClientKey(Object obj)
        {
            return ((ICacheObject) obj).Oref.ToString();
        }

        // Binding stuff

        /// <summary> 
        /// Close a relationship object opened with OpenObjectId(...).
        /// It doesn't close objects open with the collection but causes
        /// collection badness if you try to access the collection after 
        /// the close.
        /// </summary> 
        public override void Close(bool useCache)
        {
            // every client-side relationship object is in 1 cache only
            if (clientColn != null && RefCount == 1)
                ClearClientColn();

            // The local copy is released only on the last reference, since earlier Close calls
            // leave the proxy in use by other holders.
            base.Close(useCache);
        }

        // handling of the next key

        internal ICacheObject GetNext(ref string key)
        {
            // key is both input and output: null or empty starts from the first entry, and the
            // server returns the key of the entry it moved to.
            ICacheObject next = GetNextImpl(ref key);
            if (clientColn != null && next != null)
            {
                string clientKey = GetClientKey(next);
                // Keeps at most one proxy per Oref in the local copy. The duplicate is closed, but
                // the same reference is still returned to the caller.
                if (! clientColn.ContainsKey(clientKey))
                {
                    clientColn.Add(clientKey, next);
                    next.AddPropertyOwner(this, clientKey);
                }
                else // don't keep two copies
                {
                    next.Close();
                }
            }

            return next;
        }

        internal ICacheObject GetNextImpl(ref string key)
        {
            AssertIsConnected();
            lock (conn)
            {
                CacheMethodSignature args = conn.GetMtdSignature();
                ICacheObject result;

                try
                {
                    args.SetReturnType(conn, ClientTypeId.tObject);
                    args.Add(key, true);
                    conn.RunMethod(this, "GetNext", args);

                    // The key argument was added as by-reference, so the server's next key is read
                    // back from slot 0 before the signature is cleared in finally.
                    args.Get(0, out key);
                    result = ((CacheObjReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    // Runs on success and failure so the pooled signature is always emptied and
                    // post-processing always runs while the connection lock is held.
                    args.Clear();
                    conn.PostProcessing();
                }

                return result;
            }
        }

        /// <summary>
        /// Deref and grab an object with a specific key.
        /// </summary>
        /// <param name="key">The identifier of the object to be dereferenced.</param>
        internal ICacheObject GetAtImpl(string key)
        {
            AssertIsConnected();
            lock (conn)
            {
                CacheMethodSignature args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tObject);
                    args.Add(key, false);
                    conn.RunMethod(this, "GetAt", args);

                    return ((CacheObjReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }


        // obj count
        internal Int64? GetCount() { return GetCountImpl(); }

        /// <summary>
        /// The return is nullable; Count calls .Value on it and would throw
        /// InvalidOperationException if the server returns null.
        /// </summary>
        internal Int64? GetCountImpl()
        {
            AssertIsConnected();
            lock (conn)
            {
                CacheMethodSignature args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tInt);
                    conn.RunMethod(this, CountString, args);
                    return ((CacheIntReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary> 
        /// Unswizzle the object at the given position in the relationship object.
        /// This removes all references to the object from the cache and return a 
        /// CacheStatus indicating whether the action succeeded.
        /// </summary> 
        /// <param name="key">the name of the entry to remove</param>
        /// <returns>CacheStatus indicating whether or not it succeeded</returns> 
        public CacheStatus UnSwizzleAt(string key)
        {
            // The local copy is loaded from the server and is not kept in step with server-side
            // removals, so changes are refused in cached mode.
            if (cachedMode)
                throw new NotSupportedException();

            if (clientColn != null)
            {
                // The server lookup returns a proxy that must be closed after its Oref is read, so
                // the reference count taken for the lookup is balanced.
                ICacheObject obj = GetAtImpl(key);
                if (obj == null)
                    return new CacheStatus(conn);

                string clientKey = GetClientKey(obj);
                obj.Close(); // the matching AddRef() is called by clientColn.Add()

                // Yields null when the Oref is not in the local copy, for example
                // if the object was never enumerated or added through this proxy.
                clientColn.TryGetValue(clientKey, out obj);
                if (obj != null)
                {
                    obj.RemovePropertyOwner(this, clientKey);
                    obj.Close(); // the matching AddRef() was called by clientColn.Add()
                    clientColn.Remove(clientKey);
                }
            }
            // The server unswizzle runs even when no local copy is kept; when the key has no
            // object, an empty status is returned without contacting the server again.
            return UnSwizzleAtImpl(key);
        }

        internal CacheStatus UnSwizzleAtImpl(string key)
        {
            AssertIsConnected();
            lock (conn)
            {
                CacheMethodSignature args = conn.GetMtdSignature();
                
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tStatus);
                    args.Add(key, false);
                    conn.RunMethod(this, "%UnSwizzleAt", args);

                    return ((CacheStatusReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Remove an object with a specified key name.
        /// </summary>
        /// <param name="key">The name of the entry to be removed.</param>
        /// <returns>A sequence of bytes described in <see cref="Remove(ICacheObject)">Remove(ICacheObject)</see>
        /// that identifies the removed object.</returns>
        public byte[] RemoveAt(string key)
        {
            // Returns null without a server round trip when no object exists at key; otherwise
            // Remove raises change notifications and sets IsModified.
            if (cachedMode)
                throw new NotSupportedException();

            ICacheObject obj = GetAtImpl(key);
            if (obj == null)
                return null;

            return Remove(obj);
        }

        /// <summary>
        /// Add and object to the relationship by specifying its ObjectId.
        /// </summary>
        /// <param name="objId">The string ObjectId of the object to be added.</param>
        /// <returns>A CacheStatus indicating whether the action succeeded.</returns>
        public CacheStatus AddObjectId(string objId)
        {
            if (cachedMode)
                throw new NotSupportedException();
            CacheStatus ret = AddObjectIdImpl(objId);
            //...Set flags and publish changes here
            OnCollectionReset();
            IsModified = true;
            return ret;
        }
        internal CacheStatus AddObjectIdImpl(string objId)
        {
            AssertIsConnected();
            lock (conn)
            {
                CacheMethodSignature args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tStatus);
                    args.Add(objId, false);
                    conn.RunMethod(this, "InsertObjectId", args);

                    return ((CacheStatusReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }
        public CacheStatus Add(ICacheObject obj)
        {
            if (cachedMode)
                throw new NotSupportedException();

            if (obj == null)
                throw new CacheUserErrorException("Unexpected null argument.");

            string key = GetClientKey(obj);
            // An object already in the local copy is not sent again; an empty status is returned
            // and no change notification is raised.
            if (clientColn != null && clientColn.ContainsKey(key))
                return new CacheStatus(conn);

            // The server insert comes before the local copy is updated, so an exception from the
            // server leaves the local copy unchanged.
            CacheStatus ret = AddImpl(obj);

            if (clientColn != null)
            {
                clientColn.Add(key, obj);
                obj.AddPropertyOwner(this, key);
                // This AddRef is balanced by the Close in Remove, UnSwizzleAt or ClearClientColn
                // when the entry leaves the local copy.
                obj.AddRef();
            }

            //...Set flags and publish changes here
            OnCollectionReset();
            IsModified = true;

            return ret;
        }
        internal CacheStatus AddImpl(ICacheObject obj)
        {
            AssertIsConnected();
            lock (conn)
            {
                CacheMethodSignature args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tStatus);
                    args.Add(obj, conn, null, false);
                    conn.RunMethod(this, "Insert", args);

                    return ((CacheStatusReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }

        public byte[] Remove(ICacheObject obj)
        {
            if (cachedMode)
                throw new NotSupportedException();

            if (obj == null)
                throw new CacheUserErrorException("Unexpected null argument.");

            // The server removal runs first, so an exception here leaves the local copy and
            // property owner untouched.
            byte[] odref = RemoveImpl(obj);

            if (clientColn != null)
            {
                string key = GetClientKey(obj);

                obj.RemovePropertyOwner(this, key);

                // Closes only when the entry was actually in the local copy, so an object never
                // added locally keeps its reference count.
                if (clientColn.Remove(key))
                    obj.Close(); // needed due to AddRef() in Add()
            }

            //...Set flags and publish changes here
            OnCollectionReset();
            IsModified = true;

            return odref;
        }

        internal byte[] RemoveImpl(ICacheObject obj)
        {
            AssertIsConnected();
            lock (conn)
            {
                CacheMethodSignature args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tBinary);
                    args.Add(obj, conn, null, false);
                    conn.RunMethod(this, "Remove", args);

                    return ((CacheBinaryReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Removes entries one at a time and restarts the enumerator each pass, because changing a
        /// Dictionary while enumerating it invalidates the enumerator. Every value is closed once,
        /// matching the AddRef taken when it was stored.
        /// </summary>
        internal void ClearClientColn()
        {
            // while not using foreach so we can delete from the collection

            while (clientColn.Count > 0)
            {
                IEnumerator<KeyValuePair<string, ICacheObject>> itr = clientColn.GetEnumerator();
                itr.MoveNext();
                KeyValuePair<string, ICacheObject> kvp = itr.Current;
                clientColn.Remove(kvp.Key);
                if (kvp.Value == null)
                    continue;
                // In cached mode the dictionary key is the server key, while the owner was
                // registered under the Oref, so the Oref is recomputed; otherwise both keys are
                // the Oref.
                string clientKey = cachedMode ? GetClientKey(kvp.Value) : kvp.Key;
                kvp.Value.RemovePropertyOwner(this, clientKey);
                kvp.Value.Close();
            }
        }

        // collection maintenance

        public void Clear()
        {
            if (cachedMode)
                throw new NotSupportedException();

            // The local copy is dropped before the server clear, so the local proxies are released
            // even if the server call throws.
            if (clientColn != null)
                 ClearClientColn();

            ClearImpl();

            //...Set flags and publish changes here
            OnCollectionReset();
            IsModified = true;
        }

        internal void ClearImpl()
        {
            AssertIsConnected();
            CacheMethodSignature args;
            lock (conn)
            {
                args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tVoid);
                    conn.RunMethod(this, "Clear", args);
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Find the key of the specified Cache object.
        /// </summary>
        /// <param name="obj">The object to be found.</param>
        /// <returns>The key identifying the object if found; otherwise, null.</returns>
        public string Find(ICacheObject obj)
        {
            // Looks up by reference equality against the local copy, with no server call; null
            // values match a null argument.
            if (cachedMode)
            {
                foreach (string key in clientColn.Keys)
                    if (clientColn[key] == obj)
                        return key;
                return null;
            }
            return FindImpl(obj);
        }

        internal string FindImpl(ICacheObject obj)
        {
            AssertIsConnected();
            CacheMethodSignature args;
            lock (conn)
            {
                args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tString);
                    args.Add(obj, conn, null, false);
                    conn.RunMethod(this, "FindOref", args);

                    return ((CacheStringReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Find the key of the Cache object having the specified ObjectId.
        /// </summary>
        /// <param name="id">The string ObjectId of the object to be found.</param>
        /// <returns>The key identifying the object if found; otherwise, null.</returns>
        public string Find(string id)
        {
            // Always queries the server, even in cached mode, unlike Find(ICacheObject).
            return FindImpl(id);
        }

        internal string FindImpl(string id)
        {
            AssertIsConnected();
            CacheMethodSignature args;
            lock (conn)
            {
                args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tString);
                    args.Add(id, false);
                    conn.RunMethod(this, "FindObjectId", args);

                    return ((CacheStringReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Find the key of the Cache object having the specified (binary) Oid key.
        /// </summary>
        /// <param name="oid">A sequence of bytes identifying the Cache object to be found.</param>
        /// <returns>The key identifying the object if found; otherwise, null.</returns>
        public string Find(byte[] oid)
        {
            return FindImpl(oid);
        }

        internal string FindImpl(byte[] oid)
        {
            AssertIsConnected();
            CacheMethodSignature args;
            lock (conn)
            {
                args = conn.GetMtdSignature();
                try
                {
                    args.SetReturnType(conn, ClientTypeId.tString);
                    args.Add(oid, false);
                    conn.RunMethod(this, "FindObject", args);

                    return ((CacheStringReturnValue) args.ReturnValue).Value;
                }
                finally
                {
                    args.Clear();
                    conn.PostProcessing();
                }
            }
        }

        #region ICollection
        /// <exclude/>
        public void CopyTo(Array array, int index)
        {
            // Not supported, so LINQ or other helpers that rely on CopyTo cannot copy this
            // collection.
            throw new NotSupportedException();
        }
        /// <exclude/>
        public int Count
        {
            get
            {
                // Outside cached mode each read makes a server round trip, and the cast to int
                // truncates counts above Int32.MaxValue.
                if (cachedMode)
                    return clientColn.Count;
                else
                    return (int) GetCount().Value;
            }
        }
        /// <exclude/>
        public object SyncRoot
        {
            get { return this; }
        }
        /// <exclude/>
        public bool IsSynchronized
        {
            get { return false; }
        }
        /// <exclude/>
        IEnumerator IEnumerable.GetEnumerator()
        {
            // Cached mode enumerates the local values and makes no server calls; otherwise the
            // enumerator fetches entries one by one from the server.
            if (cachedMode)
                return clientColn.Values.GetEnumerator();
            else
                return new Enumerator(this);
        }
        #endregion

        /// <exclude/>
        public IEnumerator GetEnumerator()
        {
            if (cachedMode)
                return clientColn.Values.GetEnumerator();
            else
                return new Enumerator(this);
        }

        #region CollectionEnumerator

        /// <summary>CacheCollectionEnumerate is the class returned from CacheRelationshipObjects.GetEnumerator().
        /// It implements the IEnumerator interface.
        /// </summary>
        public class Enumerator : IEnumerator, IDisposable
        {
            private CacheRelationshipObject coln;
            private string key = null;
            private bool atEnd = false;
            public bool UnSwizzle = false;
            /// <summary>
            /// The current object is released only while both it and the relationship are
            /// connected; otherwise val is kept and nothing is closed.
            /// </summary>
            internal void CloseCurrent()
            {
                if (val == null)
                    return;

                if (val.IsConnected && coln.IsConnected)
                {
                    // UnSwizzleAt throws NotSupportedException in cached mode, but this enumerator
                    // is only created outside cached mode.
                    if (UnSwizzle)
                        coln.UnSwizzleAt(key);

                    // When the relationship owns its children, GetNext has already stored or
                    // closed the proxy, so closing it here would release it twice.
                    if (! coln.OwnsChildObjects)
                        val.Close();

                    val = null;
                }
            }

            /// <summary>
            /// Constructor called from CacheRelationship.GetEnumerator() only.
            /// </summary>
            /// <param name="coln">The relationship object for which GetEnumerator is called.</param>
            public Enumerator(CacheRelationshipObject coln)
            {
                this.coln = coln;

                // Without a local copy, each visited object is unswizzled on the server as the
                // enumerator moves past it, which keeps server memory bounded during a long walk.
                if(coln.OwnsChildObjects)
                    UnSwizzle = false;
                else
                    UnSwizzle = true;

                Reset();
            }

            private ICacheObject val = null;
            /// <summary>
            /// Available after a successful call to MoveNext.
            /// </summary>
            public bool MoveNext()
            {
                CloseCurrent();

                // GetNext advances key in place; starting from null asks the server for the first
                // entry.
                val = coln.GetNext(ref key);

                // End of iteration is signalled by key: a null key normally, or an empty key when
                // the connection reports nulls as empty strings.
                if (! CacheADOConnection.IgnoreNull)
                    return (key != null);
                else
                    return (key != "");
            }

            /// <summary>
            /// Reset the IEnumerator to just before the beginning of the iteration.
            /// </summary>
            public void Reset()
            {
                CloseCurrent();
                key = null;
                atEnd = false;
            }

            ///<summary>
            /// Get the current object.
            ///</summary>
            public Object Current
            {
                get
                {
                    // atEnd is never set to true anywhere shown, so Current returns val, which is
                    // null before the first MoveNext.
                    if (!atEnd)
                        return val;
                    else
                        throw new InvalidOperationException("iterator is at the end of the collection");
                }
            }

            /// <summary>
            /// Pseudo-destructor on Enumerator.
            /// </summary>
            public void Dispose()
            {
                // Reset closes the current object, so disposing the enumerator releases the last
                // fetched proxy.
                Reset();
            }

            public String Key { get { return key; } }
        }
        #endregion

        /// <summary> 
        /// NotifyCollectionChanged event
        /// </summary> 
        public virtual event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary> 
        /// OnCollectionReset
        /// </summary> 
        private void OnCollectionReset()
        {
            // Raised before CollectionChanged so bindings on Count refresh first. Every mutation
            // sends Reset rather than a detailed add or remove action.
            NotifyPropertyChanged(CountString);
            if (CollectionChanged != null)
            {
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}
