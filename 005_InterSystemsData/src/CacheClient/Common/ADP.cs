/*
 * Builds the exceptions the provider throws: most wrap a message looked up by resource key through
 * Res.GetString, filled from an object array of arguments, in an InvalidOperationException,
 * ArgumentException or ArgumentOutOfRangeException. Each builder returns the exception rather than
 * throwing it, so callers write throw ADP.TransactionZombied(this); CheckArgumentNull is the one
 * helper that throws itself. All built exceptions pass through TraceException, and ODC derives
 * from this class to reuse the helpers.
 */
using System;
using System.Data;

namespace InterSystems.Data.CacheClient.Common
{
	// Default values
	// Helper functions
	internal class ADP
	{
		static ADP()
		{
		}

		/// <summary>
		/// Internal so that ODC, in the same assembly, can derive from this class.
		/// </summary>
		internal ADP()
		{
		}

		// helper function for building ArgumentExceptions assembly don't have access to them

		internal static Exception Argument(string error)
		{
			return TraceException(new ArgumentException(error));
		}

		internal static Exception ArgumentNull(string parameter)
		{
			// Unlike Argument, the string here is the parameter name, not the message.
			return TraceException(new ArgumentNullException(parameter));
		}

		internal static Exception ArgumentOutOfRange(string error)
		{
			return TraceException(new ArgumentOutOfRangeException(error));
		}

		// helper function to validate value inputs to connection string setters

		internal static void CheckArgumentNull(object value, string parameterName)
		{
			// Throws directly, unlike the other helpers, which return the exception.
			if (null == value) throw ArgumentNull(parameterName);
		}

		// helper function to create and throw an InvalidOperationException

		internal static Exception ClosedConnectionError()
		{
			return InvalidOperation(Res.GetString("ADP_ClosedConnectionError"));
		}

		internal static Exception CommandTextRequired(string method)
		{
			object[] args = new object[1] {method};
			return InvalidOperation(Res.GetString("ADP_CommandTextRequired",args));
		}

		internal static Exception ConnectionAlreadyOpen(ConnectionState state)
		{
			object[] args = new object[1] {state.ToString()};
			return InvalidOperation(Res.GetString("ADP_ConnectionAlreadyOpen",args));
		}

		internal static Exception ConnectionRequired(string method)
		{
			// The resource key is built from the method, so method "Open" looks up
			// "ADP_ConnectionRequired_Open", and the name also fills the message placeholder.
			string resource = "ADP_ConnectionRequired_" + method;
			object[] args = new object[1] {method};
			return InvalidOperation(Res.GetString(resource,args));
		}

		// helper function to create and throw InvalidOperationException

		protected static Exception DataProvider(string error)
		{
			// Protected, so it is reachable only from this class and derived classes such as ODC.
			return TraceException(new InvalidOperationException(error));
		}

		internal static Exception DataReaderClosed(string method)
		{
			object[] args = new object[1] {method};
			return InvalidOperation(Res.GetString("ADP_DataReaderClosed",args));
		}

		internal static Exception DataReaderNoData()
		{
			return InvalidOperation(Res.GetString("ADP_DataReaderNoData"));
		}

		internal static Exception DbTypeNotSupported(DbType type, System.Type enumtype)
		{
			object[] args = new object[2] {type.ToString(), enumtype.Name};
			return Argument(Res.GetString("ADP_UnknownDataType",args));
		}

		internal static Exception DeriveParametersNotSupported(IDbCommand value)
		{
			// The message names the command's runtime type and its CommandType.
			object[] args = new object[2] {value.GetType().Name, value.CommandType.ToString()};
			return DataProvider(Res.GetString("ADP_DeriveParametersNotSupported",args));
		}

		internal static Exception EmptyDatabaseName()
		{
			return Argument(Res.GetString("ADP_EmptyDatabaseName"));
		}

		internal static Exception InvalidOperation(string error)
		{
			return TraceException(new InvalidOperationException(error));
		}

		internal static Exception InvalidSourceBufferIndex(int maxLen, long srcOffset)
		{
			object[] args = new object[2] {maxLen.ToString(), srcOffset.ToString()};
			return ArgumentOutOfRange(Res.GetString("ADP_InvalidSourceBufferIndex",args));
		}

		internal static bool IsEmpty(string str)
		{
			// True for null or a zero-length string; a string of spaces counts as not empty.
			return ((null == str) || (0 == str.Length));
		}

		internal static Exception NoConnectionString()
		{
			return InvalidOperation(Res.GetString("ADP_NoConnectionString"));
		}

		internal static Exception NotSupported()
		{
			return TraceException(new NotSupportedException());
		}

		internal static Exception OpenConnectionPropertySet(string property, ConnectionState state)
		{
			object[] args = new object[2] {property, state.ToString()};
			return InvalidOperation(Res.GetString("ADP_OpenConnectionPropertySet",args));
		}

		internal static Exception OpenConnectionRequired(string method, ConnectionState state)
		{
			// Same key scheme as ConnectionRequired, with the connection state as the second
			// argument.
			string resource = "ADP_OpenConnectionRequired_" + method;
			object[] args = new object[2] {method, state.ToString()};
			return InvalidOperation(Res.GetString(resource,args));
		}

		internal static Exception OpenReaderExists()
		{
			return InvalidOperation(Res.GetString("ADP_OpenReaderExists"));
		}

		internal static Exception TraceException(Exception e)
		{
			// Returns the exception unchanged.
			return e;
		}

		internal static Exception TransactionConnectionMismatch()
		{
			return InvalidOperation(Res.GetString("ADP_TransactionConnectionMismatch"));
		}

		internal static Exception TransactionRequired()
		{
			return InvalidOperation(Res.GetString("ADP_TransactionRequired_Execute"));
		}

		internal static Exception TransactionZombied(IDbTransaction obj)
		{
			// The runtime type name goes into the message, for example CacheTransaction when
			// Commit is called after the transaction has released its connection.
			object[] args = new object[1] {obj.GetType().Name};
			return InvalidOperation(Res.GetString("ADP_TransactionZombied",args));
		}
	}
}
