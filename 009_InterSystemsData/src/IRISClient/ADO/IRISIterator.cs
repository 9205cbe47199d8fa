using System;
using System.Collections;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient.ADO {
  /// <summary>
  /// Walks the subscripts directly below a global node, forwards (direction 1) or backwards
  /// (direction -1). Each step asks the server for the next subscript and its value (IRIS.GetNextNode);
  /// an empty subscript ends the walk. Current is the node's value, CurrentSubscript its subscript.
  /// </summary>
  public class IRISIterator : IEnumerator, IEnumerable {
    private IRIS iris;
    private string globalName;
    private int direction;
    private object[] subscripts;
    private object currentSubscript;
    private object currentValue;
    private bool atEnd;

    internal IRISIterator(IRIS iris, string globalName, int direction, params object[] subscripts) {
      this.iris = iris;
      this.globalName = globalName;
      this.direction = direction;
      this.subscripts = subscripts ?? new object[0];
      Reset();
    }

    /// <summary>
    /// The subscript of the node the iterator stands on; null before the first MoveNext and after
    /// the end.
    /// </summary>
    public object CurrentSubscript {
      get { return currentSubscript; }
    }

    /// <summary>
    /// The value of the node the iterator stands on.
    /// </summary>
    public object Current {
      get { return currentValue; }
    }

    public bool MoveNext() {
      if (atEnd) {
        return false;
      }
      // The last subscript seen is the starting point; "" starts before the first one.
      object[] reference = new object[subscripts.Length + 1];
      Array.Copy(subscripts, reference, subscripts.Length);
      reference[subscripts.Length] = currentSubscript ?? "";
      ListItem[] node = iris.GetNextNode(direction < 0, globalName, reference);
      if (node[0].isNull) {
        atEnd = true;
        currentSubscript = null;
        currentValue = null;
        return false;
      }
      currentSubscript = iris.DecodeObject(node[0]);
      currentValue = iris.DecodeObject(node[1]);
      return true;
    }

    public void Reset() {
      currentSubscript = null;
      currentValue = null;
      atEnd = false;
    }

    public IEnumerator GetEnumerator() {
      return this;
    }
  }
}
