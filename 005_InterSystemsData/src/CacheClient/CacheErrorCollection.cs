/*
 * Wraps an ArrayList of CacheError objects and presents it to public callers as a read-only
 * ICollection. Only code in this assembly can create it or add to it, through the internal
 * members. The indexer, enumeration and CopyTo all pass through to the list, so they report errors
 * in the order they were added.
 */
using System;
using System.Collections;

namespace InterSystems.Data.CacheClient
{
  /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheErrorCollection"]/*'/>
  public sealed class CacheErrorCollection : ICollection
	{
    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheErrorCollection.Count"]/*'/>
		public int Count		
		{
			get 
			{
				return errors.Count;
			}
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheErrorCollection.IsSynchronized"]/*'/>
		bool ICollection.IsSynchronized
		{
			get 
			{
				// The collection reports itself as not synchronized, and SyncRoot hands back the
				// collection itself for callers that lock around it.
				return false;
			}
		}

    /// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheErrorCollection.SyncRoot"]/*'/>
		object ICollection.SyncRoot
		{
			get 
			{
				return this;
			}
		}

		/// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheErrorCollection.this[int]"]/*'/>
		public CacheError this[int index] 
		{
			get 
			{
				// An index outside 0..Count-1 throws ArgumentOutOfRangeException from ArrayList,
				// and the cast assumes every entry is a CacheError.
				return (CacheError) errors[index];
			}
		}

		internal CacheErrorCollection()
		{
			errors = new ArrayList();
		}

		internal void Add(CacheError error)
		{
			// Null or repeated errors are stored as given.
			errors.Add(error);
		}

		/// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheErrorCollection.CopyTo"]/*'/>
		public void CopyTo(Array array, int index) 
		{
			errors.CopyTo(array, index);
		}

		/// <include file='InterSystems.Data.CacheClient.Overview.xml' path='docs/member[@name="CacheErrorCollection.GetEnumerator"]/*'/>
		public IEnumerator GetEnumerator() 
		{
			return errors.GetEnumerator();
		}

		private ArrayList errors;
	}
}
