/*
 * Keeps a command's parameters in one list that mixes user parameters with parameters flagged
 * m_parseradded. Every public index, Count, lookup, copy and enumeration sees only the user
 * parameters. GetUserIndex and GetInternalIndex translate between the two numberings, and most
 * mutations first call OnSchemaChanging so the owning command is marked unprepared. Validate
 * allows a parameter to belong to at most one collection, keeps names unique without regard to
 * case, and fills in empty names. Internal and static helpers let callers drop, count, keep or
 * promote parser-added parameters and realign a parameter list to another list's order.
 */
using System;
using System.Collections;
using System.Data.Common;
using System.Globalization;

namespace InterSystems.Data.CacheClient {
	public sealed class CacheParameterCollection : System.Data.Common.DbParameterCollection {
		//member vars
		internal bool m_parserSetParameter;
           
				//store the CacheParams here
		internal ArrayList items;

		/// <summary>
		/// The owning command. OnSchemaChanging uses it only when non-null, while Connection
		/// dereferences it without a check.
		/// </summary>
		CacheCommand parent;

		internal CacheParameterCollection(CacheCommand parent) {
			this.parent = parent;
			this.m_parserSetParameter = false;
		}

		//another constructor
		internal CacheParameterCollection(CacheParameterCollection origCollection) {
			this.parent = origCollection.parent;
			if (origCollection.items != null) {
				// ArrayList.Clone is shallow, so both collections share the same CacheParameter
				// objects, and nothing here changes their Parent.
				items = (ArrayList)origCollection.items.Clone();
			}
			this.m_parserSetParameter = false;
		}

		public override int Add(object value) {
			ValidateType(value);
			Add((CacheParameter)value);
            // The parameter was appended at the end, so as a user parameter it has the last user
            // index: with two user parameters already present, this returns 2.
            return Count -1; 
		}

		public CacheParameter Add(CacheParameter value) {
            OnSchemaChanging ();
			AddWithoutEvents(value);
			return value;
		}

		public CacheParameter Add(string parameterName, Object value)
		{
			// Duplicate names are rejected before a parameter is built. Contains(string) ignores
			// case, so "@Id" and "@ID" collide.
			if( Contains (parameterName) ) {
				throw new ArgumentException( "The parameter name is not unique." );}
			
			return Add( new CacheParameter( parameterName, value ));
		}

		public CacheParameter Add (string parameterName, CacheDbType cacheType)
		{
			if( Contains (parameterName) ) {
				throw new ArgumentException( "The parameter name is not unique." );}
		        return Add (new CacheParameter (parameterName, cacheType));
		}
		public CacheParameter Add (string parameterName, CacheDbType cacheType, int size)
		{
			if( Contains (parameterName) ) {
				throw new ArgumentException( "The parameter name is not unique." );}

		        return Add (new CacheParameter (parameterName, cacheType, size));
		}

		public CacheParameter Add (string parameterName, CacheDbType cacheType, int size, string sourceColumn)
		{
			
			if( Contains (parameterName) ) {
				throw new ArgumentException( "The parameter name is not unique." );}

		        return Add(new CacheParameter(parameterName, cacheType, size, sourceColumn));
		}

		private void AddWithoutEvents (CacheParameter value)		
		{
			
			// Validate runs before Parent is set, so a parameter already owned elsewhere is
			// rejected and an empty name is replaced by a generated one.
			Validate (-1, value);
			value.Parent = this;
			ArrayList().Add (value);
			
		}

		public CacheParameter AddWithValue( string parameterName, Object value)
		{
			// No name check here; a duplicate still fails inside Validate with an
			// ArgumentException.
			return Add( new CacheParameter( parameterName, value));
	    }

		/// <summary>
		/// Creates the list on first need. IsSynchronized, SyncRoot, IsFixedSize and IsReadOnly
		/// also go through here, so reading them creates the list.
		/// </summary>
		internal ArrayList ArrayList () {
			if (this.items == null) {
				this.items = new ArrayList();		
			}
            
			return this.items;
		}
		public override void Clear () {			
			// Count sees only user parameters, so a list holding only parser-added ones is left
			// untouched and the command is not marked unprepared.
			if(0 < Count) {
                OnSchemaChanging ();
				ClearWithoutEvents();
			}
		}

