/*
 * Carries out a binary stream's size, read and write requests as calls on the server. Each method
 * checks the object is connected, locks the connection, and takes a method signature from it. It
 * then sets the expected return type, adds any arguments, runs the server call and casts the typed
 * return value. The finally block clears the signature and runs connection post-processing even
 * when the call throws.
 */
namespace InterSystems.Data.CacheTypes
{
class CacheBinaryStreamImpl : CacheStreamImpl
{
    internal override long Size()
    {
        AssertIsConnected();
        lock(conn)
        {
            CacheMethodSignature sig = conn.GetMtdSignature();
            try
            {
                sig.SetReturnType(conn,ClientTypeId.tInt);
                // Size is fetched as a server property, not run as a method.
                GetProperty("Size",sig);
                return ((CacheIntReturnValue)sig.ReturnValue).Value.Value;
            }
            finally
            {
                sig.Clear();
                conn.PostProcessing();
            }
        }
    }

    internal override byte[] Read(long? byteCount)
    {
        AssertIsConnected();
        lock(conn)
        {
            CacheMethodSignature sig = conn.GetMtdSignature();
            try
            {
                sig.SetReturnType(conn,ClientTypeId.tBinary);
                // Maximum bytes to fetch; CacheStream.Read asks for 32000 per call.
                sig.Add(byteCount);
                conn.RunMethod(this,"Read",sig);
                return ((CacheBinaryReturnValue)sig.ReturnValue).Value;
            }
            finally
            {
                sig.Clear();
                conn.PostProcessing();
            }
        }
    }

    internal override CacheStatus Write(byte[] data)
    {
        AssertIsConnected();
        lock(conn)
        {
            CacheMethodSignature sig = conn.GetMtdSignature();
            try
            {
                sig.SetReturnType(conn,ClientTypeId.tStatus);
                sig.Add(data);
                conn.RunMethod(this,"Write",sig);
                return ((CacheStatusReturnValue)sig.ReturnValue).Value;
            }
            finally
            {
                sig.Clear();
                conn.PostProcessing();
            }
        }
    }
}
}
