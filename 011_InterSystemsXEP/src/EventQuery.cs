using System;
using System.Collections;
using System.Collections.Generic;

using InterSystems.Data.IRISClient;
using InterSystems.XEP.Internal;

namespace InterSystems.XEP
{
    /// <summary>
    /// A queryable collection of Objects stored in IRIS; these objects are all stored in the same class, hereinafter called
    /// the collection class.  The result is defined by a SQL SELECT statement used to create the query object; each object
    /// retrieved is described by a record in the query result, and is uniquely identified by the values of the SQL 
    /// %ID field.
    /// <para/>
    /// The normal pattern in querying is to create a query in the session instance; specify the collection class, a filter
    /// condition, and a sort condition; specify values to be used as bind variables in the query; and then call Execute to
    /// run the query in the database.  As you iterate through the results, you get Objects of the collection class which
    /// have been automatically created from the data in IRIS.  You can use these in your code like any other Object from
    /// that class, and if desired update them or delete them from IRIS.
    /// </summary>
    public sealed class EventQuery<T> where T : class
    {
        /// <summary>
        /// Creates the event query.  Normally this will be called from the EventPersister createQuery method and will not
        /// be instantiated on its own
        /// </summary>
        /// <param name="sql">
        /// valid SQL Select statement against the collection class
        /// </param>
        /// <param name="connection">
        /// the underlying ADO.NET connection
        /// </param>
        /// <param name="e">
        /// the event
        /// </param>
        internal EventQuery(string sql, IRISADOConnection connection, Event e)
        {
            closed = false;
            sqlText = sql;
            xevent = e;
            ids = new ArrayList();

            // Annihilate SELECT *
            int index = sqlText.ToLower().IndexOf("from") + 5;
            sqlText = "SELECT %ID FROM " + sqlText.Substring(index);

            // Each object is identified only by %ID, so %ID ordering is appended when no order is
            // given. This keeps the row order stable. A caller's ORDER BY is left as written.
            if (!sqlText.ToUpper().Contains("ORDER BY"))
            {
                sqlText = sqlText + " ORDER BY %ID";
            }

            // The bulk text is the same statement plus an XEP option comment. It shares the bound
            // parameter values but never the command's parameter objects.
            bulkFetchText = sqlText + " /*#OPTIONS {\"XEP\":1} */";
            bulkFetchCommand = new IRISCommand(bulkFetchText, connection);
            command = new IRISCommand(sqlText, connection);

            //check if there are ID keys for the event
            if (!xevent.getSchema().GetIdKey().isGenerated)
            {
                hasIdKeys = true;
            }

        }

        /// <summary>
        /// Explicitly adds the specified value as a next bind variable.
        /// </summary>
        /// <param name="val">
        /// Next value to be used as bind variable
        /// </param>
        public void AddParameter(object val)
        {
            checkIfClosed();
            // Parameters bind by position in call order, so they must be added in the order of the
            // placeholders in the SQL.
            IRISParameter t = new IRISParameter();
            t.Value = val;
            command.Parameters.Add(t);

            // A plain copy of each value is kept for the bulk path, which passes values as an
            // object array instead of through the command.
            parameters.Add(val);

        }

        /// <summary>
        /// Executes the query against the database.
        /// All rows returned from the query will be available for retrieval
        /// via calls to getNext and associated methods.
        /// </summary>
        public void Execute()
        {

            checkIfClosed();


            // Clears the current object so UpdateCurrent and DeleteCurrent fail until GetNext
            // returns a row from this execution.
            currentId = null;

            // The last execution's reader is closed, so that the command can run again.
            if (resultSet != null) resultSet.Close();

            // With an event, all IDs are read up front under the shared buffer lock. GetNext then
            // loads each object by ID, never while the reader is mid-row.
            if (xevent != null)
            {
                lock (Util.bufferLock)
                {
                    command.Transaction = xevent.persister.transaction;
                    resultSet = command.ExecuteReader();
                    getAllIds();
                }
            }
            else
            {
                resultSet = command.ExecuteReader();
            }
        }