		private void ClearWithoutEvents() {
			if(null != items) {
				int len = items.Count;
				for (int i = 0; i < len; i++) {
					// Detaching each parameter lets it be added to another collection later,
					// because Validate rejects parameters whose Parent is a different collection.
					object a = items[i];
                    ((CacheParameter)a).Parent=null;
                }
				items.Clear();
				this.m_parserSetParameter = false;
			}
		}

		internal void ClearParserParameters () {
			if (items != null && m_parserSetParameter) {
				int i = 0;
				// The index advances only when nothing is removed, because RemoveAt shifts the
				// next item into position i.
				while (i < items.Count) {
					if (((CacheParameter)items[i]).m_parseradded) {
						items.RemoveAt (i);
					}
					else {
						i++;
					}
				}
				this.m_parserSetParameter = false;
			}
		}

		internal void markAllParametersAsUser () {
			if (items != null) {
				for (int i = 0; i < items.Count; i++) {
                    CacheParameter p = (CacheParameter)items[i];
                    // Literals the parser replaced stay parser parameters.
                    if (p.m_mode != PARAM_MODE.REPLACED_LITERAL && p.m_mode != PARAM_MODE.IMPLICITLY_CONVERTED && p.m_mode != PARAM_MODE.NULL) {
                        // Clearing the flag turns the parameter into a user one, so it starts
                        // counting in Count and in every public index.
                        p.m_parseradded = false;
                    }
                }
			}
		}
        
		/// <summary>
		/// True as soon as any item, user or parser-added, has REPLACED_LITERAL mode; false on an
		/// empty or missing list.
		/// </summary>
		internal bool ReplacedLiterals {
			get {
				bool replacedLiterals = false;
				if (items != null) {
					for (int i = 0; i < items.Count; i++) { 
					    CacheParameter param = (CacheParameter) items[i];
						if (param.m_mode == PARAM_MODE.REPLACED_LITERAL) {
							replacedLiterals = true; break;
						}
					}
				}
				return replacedLiterals;
			}
		}

		internal void TestForParserParameters () {
			// Recomputed from scratch, so the flag ends false when no parser-added parameter
			// remains.
			this.m_parserSetParameter = false;
			if (items != null) {
				for (int i = 0; i <	items.Count; i++) {
					if ( ((CacheParameter)items[i]).m_parseradded) {
						this.m_parserSetParameter = true;
					}
				}
			}
		}

		public bool Contains(CacheParameter value)
		{
			return (-1 != IndexOf(value));
		}

		public override bool Contains(Object value)
		{
			return (-1 != IndexOf(value));
		}

		public override bool Contains(string value)
		{
			return (-1 != IndexOf(value));
		}

		public override void CopyTo(Array array, int index)
		{
			try {
				if (items != null) {	
					int length = items.Count;
					// Counts only copied user parameters, so they land next to each other from
					// index: for [user A, parser P, user B] and index 3, A's clone goes to slot 3
					// and B's to slot 4.
					int userIndex = -1;
					for (int i = 0; i < length; ++i) {
						if (!((CacheParameter)items[i]).m_parseradded) {
							userIndex++;
							array.SetValue (((ICloneable)items[i]).Clone (), index+userIndex);
						}
					}
				}
			}
			catch (System.ArgumentOutOfRangeException) {
				// ArgumentException is caught last because the two exceptions above derive from
				// it.
				throw new System.ArgumentOutOfRangeException ("The index is not valid for the passed array.");
			}
			catch (System.ArgumentNullException) {
				throw new System.ArgumentNullException ("The array is null.");
			}
			catch (ArgumentException) {
				throw new ArgumentException ("The sum of index and the number of elements in the CacheParameterCollection is greater than the length of the array.");
			}
		}

		public override IEnumerator GetEnumerator()
		{
			return new CacheParameterCollectionEnumerator(this);
		}

		public int IndexOf(CacheParameter value)
		{
			return IndexOf((object)value);
		}

		/// <summary>
		/// Matches by EquivalentName rather than by reference, so another object with an equivalent
		/// name is found. Matches that map to user index -1 are skipped and the search continues.
		/// </summary>
		public override int IndexOf(object value) {
			if (null != value) {
				ValidateType(value);
				if (items != null) {
					int len = items.Count;
					for (int i = 0; i < len; ++i) {
						if (((CacheParameter)value).EquivalentName((CacheParameter)items[i])) {
							int idx = GetUserIndex(i);
							if (idx != -1) {
								return idx;
							}
						}
					}
				}
			}
			return -1;
		}

