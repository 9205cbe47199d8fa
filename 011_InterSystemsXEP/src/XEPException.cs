using System;

namespace InterSystems.XEP
{
    /// <summary>
    /// Runtime exception indicating a problem with an XEP request.  This type of exception may be thrown to the client
    /// in a number of ways: exceptions on the IRIS side of the connection that were caught, wrapped in an XEPException,
    /// and sent across the wire; exceptions directly thrown by XEP code (normally programming errors, where XEP
    /// method calls have been made improperly - improper Connection string, programming inconsistencies, failed server
    /// connections, etc.)
    /// </summary>
    [Serializable]
    public class XEPException : SystemException
    {
        /// <summary>
        /// Keeps the original exception as the inner exception, so the cause, including errors that
        /// came from the server, can still be inspected.
        /// </summary>
        internal XEPException(Exception x, string message) : base(message, x)
        {
        }

        /// <summary>
        /// Both constructors are internal, so only this library can raise this exception type.
        /// </summary>
        internal XEPException(string message) : base(message)
        {
        }
    }
}
