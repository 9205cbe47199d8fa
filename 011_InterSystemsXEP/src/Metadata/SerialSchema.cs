using System;
using System.Collections.Generic;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{

	/// <summary>
	/// Internal use. This class holds metadata for a serial map or embedded object to be read or written.
	/// </summary>
	internal class SerialSchema : AbstractSchema
	{
		internal string name; // name of serial map (global) or embedded object (see schema)
		internal string structure; // object or list (global)
		internal string subscript; // subscript within serial map (null -> *) (global)
		internal List<AbstractFieldInfo> fields;  // attributes of this class

		internal static readonly string SERIAL_STRUCTURE_KEY = "key";
		internal static readonly string SERIAL_STRUCTURE_LIST = "list";
		internal static readonly string SERIAL_STRUCTURE_NODE = "node";

		internal SerialSchema()
		{
		}

		internal SerialSchema(string structure, List<AbstractFieldInfo> fields)
		{
			// No name or subscript
			this.structure = structure;
			this.fields = fields;
		}

		internal SerialSchema(string name, string structure, string subscript, List<AbstractFieldInfo> fields)
		{
			this.name = name;
			this.structure = structure;
			this.subscript = subscript;
			this.fields = fields;
		}

		internal override bool IsPrimitive()
		{
			return false;
		}

		/// <summary>
		/// Reading needs a target object, so the overload that takes one must be used.
		/// </summary>
		internal override object Read(IRISListReader vList, EventPersister persister)
		{
			throw new XEPException("SerialSchema type is not directly instantiable");
		}

		/// <summary>
		/// Fields are read in list order. Reading stops filling once the list ends, so trailing
		/// fields keep their current values when the stored list is shorter.
		/// </summary>
		internal object Read(IRISListReader vList, EventPersister persister, object obj)
		{ // obj is instance of this type that we are populating

			foreach (AbstractFieldInfo aFieldInfo in fields)
			{
				try
				{
					if (!vList.isEnd())
					{
						aFieldInfo.Read(vList, persister, obj);
					}
				}
				catch (Exception e)
				{
					throw new XEPException(e.Message);
				}
			}

			return obj;
		}

		internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
		{
			throw new XEPException("SerialSchema types cannot be set directly");
		}

		internal override object ReadArray(IRISListReader vList, EventPersister persister)
		{
			throw new XEPException("Cannot read array of SerialSchemas");
		}

		/// <summary>
		/// Every field is written in list order, which must match the order Read expects. Any
		/// failure is rethrown as an XEPException with only the message.
		/// </summary>
		internal override void Write(object obj, IRISListBuilder vList, EventPersister persister)
		{
			try
			{
				foreach (AbstractFieldInfo aFieldInfo in fields)
				{
					aFieldInfo.Write(obj, vList, persister);
				}
			}
			catch (Exception e)
			{
				throw new XEPException(e.Message);
			}
		}
	}
}