		override public int IndexOf(string parameterName) {
			if (items != null) {
				int i = 0;
				int len = items.Count;
				for (; i < len; i++) {
					// Compares under the current culture ignoring case, kana type and width, so
					// "@name" finds "@NAME".
					if (0 == System.Globalization.CultureInfo.CurrentCulture.CompareInfo.Compare(parameterName, ((CacheParameter)items [i]).ParameterName, CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth)) {
						return (GetUserIndex (i));

					}
				}

			}
			return -1;
		}

        /// <summary>
        /// Counts user parameters at positions 0 through internalindex and subtracts one. For [P,
        /// A, P, B], internal index 3 gives 1 and internal index 0 gives -1.
        /// </summary>
        private int GetUserIndex(int internalindex) {
            int i;
            int userindex = -1;

            if (items != null)
            {
                
                for (i = 0; i <= internalindex;i++) {
                    if (!((CacheParameter)items[i]).m_parseradded) {
                        userindex++;
                    }
                }
            }
            return userindex;

        }

        /// <summary>
        /// Walks the list to the userindex-th user parameter and returns its position; for [P, A,
        /// P, B], user index 1 returns 3.
        /// </summary>
        private int GetInternalIndex(int userindex) {
            int i,len; 
            if (items != null) {
				int internalindex = -1;
                len = items.Count;
                // An empty list accepts user index 0, so Insert(0, x) works before any parameter
                // exists. Any other miss ends in the exception.
                if (len == 0 && userindex == 0) {
                    return 0;
                }
				for (i = 0; i < len; i++) {
					if(!((CacheParameter)items[i]).m_parseradded) {
						internalindex++;
						if (internalindex == userindex){
							return i;
						}
					}
				}
            }
            throw new IndexOutOfRangeException("The index is not valid for the collection");
        }
		public override void Insert(int index, Object value)
		{
            OnSchemaChanging();
            ValidateType(value);
			Validate(-1, (CacheParameter)value);
			((CacheParameter)value).Parent = this;
			// Inserting at the mapped position puts the new parameter directly before the user
			// parameter now at index, after any parser-added ones that precede it.
			ArrayList().Insert(GetInternalIndex(index), value);
		}

		internal void OnSchemaChanging()
		{
            // Without a parent this is a no-op.
            if (parent != null) {
                parent.markUnprepared ();
            }
		}

		private void RangeCheck(int userindex)
		{
			// Checks against the user Count, so parser-added parameters can't be reached by index.
			if ((userindex < 0) || (Count <= userindex))
			{
				throw new IndexOutOfRangeException( "The index is not valid for the collection" );
			}

		}

		/// <summary>
		/// A missing name raises IndexOutOfRangeException here, while GetParameter(string) and
		/// SetParameter(string) raise ArgumentException instead.
		/// </summary>
		private int RangeCheck(string parameterName)
		{
			int index = IndexOf(parameterName);
			if( index < 0 ) {
				throw new IndexOutOfRangeException("The index is not valid for the collection" );}

			return index;
		}

		public override void Remove(Object value)
		{
			OnSchemaChanging();
		    ValidateType(value);
			// Lookup is by equivalent name, so the item removed may be a different object from
			// value. Its user index is mapped back to a list position first.
			int index = IndexOf((CacheParameter)value);
			if (-1 != index)
			{
				RemoveIndex (GetInternalIndex(index));
			}
			else
			{
				throw new SystemException( "You have attempted to remove an CacheParameter that is not contained in the collection");
			}
		}

		public override void RemoveAt(int index)
		{
            OnSchemaChanging();
			RangeCheck(index);
			RemoveIndex (GetInternalIndex(index));
		}

		public override void RemoveAt(string parameterName)
		{
			OnSchemaChanging();
			int index = RangeCheck(parameterName);
			RemoveIndex (GetInternalIndex (index));
		}

		private void RemoveIndex(int internalindex)
		{
			if(null != items) {
				((CacheParameter)(items[internalindex])).Parent = null;
				items.RemoveAt(internalindex);
			}
		}

