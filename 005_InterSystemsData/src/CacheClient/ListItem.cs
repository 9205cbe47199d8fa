/*
 * Holds one decoded list element's type, data offset and length, and where the next element
 * starts.
 */
namespace InterSystems.Data.CacheClient
{
    class ListItem
    {
        public int nextOffset;
        public sbyte type;
        public int dataLength;
        public int dataOffset;
    }
}
