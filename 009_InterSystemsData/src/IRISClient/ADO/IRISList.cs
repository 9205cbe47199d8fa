using System;
using System.Collections.Generic;
using System.Text;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient.ADO {
  /// <summary>
  /// The native API's list: an ordered run of elements in the server's list format, built and read
  /// with the project's list codec (IRISListBuilder, DBList). Positions are 1-based. A position past
  /// the end reads as null; setting one pads the gap with empty elements. A nested list is one
  /// element holding the inner list's bytes.
  /// </summary>
  public class IRISList {
    private IRISListBuilder list;

    public IRISList() {
      list = new IRISListBuilder(DBList.UNICODELOCALE);
    }

    internal IRISList(byte[] buffer, int length, Encoding locale, bool compactDoubleEnabled) {
      list = new IRISListBuilder(locale, compactDoubleEnabled);
      list.Append(buffer, 0, length);
    }

    internal bool IsCompactDoubleEnabled {
      get { return list.IsCompactDoubleEnabled(); }
    }

    internal byte[] getBuffer() {
      return list.GetBuffer();
    }

    internal Encoding GetLocale() {
      return list.GetLocale();
    }

    /// <summary>
    /// The encoded length in bytes.
    /// </summary>
    public int Size() {
      return list.GetLength();
    }

    /// <summary>
    /// The number of elements.
    /// </summary>
    public int Count() {
      int count = 0;
      ListItem item = new ListItem(list.GetBuffer(), list.GetLength());
      while (item.nextOffset < item.listBufferEnd) {
        DBList.GetListElement(item.nextOffset, item);
        count++;
      }
      return count;
    }

    /// <summary>
    /// Appends one element. An IRISList is appended as one nested element.
    /// </summary>
    public void Add(object value) {
      if (value is IRISList) {
        list.Set(value);
      } else {
        list.SetObject(value);
      }
    }

    /// <summary>
    /// Appends an empty (undefined) element.
    /// </summary>
    public void AddEmpty() {
      list.SetUndefined();
    }

    /// <summary>
    /// Replaces the element at index, or appends it after empty elements when index is past the
    /// end.
    /// </summary>
    public void Set(int index, object value) {
      byte[] buffer = list.GetBuffer();
      int length = list.GetLength();
      ListItem item = new ListItem(buffer, length);
      int position = 0;
      while (item.nextOffset < length && position < index - 1) {
        DBList.GetListElement(item.nextOffset, item);
        position++;
      }
      int start = item.nextOffset;
      if (position < index - 1 || start >= length) {
        // Past the end: pad, then append.
        for (; position < index - 1; position++) {
          list.SetUndefined();
        }
        Add(value);
        return;
      }
      int end = DBList.GetListElement(start, item);
      IRISListBuilder rebuilt = new IRISListBuilder(list.GetLocale(), list.IsCompactDoubleEnabled());
      rebuilt.Append(buffer, 0, start);
      list = rebuilt;
      Add(value);
      list.Append(buffer, end, length - end);
    }

    private ListItem GetItem(int index) {
      if (index < 1) {
        return null;
      }
      ListItem item = new ListItem(list.GetBuffer(), list.GetLength());
      for (int position = 0; position < index; position++) {
        if (item.nextOffset >= item.listBufferEnd) {
          return null;
        }
        DBList.GetListElement(item.nextOffset, item);
      }
      return item;
    }

    /// <summary>
    /// The element at index as the codec decodes it (string, long, decimal, double...); null when
    /// empty or past the end.
    /// </summary>
    public object Get(int index) {
      ListItem item = GetItem(index);
      if (item == null || item.isNull) {
        return null;
      }
      return DBList.GetObject(item, list.GetLocale(), false);
    }

    public string GetString(int index) {
      ListItem item = GetItem(index);
      if (item == null || item.isNull) {
        return null;
      }
      return DBList.GetString(item, list.GetLocale());
    }

    public int? GetInt32(int index) {
      ListItem item = GetItem(index);
      if (item == null || item.isNull) {
        return null;
      }
      return DBList.GetInt(item);
    }

    /// <summary>
    /// The nested list at index; null when empty or past the end.
    /// </summary>
    public IRISList GetIRISList(int index) {
      ListItem item = GetItem(index);
      if (item == null || item.isNull) {
        return null;
      }
      byte[] inner = DBList.GetByteArray(item);
      return new IRISList(inner, inner.Length, list.GetLocale(), list.IsCompactDoubleEnabled());
    }

    /// <summary>
    /// The elements in order, each as Get gives it.
    /// </summary>
    public List<object> ToList() {
      List<object> values = new List<object>();
      ListItem item = new ListItem(list.GetBuffer(), list.GetLength());
      while (item.nextOffset < item.listBufferEnd) {
        DBList.GetListElement(item.nextOffset, item);
        values.Add(item.isNull ? null : DBList.GetObject(item, list.GetLocale(), false));
      }
      return values;
    }

    public void Clear() {
      list.clearList();
    }

    /// <summary>
    /// A new list holding the elements of first followed by those of second; a null list counts as
    /// empty.
    /// </summary>
    public static IRISList Concat(IRISList first, IRISList second) {
      IRISList result = new IRISList();
      if (first != null) {
        result.list = new IRISListBuilder(first.list.GetLocale(), first.list.IsCompactDoubleEnabled());
        result.list.Append(first.list.GetBuffer(), 0, first.list.GetLength());
      }
      if (second != null) {
        result.list.Append(second.list.GetBuffer(), 0, second.list.GetLength());
      }
      return result;
    }

    /// <summary>
    /// Two lists are equal when they have the same number of elements and each pair of elements
    /// is of the same type family (DBList.GetListTypeFamily) with the same value. Empty elements
    /// equal empty elements of the same kind.
    /// </summary>
    public override bool Equals(object obj) {
      IRISList other = obj as IRISList;
      if ((object)other == null) {
        return false;
      }
      ListItem mine = new ListItem(list.GetBuffer(), list.GetLength());
      ListItem theirs = new ListItem(other.list.GetBuffer(), other.list.GetLength());
      while (mine.nextOffset < mine.listBufferEnd && theirs.nextOffset < theirs.listBufferEnd) {
        DBList.GetListElement(mine.nextOffset, mine);
        DBList.GetListElement(theirs.nextOffset, theirs);
        if (mine.isNull || theirs.isNull) {
          if (mine.isNull != theirs.isNull || mine.type != theirs.type) {
            return false;
          }
          continue;
        }
        string family = DBList.GetListTypeFamily(mine);
        if (family != DBList.GetListTypeFamily(theirs)) {
          return false;
        }
        switch (family) {
          case "%long":
            if (DBList.GetLong(mine) != DBList.GetLong(theirs)) {
              return false;
            }
            break;
          case "%double":
            if (DBList.GetDouble(mine) != DBList.GetDouble(theirs)) {
              return false;
            }
            break;
          default:
            if (DBList.GetString(mine, list.GetLocale()) != DBList.GetString(theirs, other.list.GetLocale())) {
              return false;
            }
            break;
        }
      }
      return mine.nextOffset >= mine.listBufferEnd && theirs.nextOffset >= theirs.listBufferEnd;
    }

    public override int GetHashCode() {
      return Count();
    }

    public static bool operator ==(IRISList left, IRISList right) {
      if ((object)left == null) {
        return (object)right == null;
      }
      return left.Equals(right);
    }

    public static bool operator !=(IRISList left, IRISList right) {
      return !(left == right);
    }
  }
}
