/*
 * Builds the exception objects the client raises for argument, connection, command, data reader
 * and transaction errors. Most factories look up a message in Res by key, wrap it in an
 * InvalidOperationException or ArgumentException through InvalidOperation or Argument, and pass it
 * through TraceException, which hands it back unchanged. Callers throw the returned value
 * themselves, as in throw ADP.ArgumentNull(name), so the stack trace begins at the calling method.
 * CheckArgumentNull is the only member that throws on its own.
 */
using System;
using System.Data;


namespace InterSystems.Data.IRISClient.Common
{
    internal class ADP
    {
        /// <summary>
        /// Instances hold no state; every member is static and is called through the class name.
        /// </summary>
        internal ADP()
        {
        }

        #region Exceptions

        static internal Exception Argument(string error)
        {
            return ADP.TraceException(new ArgumentException(error));
        }

        static internal Exception ArgumentNull(string parameter)
        {
            return ADP.TraceException(new ArgumentNullException(parameter));
        }

        static internal Exception ArgumentOutOfRange(string error)
        {
            return ADP.TraceException(new ArgumentOutOfRangeException(error));
        }

        /// <summary>
        /// Throws an ArgumentNullException that carries parameterName only when value is null; any
        /// non-null value passes, including an empty string.
        /// </summary>
        static internal void CheckArgumentNull(object value, string parameterName)
        {
            if (null == value)
            {
                throw ADP.ArgumentNull(parameterName);
            }
        }

        // IDbCommand

        static internal Exception ClosedConnectionError()
        {
            return ADP.InvalidOperation(Res.GetString("ADP_ClosedConnectionError"));
        }

        static internal Exception CommandTextRequired(string method)
        {
            return ADP.InvalidOperation(Res.GetString("ADP_CommandTextRequired", method));
        }

        static internal Exception ConnectionAlreadyOpen(ConnectionState state)
        {
            // The "G" format prints the enum member's name, e.g. ConnectionState.Open becomes
            // "Open" in the message.
            return ADP.InvalidOperation(Res.GetString("ADP_ConnectionAlreadyOpen", state.ToString("G")));
        }

        static internal Exception ConnectionRequired(string method)
        {
            // The resource key is built from the caller's method name, e.g. "ExecuteReader" looks
            // up "ADP_ConnectionRequired_ExecuteReader", so each calling method needs its own
            // resource entry; the name is also passed as the format argument.
            string key = "ADP_ConnectionRequired_" + method;
            string msg = Res.GetString(key, method);
            return ADP.InvalidOperation(msg);
        }

        static protected Exception DataProvider(string error)
        {
            // Produces the same exception type as InvalidOperation, but is protected, so only ADP
            // and its subclasses can reach it, as DeriveParametersNotSupported does.
            return ADP.TraceException(new InvalidOperationException(error));
        }

        // IDataReader

        static internal Exception DataReaderClosed(string method)
        {
            return ADP.InvalidOperation(Res.GetString("ADP_DataReaderClosed", method));
        }

        static internal Exception DataReaderNoData()
        {
            return ADP.InvalidOperation(Res.GetString("ADP_DataReaderNoData"));
        }

        static internal Exception DbTypeNotSupported(DbType type, Type enumtype)
        {
            return ADP.Argument(Res.GetString("ADP_UnknownDataType", type.ToString("G"), enumtype.Name));
        }

        static internal Exception DeriveParametersNotSupported(IDbCommand value)
        {
            // value must be non-null, since both its runtime type name and its CommandType go into
            // the message.
            return ADP.DataProvider(Res.GetString("ADP_DeriveParametersNotSupported", value.GetType().Name, value.CommandType.ToString("G")));
        }

        static internal Exception EmptyDatabaseName()
        {
            return ADP.Argument(Res.GetString("ADP_EmptyDatabaseName"));
        }

        static internal Exception InvalidOperation(string error)
        {
            return ADP.TraceException(new InvalidOperationException(error));
        }

        static internal Exception InvalidSourceBufferIndex(int maxLen, long srcOffset)
        {
            return ADP.ArgumentOutOfRange(Res.GetString("ADP_InvalidSourceBufferIndex", maxLen.ToString(), srcOffset.ToString()));
        }

        static internal bool IsEmpty(string str)
        {
            // True for null and for a zero-length string; a string of spaces counts as non-empty.
            return ((null == str) || (0 == str.Length));
        }

        static internal Exception NoConnectionString()
        {
            return ADP.InvalidOperation(Res.GetString("ADP_NoConnectionString"));
        }

        static internal Exception NotSupported()
        {
            return ADP.TraceException(new NotSupportedException());
        }

        static internal Exception OpenConnectionPropertySet(string property, ConnectionState state)
        {
            return ADP.InvalidOperation(Res.GetString("ADP_OpenConnectionPropertySet", property, state.ToString("G")));
        }

        static internal Exception OpenConnectionRequired(string method, ConnectionState state)
        {
            // Same per-method key scheme as ConnectionRequired, with the connection state's name
            // as the second format argument.
            string key = "ADP_OpenConnectionRequired_" + method;
            string msg = Res.GetString(key, method, state.ToString("G"));
            return ADP.InvalidOperation(msg);
        }

        static internal Exception OpenReaderExists()
        {
            return ADP.InvalidOperation(Res.GetString("ADP_OpenReaderExists"));
        }

        /// <summary>
        /// Every factory returns through this hook, which returns e as it is, so callers receive
        /// the same exception object.
        /// </summary>
        static internal Exception TraceException(Exception e)
        {
            return e;
        }

        static internal Exception TransactionConnectionMismatch()
        {
            return ADP.InvalidOperation(Res.GetString("ADP_TransactionConnectionMismatch"));
        }

        static internal Exception TransactionRequired()
        {
            // The key is fixed to the Execute variant, unlike the per-method keys used by
            // ConnectionRequired.
            return ADP.InvalidOperation(Res.GetString("ADP_TransactionRequired_Execute"));
        }

        static internal Exception TransactionZombied(IDbTransaction obj)
        {
            // obj must be non-null, because its runtime type name is read for the message.
            return ADP.InvalidOperation(Res.GetString("ADP_TransactionZombied", obj.GetType().Name));
        }
        #endregion
    }
}
