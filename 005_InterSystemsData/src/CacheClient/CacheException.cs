/*
 * Exception thrown by the Cache client that carries its details as CacheError entries. Every
 * internal constructor chains to the three-argument one. That constructor passes the error's
 * message and an optional inner exception to SystemException. It writes a log entry through
 * LogHelper only when a connection is supplied, then seeds Errors with that single error. Message
 * joins every entry's text. NativeError and State read the first entry.
 */
using System;
using System.Runtime.CompilerServices;

namespace InterSystems.Data.CacheClient
{
  /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException"]/*'/>
  public class CacheException : SystemException
	{
    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.Constructor1"]/*'/>
		internal CacheException (string message) : this (
			new CacheError (message), (CacheADOConnection)null, (Exception) null)
		{
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.Constructor2"]/*'/>
		internal CacheException (CacheError Error) : this (
			Error, (CacheADOConnection)null, (Exception) null)
		{
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.Constructor3"]/*'/>
		internal CacheException (string message, CacheADOConnection connection) : this (
			new CacheError (message), connection, (Exception) null)
		{
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.Constructor4"]/*'/>
		internal CacheException (CacheError Error, CacheADOConnection connection) : this (
			Error, connection, (Exception) null)
		{
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.Constructor5"]/*'/>
		internal CacheException (CacheError Error, CacheADOConnection connection, Exception ex) : 
			base(Error.Message, ex)
		{
			// We log here so that we can show the inner exception stack trace if it exists
			if (connection != null)
      {
				// Both branches log the message, native error and state on separate lines. The
				// inner branch also appends the inner exception's stack trace.
				if (this.InnerException == null)
					new LogHelper (connection, Error.Message + ls + tab + "NativeError: " + Error.NativeError + "  State: " + Error.State);
				else
					new LogHelper (connection, Error.Message + ls + tab + "NativeError: " + Error.NativeError + "  State: " + Error.State + ls + " InnerException StackTrace: " + ls + this.InnerException.StackTrace);
			}
			// Error must not be null, since the base call already read Error.Message before this
			// line runs.
			_errors = new CacheErrorCollection();
			_errors.Add ( Error );
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.Errors"]/*'/>
		public CacheErrorCollection Errors
		{
			get 
			{
				// Creates an empty collection when none has been set yet.
				if (_errors == null) 
				{
					_errors = new CacheErrorCollection();
				}
				return _errors;
			}
		}

		/// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.Message"]/*'/>
		public override string Message
		{
			get 
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				// Messages are joined with one space, e.g. entries "A" and "B" give "A B". A
				// single entry returns its message unchanged.
				for (int i=0; i<Errors.Count;i++) 
				{
					if (i > 0) 
					{
						sb.Append(" ");
					}
					sb.Append(Errors[i].Message);
				}
				return sb.ToString();
			}
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.NativeError"]/*'/>
		public int NativeError 
		{
			get 
			{
				// Reads the first entry, which the constructor always adds, so the index is in
				// range for instances built here.
				return Errors[0].NativeError;
			}
		}
	  /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheException.State"]/*'/>
		public string State 
		{
			get 
			{
				return Errors[0].State;
			}
		}
		private CacheErrorCollection _errors;
		
		/// <summary>
		/// A line feed, used with the tab to lay out the multi-line log text.
		/// </summary>
		private static string ls = Convert.ToString((char)10);  // Line Separator
		private static string tab = "\t";
	}
}
