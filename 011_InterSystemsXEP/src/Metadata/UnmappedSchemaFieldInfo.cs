using System;
using InterSystems.Data.IRISClient.List;
using InterSystems.XEP.Internal;

namespace InterSystems.XEP.Metadata
{
	/// <summary>
	/// Internal use. This class holds metadata for field in a schema that isn't represented in the actual class.
	/// 
	/// This class represents a field that is only defined in the Atelier schema - it is not represented in
	/// the actual C# class (such as stream properties)
	/// </summary>
	internal class UnmappedSchemaFieldInfo : AbstractFieldInfo
	{

		internal object defaultValue;
		internal string currentValue;

		protected override object Read1DimArray(IRISListReader vList, EventPersister persister)
		{
			return null;
		}

		protected override object Read2DimArray(IRISListReader vList, EventPersister persister)
		{
			return null;
		}

		internal override void ReadWrapper(IRISListReader vList, object obj)
		{
		}

		internal override void WritePrimitive(object obj, IRISListBuilder vList)
		{
		}

		internal UnmappedSchemaFieldInfo(string name, AbstractSchema schema, string origin, bool isGenerated, bool isIdentity, object defaultValue) : base(name, schema, origin, isGenerated, isIdentity)
		{
			this.defaultValue = defaultValue;
		}

		/// <summary>
		/// Returns the schema default, not a per-object value.
		/// </summary>
		internal override object Get(object obj)
		{
			return defaultValue;
		}

		internal override string GetDeclaringClassName()
		{
			return null;
		}

		internal override AbstractSchema GetSchema()
		{
			return base.GetSchema();
		}

		internal override Type GetType()
		{
			return null;
		}

		/// <summary>
		/// The value read is kept on this shared field info, not on the object, so the last read
		/// wins across objects.
		/// </summary>
		internal override void Read(IRISListReader vList, EventPersister persister, object obj)
		{
			try
			{
				currentValue = vList.GetString();
			}
			catch (Exception e)
			{
				throw new XEPException(e.Message);
			}
		}

		/// <summary>
		/// The default value is always written, whatever the object holds; a default that is not a
		/// string makes the cast fail and throws an XEPException.
		/// </summary>
		internal override void Write(object obj, IRISListBuilder vList, EventPersister persister)
		{
			try
			{
				vList.Set((string)defaultValue);
			}
			catch (Exception e)
			{
				throw new XEPException(e.Message);
			}
		}

		internal override void SetWrapper(object obj, object value)
		{
		}

		internal override void Set(object o, object v)
		{

		}
	}
}