        /// <summary>
        /// Execute the query and fetches all results.
        /// </summary>
        /// <param name="splitFactor">
        /// less than 3 to use slow mode, or 3 and above to execute fast mode. 
        /// Note: fast mode is only used for flat schemas (those without any embedded or arrays); other schemas fall back to slow mode.
        /// </param>
        /// <returns>results of the query</returns>
        public T[] ExecuteAndFetchAll(int splitFactor)
        {
            // The slow path handles small split factors and non-flat schemas. It builds a typed
            // array of the event's runtime type so the cast to T[] succeeds.
            if (splitFactor < 3 || !this.xevent.getSchema().IsFlat())
            {
                this.Execute();
                List<T> list = this.GetAll();
                T[] result = (T[])Array.CreateInstance(this.xevent.type, list.Count);
                list.CopyTo(result);
                return result;
            }

            // The command is prepared to obtain a server cursor number. The remote bulk fetch then
            // uses that cursor together with the bulk text and arguments.
            this.bulkFetchCommand.Prepare();
            object[] args = (object[])Array.CreateInstance(typeof(object), this.parameters.Count);
            this.parameters.CopyTo(args, 0);
            return (T[])this.xevent.remoteBulkFetch(this.xevent.persister.adoNETConnection, this.bulkFetchCommand.GetCurrentServerCursorNumber(), this.bulkFetchText, args, splitFactor);
        }

        /// <summary>
        /// Gets the next Object in the QueryResult, or null if no more rows exist, populated by data values
        /// for that object.  The first time this is called after query execution, this will retrieve the first
        /// object. Calling this method after execute has been called acts as the equivalent
        /// of moving the current row "cursor" to the next row.
        /// </summary>
        /// <returns>next object in the query results</returns>
        /// <exception cref="XEPException">
        /// if not called after query is executed or underlying table has been deleted
        /// </exception>
        public T GetNext()
        {
            checkIfClosed();

            // A closed-check alone is not enough: resultSet stays null until Execute runs.
            if (resultSet == null)
            {
                throw new XEPException("Execute has not been called.");
            }

            lock (this)
            {
                if (xevent != null)
                {
                    // When every buffered ID has been handed out, this returns null and leaves
                    // currentId on the last object, so it can still be updated or deleted.
                    if (idCounter == ids.Count)
                    {
                        return null;
                    }
                    currentId = ids[idCounter];
                    T obj;
                    if (hasIdKeys)
                    {
                        obj = (T)xevent.readObject(currentId.ToString());
                    }
                    else
                    {
                        long id = Convert.ToInt64(currentId);
                        obj = (T)xevent.GetObject(id);
                    }
                    // The counter advances only after the load succeeds, so a failed read leaves
                    // the same ID to be retried by the next call.
                    idCounter++;
                    return obj;
                }
            }

            // This path is reached only when there is no event. It still dereferences xevent to
            // load the object.
            lock (resultSet)
            {
                if (!resultSet.Read())
                {
                    return null;
                }

                currentId = resultSet.GetValue(0);


                if (hasIdKeys)
                {
                    return (T)xevent.readObject(currentId.ToString());
                }

                long id = Convert.ToInt64(currentId);
                return (T)xevent.GetObject(id);
            }
        }

        /// <summary>
        /// Updates the current Object in the ObjectSource (in IRIS) to match the current Object in the query result;
        /// if client-side changes have been made to the current object in the query result (for instance, if example setters
        /// have been called to modify the current object) those changes are reflected in the object stored in SQL, as well.
        /// </summary>
        /// <param name="obj">the object holding the new values</param>
        /// <exception cref="XEPException">
        /// if no current object, if object key has been changed, or if underlying table has been deleted
        /// </exception>
        public void UpdateCurrent(T obj)
        {
            lock (this)
            {
                checkIfClosed();

                // Covers two cases: no row fetched since Execute, or the reader path having run
                // out of rows.
                if (currentId == null)
                {
                    throw new XEPException("No current object.");
                }

                if (hasIdKeys)
                {
                    // The key is computed from the object's current field values. Changing key
                    // fields on the client makes it differ from the fetched key, and the update is
                    // refused.
                    String id = xevent.getSchema().GetIdKey().toString(obj);
                    // This cast assumes the current ID is a string. It holds on the buffered path,
                    // where IDs are stored via ToString, but not for raw reader values.
                    if (!(((string)currentId).Equals(id)))
                    {
                        throw new XEPException("Attempt to update object's id. Object Id: " + id + ". Current Id: " + currentId.ToString() + ".");
                    }

                    String persistentId = currentId.ToString();
                    xevent.updateObject(persistentId, obj);


                }
                else
                {
                    long id = Convert.ToInt64(currentId);
                    xevent.UpdateObject(id, obj);
                }
            }
        }

