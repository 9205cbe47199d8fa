/*
 * Adapts a StringCollection's typed StringEnumerator to the non-generic IEnumerator interface by
 * passing Reset, Current and MoveNext straight to it.
 */
using System.Collections;
using System.Collections.Specialized;

namespace InterSystems.CacheNetWizard
{
	/// <summary>
	/// Summary description for EnumeratorAdaptor used to emulate 1.0 functionality
	/// </summary>
	internal class EnumeratorAdaptor : IEnumerator
	{
		private StringEnumerator m_IEnumerator;
		internal EnumeratorAdaptor(StringCollection p_Collection)
		{
			// The enumerator is taken once here, so Reset rewinds this same enumerator rather than
			// making a new one.
			m_IEnumerator = p_Collection.GetEnumerator();
		}

		public void Reset()
		{
			m_IEnumerator.Reset();
		}

		public object Current
		{
			get 
			{
				return m_IEnumerator.Current;
			}
		}

		public bool MoveNext()
		{
			return m_IEnumerator.MoveNext();
		}


	}
}
