/*
 * Shared factory helpers that build, but do not throw, the exceptions the provider raises, so
 * callers write throw ADP.X(...). Most messages come from Res resource keys with arguments, and
 * each exception built here passes through TraceException, which returns it unchanged. The class
 * has a non-private constructor and protected helpers, so ODC can derive from it and reuse them.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.Versioning;
using System.Security;

namespace InterSystems.Data.CacheClient.Common
{
    internal class ADP
    {
        static ADP()
        {
        }

        /// <summary>
        /// Non-private so that ODC can derive from this class.
        /// </summary>
        internal ADP() { }

        #region Helper Functions
        internal static Exception Argument(string error) =>
            TraceException(new ArgumentException(error));

        internal static Exception ArgumentNull(string parameter) =>
            TraceException(new ArgumentNullException(parameter));

        internal static Exception ArgumentOutOfRange(string error) =>
            TraceException(new ArgumentOutOfRangeException(error));

        /// <summary>
        /// Throws at once rather than returning, for guard clauses at the start of a method.
        /// </summary>
        internal static void CheckArgumentNull(object value, string parameterName)
        {
            if (null == value)
            {
                throw ArgumentNull(parameterName);
            }
        }

        internal static Exception ClosedConnectionError() => InvalidOperation(Res.GetString("ADP_ClosedConnectionError"));
        internal static Exception CommandTextRequired(string method) => InvalidOperation(Res.GetString("ADP_CommandTextRequired", method));
        internal static Exception ConnectionAlreadyOpen(ConnectionState state) => InvalidOperation(Res.GetString("ADP_ConnectionAlreadyOpen", state.ToString()));
        /// <summary>
        /// The method name is appended to the resource key and also passed as the message argument;
        /// ExecuteReader, for example, reads ADP_ConnectionRequired_ExecuteReader.
        /// </summary>
        internal static Exception ConnectionRequired(string method) => InvalidOperation(Res.GetString("ADP_ConnectionRequired_" + method, method));

        /// <summary>
        /// Protected so that derived classes can raise an InvalidOperationException with their own
        /// text.
        /// </summary>
        protected static Exception DataProvider(string error) =>
            TraceException(new InvalidOperationException(error));

        internal static Exception DataReaderClosed(string method) => InvalidOperation(Res.GetString("ADP_DataReaderClosed", method));
        internal static Exception DataReaderNoData() => InvalidOperation(Res.GetString("ADP_DataReaderNoData"));
        internal static Exception DbTypeNotSupported(DbType type, Type enumtype) => Argument(Res.GetString("ADP_UnknownDataType", type.ToString(), enumtype.Name));
        internal static Exception DeriveParametersNotSupported(IDbCommand value) => DataProvider(Res.GetString("ADP_DeriveParametersNotSupported", value.GetType().Name, value.CommandType.ToString()));
        internal static Exception EmptyDatabaseName() => Argument(Res.GetString("ADP_EmptyDatabaseName"));

        internal static Exception InvalidOperation(string error) =>
            TraceException(new InvalidOperationException(error));

        internal static Exception InvalidSourceBufferIndex(int maxLen, long srcOffset) => ArgumentOutOfRange(Res.GetString("ADP_InvalidSourceBufferIndex", maxLen.ToString(), srcOffset.ToString()));
        /// <summary>
        /// Only null or zero length counts as empty; a string of spaces does not.
        /// </summary>
        internal static bool IsEmpty(string str) => (((null == str) || (0 == str.Length)));
        internal static Exception NoConnectionString() => InvalidOperation(Res.GetString("ADP_NoConnectionString"));
        internal static Exception NotSupported() => TraceException(new NotSupportedException());

        internal static Exception OpenConnectionPropertySet(string property, ConnectionState state) => InvalidOperation(Res.GetString("ADP_OpenConnectionPropertySet", property, state.ToString()));
        internal static Exception OpenConnectionRequired(string method, ConnectionState state) => InvalidOperation(Res.GetString("ADP_OpenConnectionRequired_" + method, method, state.ToString()));
        internal static Exception OpenReaderExists() => InvalidOperation(Res.GetString("ADP_OpenReaderExists"));

        /// <summary>
        /// Every factory here goes through this single point, which hands the exception back as it
        /// was.
        /// </summary>
        internal static Exception TraceException(Exception e)
        {
            return e;
        }

        internal static Exception TransactionConnectionMismatch() => InvalidOperation(Res.GetString("ADP_TransactionConnectionMismatch"));
        internal static Exception TransactionRequired() => InvalidOperation(Res.GetString("ADP_TransactionRequired_Execute"));
        /// <summary>
        /// Puts the runtime type name of the ended transaction in the message; CacheTransaction
        /// raises this once its connection reference is gone.
        /// </summary>
        internal static Exception TransactionZombied(IDbTransaction obj) => InvalidOperation(Res.GetString("ADP_TransactionZombied", obj.GetType().Name));
        #endregion
    }
}
