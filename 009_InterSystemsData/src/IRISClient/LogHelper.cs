/*
 * Writes entry and exit lines to a log file around a call, naming the calling method taken from
 * the stack. The constructor logs the entry with optional text. Dispose logs the exit marker with
 * any text set through ReturnText, so the helper is meant to wrap a call in a using block. The
 * internal-function form uses its own entry and exit markers.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace InterSystems.Data.IRISClient {
    internal class LogHelper : IDisposable {
        private LogFileStream lfs;
        /// <summary>
        /// NoInlining keeps the caller at frame 1, so the logged name is that of the method that
        /// created the helper.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal LogHelper(LogFileStream log) {
            lfs = log;
            MethodBase mb = new StackFrame(1).GetMethod();
            function = mb.DeclaringType.Name + "." + mb.Name;
            lfs.logApi("-->", function, null);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal LogHelper(LogFileStream log, String inText) {
            lfs = log;
            MethodBase mb = new StackFrame(1).GetMethod();
            function = mb.DeclaringType.Name + "." + mb.Name;
            lfs.logApi("-->", function, inText);
        }
        internal LogHelper(IRISADOConnection conn, String inText) {
            // This form logs a single marked line, and only when the connection has a log file.
            if (conn != null && conn.ConnectionParams != null && conn.ConnectionParams.logFile != null) {
                MethodBase mb = new StackFrame(1).GetMethod();
                function = mb.DeclaringType.Name + "." + mb.Name;
                conn.ConnectionParams.logFile.logApi("    ***", function, inText);
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal LogHelper(LogFileStream log, String inText, bool internalfunc) {
            lfs = log;
            MethodBase mb = new StackFrame(1).GetMethod();
            function = mb.DeclaringType.Name + "." + mb.Name;
            if (internalfunc) {
                lfs.logApi("~~**>", function, inText);
                exitfunction = "<~~**";
            }
            else
                lfs.logApi("-->", function, inText);
        }
        string exitfunction = "<--";
        string function = "";
        string retText = "";
        internal string ReturnText {
            set {
                lock (this) {
                    retText = value;
                }
            }
        }
        public void Dispose() {
            lfs.logApi(exitfunction, function, retText);
        }
    }
}
