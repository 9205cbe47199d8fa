/*
 * Carries an error collection for an info-message event and joins the messages into one string.
 * The collection is either given directly or taken from an IRISException built around a single
 * error.
 */
using System;
using System.Text;

namespace InterSystems.Data.IRISClient
{
	/// <include file='doc\IRISInfoMessageEventArgs.uex' path='docs/doc[@for="IRISInfoMessageEventArgs"]/*'/>
    public sealed class IRISInfoMessageEventArgs : EventArgs
    {
    	private IRISErrorCollection _errors;
    	private IRISException exception;

        internal IRISInfoMessageEventArgs(IRISErrorCollection errors)
        {
            _errors = errors;
        }
        internal IRISInfoMessageEventArgs(IRISError Error)
        {
        	exception = new IRISException(Error);
            // Sharing the exception's collection gives this one error; only this constructor sets
            // the exception, so Source is null for the other.
            _errors = exception.Errors;
        }

        /// <include file='doc\IRISInfoMessageEventArgs.uex' path='docs/doc[@for="IRISInfoMessageEventArgs.ToString"]/*'/>
        public override string ToString()
        {
            return this.Message;
        }

        /// <include file='doc\IRISInfoMessageEventArgs.uex' path='docs/doc[@for="IRISInfoMessageEventArgs.Errors"]/*'/>
        public IRISErrorCollection Errors
        {
            get { return _errors; }
        }

        /// <include file='doc\IRISInfoMessageEventArgs.uex' path='docs/doc[@for="IRISInfoMessageEventArgs.Message"]/*'/>
        public string Message
        {
          get
          {
            StringBuilder builder = new StringBuilder();
            foreach (IRISError error in this.Errors)
            {
              // Unlike IRISException.Message, the separator depends on the text so far, so
              // messages "" and "B" give "B" here but " B" there.
              if (0 < builder.Length)
              {
                builder.Append(" ");
              }
              builder.Append(error.Message);
            }
            return builder.ToString();
          }
        }

        /// <include file='doc\IRISInfoMessageEventArgs.uex' path='docs/doc[@for="IRISInfoMessageEventArgs.Source"]/*'/>
        public string Source { get{return exception == null ? null : exception.Source;} }
    }
}
