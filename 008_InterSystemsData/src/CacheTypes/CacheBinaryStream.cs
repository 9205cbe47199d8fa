namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Represents a stream of binary objects on the Cach&#233; server.
/// </summary>
public class CacheBinaryStream: CacheStream
{
    /// <summary>
    /// The server-side library class name representing this type.
    /// </summary>
    public static string LibServerClassName = "%Library.GlobalBinaryStream";

    /// <summary>
    /// The server-side class name representing this type.
    /// </summary>
    public static string StreamServerClassName = "%Stream.GlobalBinary";

    /// <summary>
    /// Creates a binary stream.
    /// </summary>
    public CacheBinaryStream(): base()
    {
        // The constructor without a connection only attaches the backend; no server object exists
        // until Init or the connection constructor runs.
        stream = new CacheBinaryStreamImpl();
    }

    /// <summary>
    /// Creates a binary stream.
    /// </summary>
    /// <param name="conn">The connection to be used for the object.</param>
    public CacheBinaryStream(CacheConnection conn): this()
    {
        lock(conn)
        {
            // Locked so that creating the server object does not interleave with other calls on
            // the same connection.
            conn.CreateNew(LibServerClassName,this);
        }
    }
}
}