        /// <summary>
        /// Deletes the current Object in the ObjectSource (in IRIS). The client-side object continues to
        /// exist. If other clients have Objects in memory of the same type and ID, this call will delete the objects
        /// in database, but will not invalidate those other Objects in memory.
        /// </summary>
        /// <exception cref="XEPException">
        /// if no current object or if underlying table has been deleted
        /// </exception>
        public void DeleteCurrent()
        {
            lock (this)
            {
                checkIfClosed();

                if (currentId == null)
                {
                    throw new XEPException("No current object.");
                }

                if (hasIdKeys)
                {
                    xevent.deleteObject(currentId.ToString());
                }
                else
                {
                    long id = Convert.ToInt64(currentId);
                    xevent.DeleteObject(id);
                }
            }
        }

        /// <summary>
        /// Closes the query cursor and frees its resources.
        /// </summary>
        public void Close()
        {
            // A second Close returns early. After Close, every method that calls checkIfClosed
            // throws.
            if (closed)
            {
                return;
            }

            lock (this)
            {
                if (resultSet != null)
                {
                    resultSet.Close();
                }

                // Both commands are created in the constructor, so both are always disposed, even
                // if Execute never ran.
                command.Dispose();
                bulkFetchCommand.Dispose();
                closed = true;
            }
        }

        /// <summary>
        /// Convenience method that returns a List containing all result objects in the query, each of which
        /// is fully populated with all data values from its record.  It is the equivalent of calling getNext()
        /// until it returns null, placing each object into a List.
        /// </summary>
        /// <returns>List of objects returned from query</returns>
        public List<T> GetAll()
        {
            // Each GetNext call advances the shared cursor, so GetAll returns only the rows not
            // yet fetched. It is empty after a full pass.
            checkIfClosed();
            List<T> arl = new List<T>();
            T bb;
            while ((bb = GetNext()) != null)
            {
                arl.Add(bb);
            }


            return arl;
        }

        /// <summary>
        /// Sets the default fetchLevel that will be used query.getNext().
        /// </summary>
        /// <param name="level">The default fetch level.</param>
        public void SetFetchLevel(int level)
        {
            // The level is stored on the shared event object, so it also applies to other users of
            // the same event.
            this.xevent.fetchLevel = level;
        }

        /// <summary>
        /// Gets the Query's fetch level.
        /// </summary>
        /// <returns>The default fetch level for this query.</returns>
        public int GetFetchLevel()
        {
            return this.xevent.fetchLevel;
        }

        private void checkIfClosed()
        {
            if (closed)
            {
                throw new XEPException("Query is closed.");
            }
        }

        private void getAllIds()
        {
            ids.Clear();
            // The reader is drained completely here. On the event path it is never read again
            // after this.
            while (resultSet.Read())
            {
                currentId = resultSet.GetValue(0);
                // With ID keys the value is stored as a string, which matches the string cast in
                // UpdateCurrent.
                if (hasIdKeys)
                {
                    ids.Add(currentId.ToString());
                }
                else
                {
                    ids.Add(currentId);
                }

            }
            // Resetting to zero lets each Execute restart delivery from the first ID.
            idCounter = 0;
            currentId = null;

        }

        /// <summary>
        /// Values in AddParameter order. They are kept even across Execute calls.
        /// </summary>
        private ArrayList parameters = new ArrayList();
        private object currentId;
        private bool hasIdKeys;
        private bool closed;
        private String sqlText;
        private String bulkFetchText;
        private Event xevent;
        private IRISCommand command;
        private IRISCommand bulkFetchCommand;
        private IRISDataReader resultSet;
        private ArrayList ids;
        private int idCounter;
    }
}
