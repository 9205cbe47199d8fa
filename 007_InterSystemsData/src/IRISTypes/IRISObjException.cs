using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISTypes
{
// This is the user error exception that is thrown when Cach&#233; objects encounter server-side user errors.

/// <summary>
/// The run-time exception class that supports Cach&#233; object errors.
/// </summary>
public class IRISObjException: IRISException
{
    /// <summary>
    /// Initializes a new instance of the <c>IRISObjException</c>.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    public IRISObjException(string message): base(message)
    {
    }
}

/// <summary>
/// The exception that is thrown if the user code declares a user error.
/// </summary>
public class IRISUserErrorException: IRISObjException
{
    /// <summary>
    /// Initializes a new instance of the <c>IRISUserErrorException</c>.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    public IRISUserErrorException(string message): base(message)
    {
    }
}

}
