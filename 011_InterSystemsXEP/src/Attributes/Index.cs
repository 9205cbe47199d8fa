/*
 * Attribute that can repeat on a class or struct, giving an index name, its fields and one
 * IndexType kind.
 */
using System;
namespace InterSystems.XEP.Attributes
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true, Inherited = false)]
	public class Index : Attribute
	{
	    public string name;
		public string[] fields;
		public IndexType type;
	}

	public enum IndexType
	{
	    none,
		bitmap,
		bitslice,
		simple,
		idkey,
		bitmapskip
	}
}
