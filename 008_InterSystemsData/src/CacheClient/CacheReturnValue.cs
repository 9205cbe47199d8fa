/*
 * Holds one returned value with its parameter name, type, size, precision, scale and text
 * encoding, as plain public fields.
 */
namespace InterSystems.Data.CacheClient
{
	using System;

	internal sealed class CacheReturnValue
	{
		public String parameter = "";
		public Int32 codePage;
		public System.Text.Encoding encoding;
		public Boolean isNullable;
		public Int32 length;
		public Byte precision;
		public Byte scale;
		public Byte tdsType;
		public CacheDbType type;
		public Object value;

		public CacheReturnValue()
		{
		}
	}
}
