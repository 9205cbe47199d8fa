/*
 * Treats a server-side stream as a character large object. It reads the size once at construction
 * and serves substrings, readers, input streams and pattern searches through the base stream.
 */
using System.IO;
using System.Text;

namespace InterSystems.Data.CacheClient
{
    internal class CacheClob : RealStream
    {
	
        internal CacheClob(CacheADOConnection conn, byte[] oid, int scn, int streamType, int sqlType) : base(conn, oid, null, scn, streamType, sqlType, 0)
        {
            // Reading the size here lets length return the stored size without another call.
            getSize();
        }

        internal virtual long length()
        {
            return size;
        }

        internal virtual string getSubString(long pos, int len)
        {
            // Locking on the instance keeps calls on one object from running at the same time.
            lock (this)
            {
                // Passes pos and len straight to getByteStream, then decodes the returned bytes as
                // UTF-8.
                return new string(System.Text.Encoding.UTF8.GetChars(getByteStream(pos, len))); 
            }
        }

        internal virtual StreamReader getCharacterStream()
        {
            lock (this)
            {
                return new CacheReader(connection, streamOID, cursorNumber, sqlType, 0);
            }
        }

        internal virtual Stream getAsciiStream()
        {
            lock (this)
            {
                return new CacheInputStream(connection, streamOID, cursorNumber, 0, sqlType, 0);
            }
        }

        internal virtual long position(string pattern, long start)
        {
            lock (this)
            {
                // Encodes the pattern to UTF-8 bytes so getPosition can search the raw byte
                // content.
                return getPosition(Encoding.UTF8.GetBytes(pattern), start);
            }
        }

        internal virtual long position(char[] pattern, long start)
        {
            lock (this)
            {
                return 0;
            }
        }
    }
}
