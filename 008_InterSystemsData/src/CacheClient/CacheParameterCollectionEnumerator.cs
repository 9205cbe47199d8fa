/*
 * Walks a CacheParameterCollection through its user indexer, skipping parser-added parameters;
 * _index is -1 before the first MoveNext and -2 once finished or when Reset finds it empty.
 */
using System;
using System.Collections;

namespace InterSystems.Data.CacheClient {
	internal class CacheParameterCollectionEnumerator : IEnumerator {
		private CacheParameterCollection pc;
		private int _index;

		internal CacheParameterCollectionEnumerator(CacheParameterCollection parametercollection) {
            pc = parametercollection;
            Reset ();
		}

		// IEnumerator
		public virtual bool MoveNext() {
            if (_index < -1)
              return false;
            _index++;
            if (_index == pc.Count) {
              _index = -2;
              return false;
            }
            return true;
		}

		// IEnumerator
		public virtual void Reset() {
			if (pc.Count == 0) {
				_index = -2;
				return;
			}
			_index = -1;
		}

		// IEnumerator
		public virtual object Current {
			get {
				if (_index < 0)
					return new InvalidOperationException ("Invalid Enumerator");
				return pc[_index];
			}
		}
	}
}