		private void Replace(int userindex, CacheParameter newValue)
		{
			if(null != items) {
				// Passing userindex means the name of the slot being replaced does not count as a
				// duplicate.
				Validate(userindex, newValue);
				int internalindex = GetInternalIndex(userindex);
				((CacheParameter)(items[internalindex])).Parent = null;
				newValue.Parent = this;
				items[internalindex] = newValue;
			}
		}

		public void AddRange (CacheParameter[] values) {
			AddRange((Array)values);
		}

		public override void AddRange (Array values) {
			
			OnSchemaChanging ();
			
			if (null == values) {
				throw new ArgumentNullException();
			}
			// Every element's type is checked before any is added, so a wrongly typed element
			// leaves the collection unchanged. A later Validate failure can still leave earlier
			// elements added.
			foreach(object value in values) {
				ValidateType(value);
			}
			foreach (CacheParameter value in values) {	
				Validate (-1, value);
				Add( value);				
			}

		}

		override protected DbParameter GetParameter(int index) {
			RangeCheck(index);
			return this[index];
		}

		override protected DbParameter GetParameter(string parameterName) {
			int index = IndexOf(parameterName);
			if (index < 0) {
				throw new ArgumentException("The parameter name does not exist.");
			}
			return this[index];			
		}

		override protected void SetParameter(int index, DbParameter value) {
			
            OnSchemaChanging ();
			RangeCheck(index);
			Replace(index, (CacheParameter)value);
		}

		override protected void SetParameter(string parameterName, DbParameter value) {
			
                 OnSchemaChanging();
			int index = IndexOf(parameterName);
			if (index < 0) {
				throw new ArgumentException("The parameter name does not exist.");
			}
            Replace(index, (CacheParameter)value);

		}

		public CacheParameter this[int index] {
			get {
				RangeCheck(index);
				// this[0] is the first user parameter even when parser-added ones come earlier in
				// the list.
				return (CacheParameter)items[GetInternalIndex(index)];
			}
			set {
				OnSchemaChanging();
				RangeCheck(index);
				Replace(index, value);				
			}
		}
		new public CacheParameter this[string parameterName] {
			get {
				int index = RangeCheck(parameterName);
				return (CacheParameter)items[GetInternalIndex(index)];
			}
			set {
				OnSchemaChanging();
				int index = RangeCheck(parameterName);
				Replace(index, value);
			}
		}
		
		override public bool IsSynchronized {
			get{ return ArrayList().IsSynchronized; }
		}

		override public object SyncRoot {
			get { return ArrayList().SyncRoot; }
		}

		override public bool IsFixedSize {
			get{ return ArrayList().IsFixedSize; }
		}

		override public bool IsReadOnly {
			get { return ArrayList().IsReadOnly; }
		}

		private void Validate(int userindex, CacheParameter value) {
            if (value == null) {
            	throw new ArgumentNullException();
            }
			// A parameter owned elsewhere is rejected. One already in this collection passes only
			// when it sits at userindex, so re-adding it (userindex -1) fails.
			if (null != value.Parent) {
                if (this != value.Parent) {
			    	throw new ArgumentException("The parameter name is not unique.");
				}
				if (userindex != IndexOf (value)) {
					throw new ArgumentException("The parameter is not unique.");
			    }
			}
			// An empty name gets the first free "ParameterN" counting from N = 1: with Parameter1
			// and Parameter2 taken, it becomes Parameter3.
			if (((null == value.ParameterName) || (0 == value.ParameterName.Length))) {
				userindex = 1;
				string paramname;
				do {
					paramname = "Parameter" + userindex.ToString();
					userindex++;
					
				} while(-1 != IndexOf(paramname));
				value.ParameterName = paramname;
			} else if (-1 != IndexOf(value.ParameterName) && userindex != IndexOf(value.ParameterName)) {
				// A name used at another user index is a duplicate; at the same index it belongs
				// to the slot being replaced.
				throw new ArgumentException("The parameter is not unique.");
			}
		}
		
		private void ValidateType(object value) {
			if (null == value) {
				throw new ArgumentNullException();
			}
			if (!ItemType.IsInstanceOfType(value)) {
				throw new InvalidCastException("The parameter passed was invalid");
			}
		}


		/// <summary>
		/// Returns the underlying <see cref="CacheADOConnection"/>.
		/// </summary>
		internal CacheADOConnection Connection {
			get { return parent.Connection; }
		}

