/*
 * Declares the server-backed size, read and write operations that each concrete stream type
 * implements.
 */
namespace InterSystems.Data.CacheTypes
{
internal abstract class CacheStreamImpl: CacheObjectImpl
{
    // backend access methods

    internal abstract long Size();
    internal abstract byte[] Read(long? byteCount);
    internal abstract CacheStatus Write(byte[] data);
}
}
