namespace InterSystems.Document;

/// <summary>
/// A general exception for this driver.
/// </summary>
/// <seealso cref="DriverSQLException"/>
[Serializable]
public class DriverException : SystemException
{
    /// <summary>
    /// Keeps the inner exception's message as its own.
    /// </summary>
    internal DriverException(Exception x) : base(x?.Message, x) {}
    internal DriverException(Exception x, string message) : base(message, x){}
    internal DriverException(String message) : base(message){}
}
