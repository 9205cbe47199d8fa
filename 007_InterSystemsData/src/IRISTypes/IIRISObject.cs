using System.Collections.Generic;
using InterSystems.Data.IRISClient;
using ADO = InterSystems.Data.IRISClient.ADO;
using MetaInfo = InterSystems.Data.IRISClient.ObjBind.MetaInfo;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// A client proxy of a server object: its identity, its server handle, its reference count on
	/// the connection, the proxies that hold it as a property, and its dirty flags.
	/// </summary>
	public interface IIRISObject
	{
		long Oref { get; }

		string ClassName { get; }

		ADO.IRISObject NativeObject { get; set; }

		string ClassServerName();

		MetaInfo.GenRuntimeClassDef GetRuntimeMetaInfoWrapper();

		BindingsConnection Connection { get; }

		void Init(BindingsConnection conn, long oref, string clsName);

		void Init(BindingsConnection conn, long oref, string clsName, ADO.IRISObject nativeObject);

		void Dispose();

		void Close(bool useCache);

		void Close();

		void DropConnection();

		void AddRef();

		bool IsConnected { get; }

		int RefCount { get; }

		void AddPropertyOwner(IIRISObject owner, string propName);

		void RemovePropertyOwner(IIRISObject owner, string propName);

		void RemovePropertyOwner(IIRISObject owner);

		List<IIRISObject> GetPropertyOwners();

		bool IsModified { get; set; }

		bool IsDescendantModified { get; set; }

		void MarkPropertyOwnersDescendantModified();

		bool IsClassGenerated { get; }
	}
}
