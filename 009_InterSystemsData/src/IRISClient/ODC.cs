/*
 * Builds provider exceptions without throwing them: each static method looks up a message by
 * resource key for the current culture, optionally passes in format values, and wraps it through
 * the ADP Argument or InvalidOperation helpers. Callers throw the result, as
 * IRISTransaction.Commit does with NotInTransaction when AutoCommit is still on.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using InterSystems.Data.IRISClient.Common;
using System.Text;
using System.Security;

namespace InterSystems.Data.IRISClient
{
    internal sealed class ODC : ADP
    {
        internal ODC() { }

        static internal Exception CantSetPropertyOnOpenConnection()
        {
            return ADP.InvalidOperation(Res.GetString(ODC.GetCultureInfo(), "IRIS_CantSetPropertyOnOpenConnection"));
        }

        static internal Exception ConnectionStringTooLong()
        {
            // The single value 1024 is handed to Res.GetString as the format argument for this
            // message.
            object[] values = new object[1] { 1024 };
            return ADP.Argument(Res.GetString(ODC.GetCultureInfo(), "IRISConnection_ConnectionStringTooLong", values));
        }

        private static CultureInfo GetCultureInfo()
        {
            return new CultureInfo(CultureInfo.CurrentCulture.LCID);
        }

        static internal Exception NegativeArgument()
        {
            return ADP.Argument(Res.GetString(ODC.GetCultureInfo(), "IRIS_NegativeArgument"));
        }

        static internal Exception NotInTransaction()
        {
            return ADP.InvalidOperation(Res.GetString(ODC.GetCultureInfo(), "IRIS_NotInTransaction"));
        }

        static internal Exception UnknownSQLType(SQL_TYPE sqltype)
        {
            // The enum's name, not its numeric value, is what appears in the message.
            object[] values = new object[1] { sqltype.ToString() };
            return ADP.Argument(Res.GetString(ODC.GetCultureInfo(), "IRIS_UnknownSQLType", values));
        }
    }
}
