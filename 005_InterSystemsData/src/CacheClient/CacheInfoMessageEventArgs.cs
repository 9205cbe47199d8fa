/*
 * Event data carrying a collection of CacheError objects. It is built either from an existing
 * collection or from one error. A single error is wrapped in a CacheException to obtain a
 * one-entry collection. Message joins all error messages with spaces, and ToString returns it.
 */
using System.Text;

namespace InterSystems.Data.CacheClient
{
  /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheInfoMessageEventArgs"]/*'/>
	public sealed class CacheInfoMessageEventArgs : System.EventArgs
	{
    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheInfoMessageEventArgs.Errors"]/*'/>
		public CacheErrorCollection Errors
		{
			get { return _errors; }
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheInfoMessageEventArgs.Message"]/*'/>
		public string Message
		{
			get 
			{
				StringBuilder sb = new StringBuilder();
				foreach (CacheError err in Errors) 
				{
					// The separator depends on text already written, so empty messages add no
					// space, e.g. "" then "b" gives "b".
					if (0 < sb.Length) 
					{
						sb.Append(" ");
					}
					sb.Append(err.Message);
				}
				return sb.ToString();
			}
		}
	
		internal CacheInfoMessageEventArgs(CacheErrorCollection errors) 
		{
			// A null collection makes Message throw NullReferenceException when enumerated.
			_errors = errors;
		}
		internal CacheInfoMessageEventArgs(CacheError Error)
		{
			// No connection is passed, so building this exception writes no log entry.
			this.exception = new CacheException(Error);
			_errors = exception.Errors;
		}

		/// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheInfoMessageEventArgs.ToString()"]/*'/>
		public override string ToString()
		{
			return this.Message;
		}

		CacheErrorCollection _errors = null;
		CacheException exception = null;
	}
}
