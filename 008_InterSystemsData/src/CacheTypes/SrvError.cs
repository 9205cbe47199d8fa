using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Encapsulates server error information.
/// </summary>
public class SrvError
{
    /// <summary>
    /// The server error code.
    /// </summary>
    public long Code
    {
        get
        {
            return code;
        }
    }

    /// <summary>
    /// The server error message.
    /// </summary>
    public string Message
    {
        get
        {
            // Never returns null, so callers can concatenate without checking.
            return (msg == null ? "" : msg);
        }
    }

    internal byte[] Data
    {
        get
        {
            return data;
        }
    }
    
    private long code;
    private string msg;
    private byte[] data;

    /// <summary>
    /// Clears the error.
    /// </summary>
    public void Clear()
    {
        code = 0;
        msg = null;
        data = null;
    }

    /// <summary>
    /// Reads one error record and always resets the previous contents first.
    /// </summary>
    internal void GetNext(MsgReader reader)
    {
        Clear();
        bool isNull;
        reader.GetNext(out code,out isNull);
        // A null or zero code means no error; in that case no message or data follows in the
        // message, so nothing more is read.
        if (isNull || code == 0)
            return;
        reader.GetNext(out msg);
        reader.GetNext(out data);
    }
}
}
