/*
 * Carries one or more IRISError entries as an ADO.NET exception and, when a connection is given,
 * sends a log text to LogHelper while being built. The shorter constructors chain down to the two
 * that take an IRISError and a connection. Every constructor adds its error to a new collection,
 * so NativeError and State can read index 0. Message is rebuilt from that collection rather than
 * taken from the base class.
 */
using System;
using System.Data.Common;
using System.Text;
using System.Security.Permissions;
using System.Runtime.Serialization;

namespace InterSystems.Data.IRISClient
{
  /// <summary>
  /// The exception that is thrown when Namespace returns an error or warning.
  /// </summary>
  /// <include file='doc\IRISException.uex' path='docs/doc[@for="IRISException"]/*'/>
  public class IRISException : System.Data.Common.DbException
  {
    private IRISErrorCollection _errors;

    /// <summary>
    /// An error built from a message alone keeps NativeError 0 and a null State; with no
    /// connection, nothing is logged.
    /// </summary>
    internal IRISException(string message) : this(new IRISError(message), null)
    {
    }

    internal IRISException(IRISError Error) : this(Error,null)
    {
    }

    internal IRISException(string message, IRISADOConnection connection) : this(new IRISError(message), connection, null)
    {
    }

    /// <summary>
    /// Passing NativeError to the base sets the exception's HResult to it.
    /// </summary>
    internal IRISException(IRISError Error, IRISADOConnection connection) : base(Error.Message, Error.NativeError)
    {
      if (connection != null)
      {
        // The log text holds the message, native error, state and a stack trace that skips the two
        // innermost frames, starting with this constructor.
        if (this.InnerException == null)
          new LogHelper(connection,Error.Message + ls + tab + "NativeError: " + Error.NativeError.ToString() +
            "  State: " + Error.State + ls + " Exception StackTrace: " + ls + 
            new System.Diagnostics.StackTrace(2).ToString());
        else
          new LogHelper(connection,Error.Message + ls + tab + "NativeError: " + Error.NativeError.ToString() +
            "  State: " + Error.State + ls + " InnerException StackTrace: " + ls + 
            this.InnerException.StackTrace +ls + new System.Diagnostics.StackTrace(2).ToString());
      }
      _errors = new IRISErrorCollection();
      _errors.Add(Error);
    }

    /// <summary>
    /// Here the base gets the inner exception instead of the error code, so HResult isn't set from
    /// NativeError, though the NativeError property still reads it from the error.
    /// </summary>
    internal IRISException(IRISError Error, IRISADOConnection connection, Exception ex) : base(Error.Message, ex)
    {
      if (connection != null)
      {
        if (this.InnerException == null)
          new LogHelper(connection,Error.Message + ls + tab + "NativeError: " + Error.NativeError.ToString() +
            "  State: " + Error.State + ls + " Exception StackTrace: " + ls + 
            new System.Diagnostics.StackTrace(2).ToString());
        else
          new LogHelper(connection,Error.Message + ls + tab + "NativeError: " + Error.NativeError.ToString() +
            "  State: " + Error.State + ls + " InnerException StackTrace: " + ls + 
            this.InnerException.StackTrace +ls + new System.Diagnostics.StackTrace(2).ToString());
      }
      _errors = new IRISErrorCollection();
      _errors.Add(Error);
    }

    ///<summary>
    /// Implements ISerializable interface
    ///</summary>
    public override void GetObjectData(SerializationInfo si, StreamingContext context) 
    {
      if (si == null)
      {
        throw new ArgumentNullException("si");
      }

      // The error collection is stored under the name Errors before the base class adds its own
      // fields.
      si.AddValue("Errors", _errors, typeof(IRISErrorCollection));

      base.GetObjectData(si, context);
    }

    /// <include file='doc\IRISException.uex' path='docs/doc[@for="IRISException.Errors"]/*'/>
    public IRISErrorCollection Errors
    {
      get
      {
        // Keeps the getter from returning null, so Message sees an empty collection and returns an
        // empty string.
        if (_errors == null)
        {
          _errors = new IRISErrorCollection();
        }
        return _errors;
      }
    }

    /// <include file='doc\IRISException.uex' path='docs/doc[@for="IRISException.Message"]/*'/>
    public override string Message
    {
      get
      {
        StringBuilder builder = new StringBuilder();
        // Messages are joined with one space, placed before every entry after the first; errors
        // "A" and "B" give "A B".
        for (int i = 0; i < this.Errors.Count; i++)
        {
          if (0 < i)
          {
            builder.Append(" ");
          }
          builder.Append(this.Errors[i].Message);
        }
        return builder.ToString();
      }
    }

    /// <include file='doc\IRISException.uex' path='docs/doc[@for="IRISException.NativeError"]/*'/>
    public int NativeError { get{ return this.Errors[0].NativeError;} }

    /// <include file='doc\IRISException.uex' path='docs/doc[@for="IRISException.State"]/*'/>
    public string State { get{ return this.Errors[0].State;} }

    private static string ls = System.Environment.NewLine;
    private static string tab = "\t";
  }
}
