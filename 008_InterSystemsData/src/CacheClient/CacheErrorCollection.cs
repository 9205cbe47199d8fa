using System;
using System.Collections;

namespace InterSystems.Data.CacheClient
{
	//
	// Summary:
	//     Implements a collection of errors returned by Caché.
	public sealed class CacheErrorCollection : ICollection, IEnumerable
	{
		/// <summary>
		/// Elements are untyped; only CacheError is ever added, and the indexer relies on that when
		/// it casts.
		/// </summary>
		ArrayList errors;

		internal CacheErrorCollection ()
		{
			this.errors = new ArrayList ();
		}

		// Add an error to the collecion
		internal void Add (CacheError error)
		{
			this.errors.Add (error);
		}

		//
		// Summary:
		//     Copies the elements of the collection to an System.Array starting at a
		//     particular System.Array index.
		public void CopyTo (Array array, int index)
		{
			// Throws if the array is too short to hold Count elements from the given index.
			this.errors.CopyTo (array, index);
		}

		//
		// Summary:
		//     Returns an enumerator that iterates through the collection.
		//
		// Returns:
		//     An System.Collections.IEnumerator that can be used to iterate through the collection.
		public IEnumerator GetEnumerator ()
		{
			return this.errors.GetEnumerator ();
		}

		/// <summary>
		/// Not synchronized; callers that share a collection across threads must lock on SyncRoot
		/// themselves.
		/// </summary>
		bool ICollection.IsSynchronized
		{
			get
			{
				return false;
			}
		}

		//
		// Summary:
		//     Gets an object that can be used to synchronize access to the collection.
		//
		// Returns:
		//     The collection itself.
		object ICollection.SyncRoot
		{
			get
			{
				return this;
			}
		}

		//
		// Summary:
		//     Gets the number of errors in the collection.
		//
		// Returns:
		//     An System.Int32 value that indicates the number of errors that were received
		//     from Caché.
		public Int32 Count
		{
			get
			{
				return this.errors.Count;
			}
		}

		//
		// Summary:
		//     Gets the error at the specified index.
		//
		// Parameters:
		//   index:
		//     Zero-relative index of the error to get.
		//
		// Returns:
		//     The CacheError at the specified index.
		public CacheError this [Int32 index]
		{
			get
			{
				// An index outside 0 to Count - 1 throws ArgumentOutOfRangeException.
				return (CacheError)this.errors [index];
			}
		}
	}
}
