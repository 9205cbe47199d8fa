using System;
using InterSystems.Data.CacheClient;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Represents a character stream from a file on servers with the new object protocol.
/// </summary>
public class CacheFileCharacterStream: CacheCharacterStream
{
    /// <summary>
    /// The server-side class name representing thistype.
    /// </summary>
    public static string ServerClassName = "%Library.FileCharacterStream";

    /// <summary>
    /// Creates an instance of this class.
    /// </summary>
    public CacheFileCharacterStream(): base()
    {
    }

    /// <summary>
    /// Creates an instance of this class.
    /// </summary>
    public CacheFileCharacterStream(CacheConnection conn): base()
    {
        // Chains to base() rather than base(conn), so only one server object is created, of the
        // file class.
        lock(conn)
        {
            conn.CreateNew(ServerClassName,this);
        }
    }

    /// <summary>
    /// Returns the name of the file currently represented in the stream.
    /// </summary>
    public string Filename()
    {
        // The file accessors forward to the backend with no local caching.
        return stream.Filename();
    }

    /// <summary>
    /// Sets the file name for this FileCharacterStream.
    /// </summary>
    /// <param name="filename">The new file name.</param>
    public CacheStatus SetFilename(string filename)
    {
        // A failed status is returned, not thrown.
        return stream.SetFilename(filename);
    }

    /// <summary>
    /// Returns the date/time the file represented in the stream was last modified.
    /// </summary>
    public DateTime? LastModified()
    {
        return stream.LastModified();
    }

    /// <summary>
    /// Sets the file for this FileCharacterStream.
    /// </summary>
    /// <param name="filename">The new file name.</param>
    public CacheStatus LinkToFile(string filename)
    {
        // The caller must check the returned status.
        return stream.LinkToFile(filename);
    }
}
}
