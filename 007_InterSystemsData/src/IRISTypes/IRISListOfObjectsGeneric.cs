/*
 * Adds a typed IList<T> view over IRISListOfObjects. Each member forwards to the untyped base, and
 * reads cast with as, so an element of another type comes back as null. The typed enumerator wraps
 * the base one and keeps its one-at-a-time loading. IRISLibListOfObjects binds the untyped list to
 * the server class %Library.ListOfObjects when it is given a connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISTypes
{
	public class IRISListOfObjects<T> : IRISListOfObjects, IList<T> where T : class, IIRISObject
	{
		public IRISListOfObjects()
		{
		}


		#region IList<T> Members

		public T this[int idx]
		{
		    get { return base[idx] as T; }
			set { base[idx] = value; }
		}


		public void Add(T item)
		{
			base.Add(item);
		}


		public bool Contains(T item)
		{
			return base.Contains(item);
		}


		public void CopyTo(T[] array, int arrayIndex)
		{
			base.CopyTo(array, arrayIndex);
		}


		public int IndexOf(T item)
		{
		    return base.IndexOf(item);
		}


		public void Insert(int index, T item)
		{
		    base.Insert(index, item);
		}


		public bool Remove(T item)
		{
			// IndexOf first opens every element; an item that is absent yields false without
			// calling RemoveAt.
			int idx = IndexOf(item);
			if (idx == -1)
				return false;
			RemoveAt(idx);
			return true;
		}

		#endregion


		#region IEnumerable<T> Members

		public IEnumerator<T> GetEnumerator()
		{
			return new Enumerator(base.GetEnumerator() as IRISListOfObjects.Enumerator);
		}

		#endregion


		#region Nested type: Enumerator

		internal class Enumerator : IEnumerator<T>
		{
			IRISListOfObjects.Enumerator enumeratorImpl;

			public Enumerator(IRISListOfObjects.Enumerator val)
			{
				this.enumeratorImpl = val;
			}

			#region IEnumerator<T> Members

			public T Current
			{
				get { return enumeratorImpl.Current as T; }
			}

			#endregion


			#region IEnumerator Members

			object IEnumerator.Current
			{
				get { return enumeratorImpl.Current; }
			}


			public bool MoveNext()
			{
				return enumeratorImpl.MoveNext();
			}


			public void Reset()
			{
				enumeratorImpl.Reset();
			}

			#endregion


			#region IDisposable Members

			/// <summary>
			/// The wrapper holds nothing that needs releasing.
			/// </summary>
			public void Dispose()
			{
			}

			#endregion
		}

		#endregion
	}


	public class IRISLibListOfObjects : IRISListOfObjects
	{
		public IRISLibListOfObjects(BindingsConnection conn) : base(conn, "%Library.ListOfObjects")
		{
		}


		public IRISLibListOfObjects()
		{
		}
	}
}
