using System;
using System.Collections.Generic;
using System.ComponentModel;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.IO;
using ADO = InterSystems.Data.IRISClient.ADO;
using MetaInfo = InterSystems.Data.IRISClient.ObjBind.MetaInfo;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// Base of the proxies of server objects. A proxy knows its connection, its oref and server
	/// class, and the native object that carries its calls. The connection keeps its reference
	/// count. Object-valued properties read or set through the proxy are kept in properties, and
	/// each of them lists this proxy as an owner under the property name.
	/// </summary>
	public class IRISObject : IIRISObject, IDisposable, INotifyPropertyChanged
	{
		internal BindingsConnection conn;
		private long oref;
		private string className;
		private ADO.IRISObject nativeObject;
		private bool isConnected;

		private bool isModified;
		private bool isDescendantModified;

		internal Dictionary<string, IIRISObject> properties;
		private List<KeyValuePair<IIRISObject, string>> propertyOwners;
		private List<string> changedProperties;
		private List<string> swizzledProperties;

		public IRISObject()
		{
		}

		internal IRISObject(BindingsConnection conn, string srvClassName)
		{
			lock (conn)
			{
				Init(conn, srvClassName);
			}
		}

		/// <summary>
		/// Creates the server object with %New and binds this proxy to it.
		/// </summary>
		public virtual void Init(BindingsConnection conn, string clsName)
		{
			conn.CreateNew(clsName, this);
		}

		public void Init(BindingsConnection conn, string clsName, params object[] args)
		{
			conn.CreateNew(clsName, this, args);
		}

		public virtual void Init(BindingsConnection conn, long oref, string clsName)
		{
			Init(conn, oref, clsName, null);
		}

		public virtual void Init(BindingsConnection conn, long oref, string clsName, ADO.IRISObject nativeObject)
		{
			this.conn = conn;
			this.oref = oref;
			this.className = clsName;
			this.nativeObject = nativeObject;
			this.isConnected = true;
		}

		public long Oref => oref;

		public string ClassName => className;

		public ADO.IRISObject NativeObject
		{
			get => nativeObject;
			set => nativeObject = value;
		}

		public BindingsConnection Connection => conn;

		public virtual string ClassServerName()
		{
			return "";
		}

		public virtual MetaInfo.GenRuntimeClassDef GetRuntimeMetaInfoWrapper()
		{
			return null;
		}

		public virtual void AddToRuntimeMetaInfoClassListWrapper(List<string> list)
		{
		}

		public virtual void ValidateRuntimeMetaInfoWrapper(BindingsConnection conn)
		{
		}

		public bool IsClassGenerated => IsClassGeneratedImpl();

		public virtual bool IsClassGeneratedImpl()
		{
			return false;
		}

		/// <summary>
		/// A server object description has the form "oref@class", for example "5@Sample.Person".
		/// Without the '@' the class is null.
		/// </summary>
		public static void ParseObjDescr(string objDescr, out long oref, out string srvClassName)
		{
			int at = objDescr.IndexOf('@');
			if (at < 0)
			{
				oref = -1;
				srvClassName = null;
				return;
			}
			oref = long.Parse(objDescr.Substring(0, at));
			srvClassName = objDescr.Substring(at + 1);
		}

		/// <summary>
		/// The proxy of a server object the server returned: registered with the connection, or the
		/// one already registered for the same oref.
		/// </summary>
		internal static IIRISObject GetNext(BindingsConnection conn, string objDescr, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType, ADO.IRISObject nativeObject)
		{
			long oref;
			string srvClassName;
			ParseObjDescr(objDescr, out oref, out srvClassName);
			return conn.AddProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType, nativeObject);
		}

		/// <summary>
		/// Writes the object as its description "oref@class", or an empty element for null.
		/// </summary>
		internal static void PutNext(MsgWriter writer, IIRISObject obj)
		{
			if (obj == null)
				writer.PutNext();
			else
				writer.PutNext(obj.Oref.ToString() + "@" + obj.ClassName);
		}

		/// <summary>
		/// Reads an object description written by PutNext. An empty element gives null.
		/// </summary>
		internal static IIRISObject GetNext(BindingsConnection conn, MsgReader reader, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType)
		{
			string objDescr;
			reader.GetNext(out objDescr);
			if (objDescr == null || objDescr.Length == 0)
				return null;
			return GetNext(conn, objDescr, objTypeId, colnTypeId, clientType, null);
		}

		#region Connection and reference counting

		public bool IsConnected => isConnected;

		public void AssertIsConnected()
		{
			if (!isConnected)
				throw new IRISDisconnectedObjectException("The proxy object is not connected to a server object.");
		}

		public static void AddRef(IIRISObject obj)
		{
			obj.Connection.AddRef(obj);
		}

		/// <summary>
		/// A proxy no longer connected holds no reference and counts 0.
		/// </summary>
		public static int GetRefCount(IIRISObject obj)
		{
			if (!obj.IsConnected)
				return 0;
			return obj.Connection.GetRefCount(obj.Oref);
		}

		public void AddRef()
		{
			AddRef(this);
		}

		public int RefCount => GetRefCount(this);

		/// <summary>
		/// Releases one reference. The last one closes the server object, releases the object-valued
		/// properties and leaves the proxy disconnected.
		/// </summary>
		public virtual void Close(bool useCache)
		{
			if (!isConnected)
				return;
			if (conn.CloseProxyObj(this, useCache) == 0)
			{
				CloseObjProperties();
				isConnected = false;
			}
		}

		public void Close()
		{
			Close(true);
		}

		public void Dispose()
		{
			Close();
		}

		/// <summary>
		/// Detaches the proxy from the server object without any server call. The connection stays
		/// known.
		/// </summary>
		public void DropConnection()
		{
			isConnected = false;
		}

		#endregion

		#region Server calls

		public void GetPropertyS(string propName, int ii, int jj, IRISMethodSignature sig)
		{
			bool sentMsg;
			conn.GetProperty(this, propName, ii, jj, sig, out sentMsg);
		}

		public void GetPropertyS(string propName, IRISMethodSignature sig)
		{
			GetPropertyS(propName, 0, 0, sig);
		}

		public void GetProperty(string propName, IRISMethodSignature sig)
		{
			GetPropertyS(propName, sig);
		}

		public void SetPropertyS(string propName, IRISMethodSignature sig, int ii, int jj, int modFlag)
		{
			bool sentMsg;
			conn.SetProperty(this, propName, ii, jj, modFlag, sig, out sentMsg);
			IsModified = true;
		}

		public void SetPropertyS(string propName, IRISMethodSignature sig)
		{
			SetPropertyS(propName, sig, 0, 0, 0);
		}

		public void SetProperty(string propName, IRISMethodSignature sig)
		{
			SetPropertyS(propName, sig);
		}

		public void RunMethodS(string mtdName, IRISMethodSignature sig)
		{
			conn.RunMethod(this, mtdName, sig);
		}

		public static void RunClassMethodS(BindingsConnection conn, string clsName, string mtdName, IRISMethodSignature sig)
		{
			conn.RunClassMethod(clsName, mtdName, sig);
		}

		#endregion

		#region Object-valued properties

		/// <summary>
		/// Keeps val as the proxy of the property. A replaced proxy loses this owner and the
		/// reference held for it; the new one gains both.
		/// </summary>
		internal void UpdatePropertyRef(string propName, IIRISObject val, bool fromGet)
		{
			if (properties == null)
				properties = new Dictionary<string, IIRISObject>();
			IIRISObject old;
			properties.TryGetValue(propName, out old);
			if (old == val)
				return;
			if (old != null)
			{
				old.RemovePropertyOwner(this, propName);
				old.Close();
			}
			if (val == null)
			{
				properties.Remove(propName);
				return;
			}
			properties[propName] = val;
			val.AddRef();
			val.AddPropertyOwner(this, propName);
		}

		internal void CloseObjProperties()
		{
			if (properties == null)
				return;
			foreach (KeyValuePair<string, IIRISObject> prop in properties)
			{
				prop.Value.RemovePropertyOwner(this, prop.Key);
				prop.Value.Close();
			}
			properties.Clear();
		}

		internal void MarkPropertySwizzled(string propName)
		{
			if (swizzledProperties == null)
				swizzledProperties = new List<string>();
			if (!swizzledProperties.Contains(propName))
				swizzledProperties.Add(propName);
		}

		/// <summary>
		/// The connection's AddPropertyOwnerCallback, when set, decides whether the owner is kept.
		/// </summary>
		public void AddPropertyOwner(IIRISObject owner, string propName)
		{
			if (conn != null && conn.AddPropertyOwnerCallback != null && !conn.AddPropertyOwnerCallback(this, owner, propName))
				return;
			if (propertyOwners == null)
				propertyOwners = new List<KeyValuePair<IIRISObject, string>>();
			propertyOwners.Add(new KeyValuePair<IIRISObject, string>(owner, propName));
		}

		public void RemovePropertyOwner(IIRISObject owner, string propName)
		{
			if (propertyOwners == null)
				return;
			propertyOwners.RemoveAll(entry => entry.Key == owner && entry.Value == propName);
		}

		public void RemovePropertyOwner(IIRISObject owner)
		{
			if (propertyOwners == null)
				return;
			propertyOwners.RemoveAll(entry => entry.Key == owner);
		}

		public List<IIRISObject> GetPropertyOwners()
		{
			List<IIRISObject> owners = new List<IIRISObject>();
			if (propertyOwners != null)
				foreach (KeyValuePair<IIRISObject, string> entry in propertyOwners)
					if (!owners.Contains(entry.Key))
						owners.Add(entry.Key);
			return owners;
		}

		public bool IsModified
		{
			get => isModified;
			set => isModified = value;
		}

		public bool IsDescendantModified
		{
			get => isDescendantModified;
			set => isDescendantModified = value;
		}

		/// <summary>
		/// Marks every owner, and their owners in turn. An owner already marked is not walked again.
		/// </summary>
		public void MarkPropertyOwnersDescendantModified()
		{
			foreach (IIRISObject owner in GetPropertyOwners())
			{
				if (owner.IsDescendantModified)
					continue;
				owner.IsDescendantModified = true;
				owner.MarkPropertyOwnersDescendantModified();
			}
		}

		#endregion

		#region Property change notification

		public event PropertyChangedEventHandler PropertyChanged;

		internal void NotifyPropertyChanged(string propName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propName));
		}

		/// <summary>
		/// Queues a property whose change is announced by the next NotifyPropertiesChanged.
		/// </summary>
		internal void AddChangedProperty(string propName)
		{
			if (changedProperties == null)
				changedProperties = new List<string>();
			if (!changedProperties.Contains(propName))
				changedProperties.Add(propName);
		}

		internal void NotifyPropertiesChanged()
		{
			if (changedProperties == null)
				return;
			List<string> names = changedProperties;
			changedProperties = null;
			foreach (string name in names)
				NotifyPropertyChanged(name);
		}

		#endregion
	}
}
