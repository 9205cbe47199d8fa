using System;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Internal class that holds information about a thrown error having occured while running a user object method.
/// </summary>
class CacheUserMethodExceptionInfo
{
    /// <summary>
    /// Description.
    /// </summary>
    public string displayString;

    /// <summary>
    /// The name of the host class containing the method that failed.
    /// </summary>
    public string ClassName;

    /// <summary>
    /// The name of the method that failed.
    /// </summary>
    public string Name;

    /// <summary>
    /// This code identifying the type of error that occurred.
    /// </summary>
    public long? Code;

    /// <summary>
    /// The server's location at the time of the error.
    /// </summary>
    public string Location;

    /// <summary>
    /// The raw info data.
    /// </summary>
    public byte[] data;

    /// <summary>
    /// Creates an instance from the reader's data.
    /// </summary>
    internal CacheUserMethodExceptionInfo(MsgReader reader, int count)
    {
        // The order of fields must match the server's message: class, method, code, location, raw
        // data, then an optional display string.
        reader.GetNext(out ClassName);
        reader.GetNext(out Name);
        reader.GetNext(out Code);
        reader.GetNext(out Location);
        reader.GetNextRawData(out data);
	        
        // Five fields have been consumed. For example, a count of 8 reads the display string and
        // then skips 2 more elements, leaving the reader aligned for the next message.
        count -= 5;
        if (count > 0)
        {
            reader.GetNext(out displayString);
            count--;
        }
        else
            displayString = Name + " " + Code + " " + Location;

        // Extra fields are skipped so that later reads on the same reader stay in step.
        for (int i = 0; i < count; i++)
            reader.SkipNext();
    }
}

/// <summary>
/// The exception that is thrown when user code calls the Cach&#233; error method <c>%Exception.General.$Method</c>.
/// </summary>
public class CacheUserMethodException: CacheObjException
{
    /// <summary>
    /// Encapsulates the name of the host class containing the method that failed.
    /// </summary>
    public string ClassName;

    /// <summary>
    /// The method that failed.
    /// </summary>
    public string Name;

    /// <summary>
    /// The code identifying the type of error that occurred.
    /// </summary>
    public long? Code;

    /// <summary>
    /// The server's location at the time of the error.
    /// </summary>
    public string Location;

    /// <summary>
    /// Kept raw and decoded only on access, using the connection's settings.
    /// </summary>
    private byte[] data;
    private CacheConnection conn;

    /// <summary>
    /// The raw information data.
    /// </summary>
    public byte[] Info
    {
        get
        {
            // Decoded on every access; depends on conn, which is set in the constructor.
            return MsgStreamElem.GetBinaryValue(conn,data);
        }
    }
    
    /// <summary>
    /// The string-encoded information.
    /// </summary>
    public string InfoString
    {
        get
        {
            return MsgStreamElem.GetStringValue(conn,data);
        }
    }
    
    /// <summary>
    /// Initializes a new instance of the <c>CacheUserMethodException</c>.
    /// </summary>
    /// <param name="info">The raw user exception information returned from Cach&#233;.</param>
    internal CacheUserMethodException(CacheConnection connArg, CacheUserMethodExceptionInfo info): base(info.displayString)
    {
        conn = connArg;
        // data is assigned twice with the same value; the second assignment has no further effect.
        data = info.data;
        ClassName = info.ClassName;
        Name = info.Name;
        Code = info.Code;
        Location = info.Location;
        data = info.data;
    }
}

/// <summary>
/// The exception that is thrown when an erroneous status occurs.
/// </summary>
public class CacheStatusException: CacheUserErrorException
{
    /// <summary>
    /// The erroneous status code.
    /// </summary>
    public long Code;
    
    /// <summary>
    /// The erroneous status.
    /// </summary>
    /// <param name="status">The erroneous status</param>
    public CacheStatusException(CacheStatus status): base(status.Message)
    {
        // The status message becomes the exception message, and the code is copied as well.
        Code = status.Code;
    }
}

/// <summary>
/// The internal error exception that is thrown when an invalid object reference is passed to the library.
/// </summary>
public class CacheInternalException: CacheObjException
{
    /// <summary>
    /// Initializes a new instance of the <c>CacheInternalException</c>.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    public CacheInternalException(string message): base(message)
    {
    }
}

/// <summary>
/// The meta-information exception that is thrown when the RTMI implementation encounters problems.
/// </summary>
public class CacheMetaInfoException: CacheInternalException
{
    /// <summary>
    /// Initializes a new instance of the <c>CacheMetaInfoException</c>.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    public CacheMetaInfoException(string message): base(message)
    {
    }
}

/// <summary>
/// The user error exception that is thrown when an invalid object reference is passed to the library.
/// </summary>
public class CacheDisconnectedObjectException: CacheUserErrorException
{
    /// <summary>
    /// Initializes a new instance of the <c>CacheDisconnectedObjectException</c>.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    public CacheDisconnectedObjectException(string message): base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <c>CacheDisconnectedObjectException</c>.
    /// </summary>
    public CacheDisconnectedObjectException(): this("")
    {
    }
}

/// <summary>
/// The user error exception that is thrown when an invalid index is passed to the library.
/// </summary>
public class CacheInvalidCollectionElementtException: CacheUserErrorException
{
    /// <summary>
    /// Initializes a new instance of the <c>CacheInvalidCollectionElementtException</c>.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    public CacheInvalidCollectionElementtException(string message): base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <c>CacheInvalidCollectionElementtException</c>.
    /// </summary>
    public CacheInvalidCollectionElementtException(): this("")
    {
    }
}

/// <summary>
/// The user error exception that is thrown when an invalid key is passed to the library.
/// </summary>
public class CacheInvalidCollectionKeyException: CacheUserErrorException
{
    /// <summary>
    /// Initializes a new instance of the <c>CacheInvalidCollectionKeyException</c>.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    public CacheInvalidCollectionKeyException(string message): base(message)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <c>CacheInvalidCollectionKeyException</c>.
    /// </summary>
    public CacheInvalidCollectionKeyException(): this("")
    {
    }
}

/// <summary>
/// The user error exception that is thrown when an invalid proxy is passed to the library.
/// </summary>
public class CacheInvalidProxyException: CacheUserErrorException
{
    /// <summary>
    /// Initializes a new instance of the <c>CacheInvalidProxyException</c>.
    /// </summary>
    /// <param name="message">The message to display to the user.</param>
    public CacheInvalidProxyException(string message): base(message)
    {
    }
}
}
