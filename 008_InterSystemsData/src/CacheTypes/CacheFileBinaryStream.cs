using System;
using InterSystems.Data.CacheClient;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Represents a binary stream from a file on servers with the new object protocol.
/// </summary>
public class CacheFileBinaryStream: CacheBinaryStream
{
    /// <summary>
    /// The server-side class name representing thistype.
    /// </summary>
    public static string ServerClassName = "%Library.FileBinaryStream";

    /// <summary>
    /// Creates an instance of this class.
    /// </summary>
    public CacheFileBinaryStream(): base()
    {
    }

    /// <summary>
    /// Creates an instance of this class.
    /// </summary>
    public CacheFileBinaryStream(CacheConnection conn): base()
    {
        // Chains to base() rather than base(conn), so only the file class is created on the server
        // and not the global stream class as well.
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
        // Each file accessor forwards to the backend, which makes its own server call.
        return stream.Filename();
    }

    /// <summary>
    /// Sets the file name for this FileBinaryStream.
    /// </summary>
    /// <param name="filename">The new file name.</param>
    public CacheStatus SetFilename(string filename)
    {
        // Returns the server status; no exception is thrown here for a failed status.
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
    /// Sets the file for this FileBinaryStream.
    /// </summary>
    /// <param name="filename">The new file name.</param>
    public CacheStatus LinkToFile(string filename)
    {
        // Returns the server status, which the caller must check.
        return stream.LinkToFile(filename);
    }
}
}
