namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Represents a stream of character objects on the Cach&#233; server.
/// </summary>
public class CacheCharacterStream: CacheStream
{
    /// <summary>
    /// The server-side library class name representing this type.
    /// </summary>
    public static string LibServerClassName = "%Library.GlobalCharacterStream";

    /// <summary>
    /// The server-side class name representing this type.
    /// </summary>
    public static string StreamServerClassName = "%Stream.GlobalCharacter";

    /// <summary>
    /// Creates a character stream.
    /// </summary>
    public CacheCharacterStream(): base()
    {
        // Attaches the backend only; the server object is created by the connection constructor or
        // by Init.
        stream = new CacheCharacterStreamImpl();
    }

    /// <summary>
    /// Creates a character stream.
    /// </summary>
    /// <param name="conn">The connection to be used for the object.</param>
    public CacheCharacterStream(CacheConnection conn): this()
    {
        lock(conn)
        {
            // Locked so that creation does not interleave with other requests on this connection.
            conn.CreateNew(LibServerClassName,this);
        }
    }
}
}
