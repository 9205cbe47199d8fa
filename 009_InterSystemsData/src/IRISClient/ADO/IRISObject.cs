using System;
using System.Collections.Generic;

namespace InterSystems.Data.IRISClient.ADO {
  /// <summary>
  /// The native API's handle on a server object, known by its oref. Method calls and property
  /// access go through the IRIS instance of the calling thread for the object's connection. The
  /// handle registers itself with the connection when made; closing it, or its collection, queues
  /// the oref for release on the server.
  /// </summary>
  public class IRISObject : IDisposable {
    /// <summary>
    /// One IRIS per connection and thread, since an IRIS has its own message streams. The
    /// connection removes its entry when it closes.
    /// </summary>
    [ThreadStatic]
    internal static Dictionary<IRISADOConnection, IRIS> threadLocalIrisMap;

    private IRISADOConnection connection;
    internal string oref;
    internal bool closed;
    private Dictionary<string, object> cachedValues = new Dictionary<string, object>();

    internal IRISObject(IRISADOConnection connection, string oref) {
      this.connection = connection;
      this.oref = oref;
      connection.registry_IRISObject_insert(oref, new WeakReference(this));
    }

    ~IRISObject() {
      Release();
    }

    /// <summary>
    /// When set, property values set through this handle are kept, and a later get of the same
    /// property answers from them without a server call.
    /// </summary>
    public bool UseCachedValues { get; set; }

    public IRIS iris {
      get {
        if (threadLocalIrisMap == null) {
          threadLocalIrisMap = new Dictionary<IRISADOConnection, IRIS>();
        }
        IRIS value;
        if (!threadLocalIrisMap.TryGetValue(connection, out value) || value.IsClosed()) {
          value = IRIS.CreateIRIS(connection);
          threadLocalIrisMap[connection] = value;
        }
        return value;
      }
    }

    public string GetOREF() {
      return oref;
    }

    internal bool GetFromCache(string propertyName, byte returnType, out object cachedValue) {
      object value;
      if (!cachedValues.TryGetValue(propertyName, out value)) {
        cachedValue = null;
        return false;
      }
      if (value == null) {
        cachedValue = null;
        return true;
      }
      switch (returnType) {
        case IRIS.EXT_TYPE_LONG:
          cachedValue = Convert.ToInt64(value);
          break;
        case IRIS.EXT_TYPE_DOUBLE:
          cachedValue = Convert.ToDouble(value);
          break;
        case IRIS.EXT_TYPE_BOOL:
          cachedValue = Convert.ToBoolean(value);
          break;
        case IRIS.EXT_TYPE_DECIMAL:
          cachedValue = Convert.ToDecimal(value);
          break;
        case IRIS.EXT_TYPE_STR:
          cachedValue = Convert.ToString(value);
          break;
        default:
          cachedValue = value;
          break;
      }
      return true;
    }

    internal void UpdateCache(string propertyName, object value) {
      cachedValues[propertyName] = value;
    }

    public object Invoke(string methodName, params object[] args) {
      return iris.InstanceMethodObject(this, methodName, args);
    }

    public object InvokeObject(string methodName, params object[] args) {
      return iris.InstanceMethodObject(this, methodName, args);
    }

    public void InvokeVoid(string methodName, params object[] args) {
      iris.InstanceMethodVoid(this, methodName, args);
    }

    public string InvokeString(string methodName, params object[] args) {
      return iris.InstanceMethodString(this, methodName, args);
    }

    public bool? InvokeBool(string methodName, params object[] args) {
      return iris.InstanceMethodBool(this, methodName, args);
    }

    public byte[] InvokeBytes(string methodName, params object[] args) {
      return iris.InstanceMethodBytes(this, methodName, args);
    }

    public decimal? InvokeDecimal(string methodName, params object[] args) {
      return iris.InstanceMethodDecimal(this, methodName, args);
    }

    public double? InvokeDouble(string methodName, params object[] args) {
      return iris.InstanceMethodDouble(this, methodName, args);
    }

    public long? InvokeLong(string methodName, params object[] args) {
      return iris.InstanceMethodLong(this, methodName, args);
    }

    public IRISList InvokeIRISList(string methodName, params object[] args) {
      return iris.InstanceMethodIRISList(this, methodName, args);
    }

    public object Get(string propertyName) {
      return iris.InstancePropertyGetObject(this, propertyName);
    }

    public byte[] GetBytes(string propertyName) {
      return iris.InstancePropertyGetBytes(this, propertyName);
    }

    public bool? GetBool(string propertyName) {
      return iris.InstancePropertyGetBool(this, propertyName);
    }

    public decimal? GetDecimal(string propertyName) {
      return iris.InstancePropertyGetDecimal(this, propertyName);
    }

    public double? GetDouble(string propertyName) {
      return iris.InstancePropertyGetDouble(this, propertyName);
    }

    public long? GetLong(string propertyName) {
      return iris.InstancePropertyGetLong(this, propertyName);
    }

    public string GetString(string propertyName) {
      return iris.InstancePropertyGetString(this, propertyName);
    }

    public IRISList GetIRISList(string propertyName) {
      return iris.InstancePropertyGetIRISList(this, propertyName);
    }

    public void Set(string propertyName, object value) {
      iris.InstancePropertySet(this, propertyName, value);
    }

    /// <summary>
    /// Closes the handle: later calls through it fail, and the oref is queued for release on the
    /// server with the next call that flushes the queue.
    /// </summary>
    public void Dispose() {
      Release();
      GC.SuppressFinalize(this);
    }

    private void Release() {
      if (closed) {
        return;
      }
      closed = true;
      connection.registry_IRISObject_remove_by_oref(oref);
      if (!connection.IsClosed) {
        lock (connection.registry_closed_IRISObject) {
          connection.registry_closed_IRISObject.Add(oref);
        }
      }
    }
  }
}
