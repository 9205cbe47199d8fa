using System;
using System.Text;

namespace InterSystems.Data.CacheClient
{    //
	// Summary:
	//     Provides data for the connection's InfoMessage event.
	public sealed class CacheInfoMessageEventArgs : EventArgs
	{
		private CacheErrorCollection _errors;
		private CacheException exception;

		internal CacheInfoMessageEventArgs (CacheErrorCollection errors)
		{
			this._errors = errors;
		}

		/// <summary>
		/// A single error is wrapped in a CacheException so Errors and Source both come from that
		/// exception.
		/// </summary>
		internal CacheInfoMessageEventArgs (CacheError Error)
		{
			exception = new CacheException (Error);
			this._errors = exception.Errors;
		}


		//
		// Summary:
		//     Returns the complete text of the error message.
		//
		// Returns:
		//     The complete text of the error message from the database server.
		public override String ToString ()
		{
			return (Message);
		}

		public CacheErrorCollection Errors
		{
			get
			{
				return this._errors;
			}
		}

		public String Message
		{
			get
			{
				// Messages are joined with single spaces; an empty collection gives an empty
				// string.
				StringBuilder builder = new StringBuilder ();
				foreach (CacheError error in Errors)
				{
					if (0 < builder.Length)
					{
						builder.Append (" ");
					}
					builder.Append (error.Message);
				}
				return builder.ToString ();
			}
		}

		public String Source
		{
			get
			{
				// Returns null when the args were built from a collection,
				// because no exception is stored then.
				return exception == null ? null : exception.Source;
			}
		}
	}
}
