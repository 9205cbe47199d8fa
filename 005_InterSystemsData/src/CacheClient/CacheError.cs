/*
 * Holds the message, state and native error number of one error, each read-only once a constructor
 * sets it. Each shorter constructor leaves the fields it omits at their defaults: a null state and
 * a native error of zero.
 */
using System.Runtime.CompilerServices;

namespace InterSystems.Data.CacheClient
{
  /// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheError"]/*'/>
  public class CacheError
  {
	  /// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheError.constructor2"]/*'/>
	  public CacheError(string message, string state, int nativeerror)
	  {
		  this.message = message;
		  this.state = state;
	    this.number = nativeerror;
	  }

	  /// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheError.constructor3"]/*'/>
	  public CacheError(string message, string state)
	  {
		  // With no native error given, NativeError reports 0.
		  this.message = message;
		  this.state = state;
	  }

	  /// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheError.constructor1"]/*'/>
	    public CacheError(string message)
	    {
		    // State stays null here, so State returns null for errors built from a message alone.
		    this.message = message;
	    }

	  /// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheError.Message"]/*'/>
	  public string Message 
	    {
		    get 
		    {
			    return message;
		    }
	    }

	  /// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheError.NativeError"]/*'/>
	  public int NativeError		
	    {
		    get 
		    {
			    return number;
		    }
	    }

	  /// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheError.State"]/*'/>
	  public string State
	  {
		  get 
		  {
			  return state;
		  }
	  }

	  /// <include file='InterSystems.Data.CacheClient.Overview.XML' path='docs/member[@name="CacheError.ToString"]/*'/>
	  public override string ToString()
	  {
		  // Prefixes the type's full name, e.g. a message "Timeout" gives
		  // "InterSystems.Data.CacheClient.CacheError: Timeout".
		  return typeof(CacheError).ToString( ) + ": " + message;
	  }

	  private string message;
	  private int number;
	  private string state;		
  }
}
