/*
 * Writes entry and exit trace lines for an API call to a connection's log. A constructor logs the
 * entry marker, and Dispose logs the matching exit marker with any ReturnText set in between, so
 * callers wrap the traced call in a using block.
 */
using System;

namespace  InterSystems.Data.CacheClient
{

	/// <summary>
	/// This class provides support for logging Cache protocol data and is used when connection
	/// is opened with the ConnectionString property LogFile specified.
	/// </summary>
	internal class LogHelper : IDisposable {
		private string exitfunction="<--";
		private string function="";
		private LogFileStream lfs;
		private string retText="";
		
		internal string ReturnText
		{
			set {
				lock(this) {
					retText=value;
				}
			}
		}
		
		internal LogHelper(LogFileStream log) {
			lfs=log;
			try {
				// Throwing and catching here fills function with the exception's stack trace text,
				// which is logged at entry and again at exit.
				throw new Exception();
			}
			catch (Exception ex) {
				function=ex.StackTrace;
			}
			lfs.logApi("-->", function, null);
		}

		internal LogHelper(LogFileStream log, string inText) {
			lfs=log;
			try {
				throw new Exception();
			}
			catch (Exception ex) {
				function=ex.StackTrace;
			}
			lfs.logApi("-->", function, inText);
		}

		/// <summary>
		/// Logs a single marker line, and only when the connection has a log file; lfs stays null,
		/// so Dispose writes nothing for this form.
		/// </summary>
		internal LogHelper(CacheADOConnection conn, string inText) {
			if ((conn!=null) && (conn.ConnectionParams != null) && (conn.ConnectionParams.logFile != null) ) {
				try {
					throw new Exception();
				}
				catch (Exception ex) {
					function=ex.StackTrace;
				}
				conn.ConnectionParams.logFile.logApi("    ***", function, inText);
			}
		}
		
		internal LogHelper(LogFileStream log, string inText, bool internalfunc) {
			lfs=log;
			try {
				throw new Exception();
			}
			catch (Exception ex) {
				function=ex.StackTrace;
			}
			if (internalfunc) {
				lfs.logApi("~~**>", function, inText);
				// Internal calls get the tilde markers on both entry and exit.
				exitfunction="<~~**";
			}
			else {
				lfs.logApi("-->", function, inText);
			}
		}

		public void Dispose() {
			if (lfs!=null)
				lfs.logApi(exitfunction, function, retText);
		}
	}
}