		internal static int ParserParamCount(ArrayList items) {
			int num = 0;
			if (items != null) {
				int len = items.Count;
				for (int i = 0; i < len; ++i) {
					if (((CacheParameter)items[i]).m_parseradded) {
						++num;
					}
				}
			}
			return num;
		}

		/// <summary>
		/// Returns the same list when it has no parser-added parameters. Otherwise it returns a new
		/// list of just the user ones, which is empty when every item is parser-added.
		/// </summary>
		internal static ArrayList KeepUserParams(ArrayList items) {
			int parserParams = ParserParamCount(items);
			if (0 == parserParams) {
				return items;
			}
			ArrayList params2 = new ArrayList();
			if (items != null && parserParams != items.Count) {
				int len = items.Count;
				for (int i = 0; i < len; ++i) {
					if (!((CacheParameter)items[i]).m_parseradded) {
						params2.Add (items[i]);
					}
				}
			}
			return params2;
		}

		internal static int UserParamCount(ArrayList items) {
			int num = 0;
			if (items != null) {
				int len = items.Count;
				for (int i = 0; i < len; ++i) {
					if (!((CacheParameter)items[i]).m_parseradded) {
						++num;
					}
				}
			}
			return num;
		}

		internal static int UserInBoundParamCount(ArrayList items) {
			int num = 0;
			if (items != null) {
				int len = items.Count;
				for (int i = 0; i < len; ++i) {
				    CacheParameter cacheParam = ((CacheParameter)items[i]);
				    if (!cacheParam.m_parseradded) {
                        if (cacheParam.IsInBound) {
						    ++num;
						}
					}
                }
			}
			return num;
		}


		/*
		 Takes a potentially outOfOrder list of parameters (Params) and a specific order (cpc).
		 The goal is to bring the Param list in to the same order as the specific order list
		 
		*/
		internal static bool ReorderParams(ArrayList Params, ArrayList cpc) {
			
			// ArrayList does not override Equals, so this is true only when both arguments are the
			// same list.
			if (Params.Equals(cpc)) {
				return true;
			}
			// Different user counts can't be reconciled by reordering or by restoring parser-added
			// entries.
			if (UserParamCount (Params) != UserParamCount (cpc)) {
				return false;
			}
			bool Notdone = false;
			for (int i = 0; i < cpc.Count; i++) {
				bool found = false;
				for (int j = 0; j < Params.Count; j++) {
					// On a name match, the item moves to position i. For example, Params [b, a]
					// against cpc [a, b] becomes [a, b] at i = 0.
					if (((CacheParameter)Params[j]).EquivalentName ((CacheParameter)cpc[i])) {
						if (i == j) {
							found = true;
							break;
						}
						else if(Params.Count > i) {
							Object param = Params[j];
							Params.RemoveAt(j);
							Params.Insert(i, param);
							found = true;
							break;
						} else  {
							// Position i lies past the end of Params, so the item can't be placed
							// there.
							return false;
						}
					}
				}
				if (!found) {
					// A missing parser-added entry is restored from its cache only when cpc is
					// longer and its Mode is nonzero. A missing user entry marks the reorder as
					// failed.
					if (((CacheParameter)cpc[i]).m_parseradded) {
						if ((cpc.Count > Params.Count) && (int)((CacheParameter)cpc[i]).Mode != 0) {
							//this means a parameter was removed somewhere from the readded optimized params and MUST need to ReCache
							Params.Insert(i, (((CacheParameter)cpc[i]).RestoreFromCache()));
						}					
					} else {
						Notdone = true;
					}			
				}
			}
			// Success needs equal lengths and no missing user parameter.
			if (Params.Count != cpc.Count || Notdone) {
				return false;
			}
			else {
				return true;
			}
		}

		/// <summary>
		/// This is the size that every public index, RangeCheck and the enumerator work against.
		/// </summary>
		override public int Count {
			get {
				int num = 0;
				if (items != null) {
					int len = items.Count;
					for (int i = 0; i < len; ++i) {
						if (!((CacheParameter)items[i]).m_parseradded) {
							++num;
						}
					}
				}
				return num;
			}
		}

		private Type ItemType {
			get { return typeof(CacheParameter);}
		}
}
}
