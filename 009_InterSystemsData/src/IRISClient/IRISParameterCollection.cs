/*
 * Keeps the IRISParameter objects of one IRISCommand in a single ArrayList that holds both
 * user-added parameters and ones flagged m_parseradded by the SQL parser. Count, the indexers,
 * IndexOf, CopyTo and enumeration expose only user parameters, and GetUserIndex and
 * GetInternalIndex translate between user positions and list positions. Mutating calls first run
 * OnSchemaChanging, which marks the owning command unprepared. Validate then checks ownership and
 * name uniqueness, names unnamed parameters, and may prefix "@". Static helpers count, filter and
 * reorder such lists so that a prepared command can decide whether its cached parameter list still
 * fits.
 */
using System;
using System.Collections;
using System.Data.Common;
using System.Globalization;

namespace InterSystems.Data.IRISClient
{
	public sealed class IRISParameterCollection : DbParameterCollection
	{
		/// <summary>
		/// True when items holds parser-added parameters. Set only by TestForParserParameters and
		/// cleared by ClearWithoutEvents and ClearParserParameters, so it can lag behind items if
		/// parameters are added by other paths.
		/// </summary>
		internal bool m_parserSetParameter;
		/// <summary>
		/// Created lazily by ArrayList(), so it stays null until the first add or insert; every
		/// reader checks for null before use.
		/// </summary>
		internal ArrayList items;
		private IRISCommand parent;

		internal IRISParameterCollection(IRISCommand parent)
		{
			this.parent = parent;
			m_parserSetParameter = false;
		}
		/// <summary>
		/// ArrayList.Clone is shallow, so both collections hold the same parameter objects, whose
		/// Parent still points at the original collection; the parser flag starts false even if
		/// parser parameters were copied.
		/// </summary>
		internal IRISParameterCollection(IRISParameterCollection origCollection)
		{
			this.parent = origCollection.parent;
			if (origCollection.items != null)
			{
				this.items = (ArrayList)origCollection.items.Clone() ;
			}
			m_parserSetParameter = false;
		}

		public override int Add(object value)
		{
			ValidateType(value);
			Add((IRISParameter) value);
			// The new parameter is appended at the end, so its user index is one less than the
			// user-only Count.
			return Count-1;
		}

		public IRISParameter Add(IRISParameter value)
		{
			OnSchemaChanging();
			AddWithoutEvents(value);
			return value;
		}

		public IRISParameter Add(string parameterName,  Object value)
		{
			// Checked before the "@" prefix that Validate may add, so this compares the name
			// exactly as given.
			if (Contains(parameterName))
			{
				throw new ArgumentException("The parameter name is not unique.");
			}
			return Add(new IRISParameter(parameterName,value));
		}

		public IRISParameter Add(string parameterName,  IRISDbType IRISType)
		{
			if (Contains(parameterName))
			{
				throw new ArgumentException("The parameter name is not unique.");
			}
			return Add(new IRISParameter(parameterName, IRISType));
		}

		public IRISParameter Add(string parameterName, IRISDbType IRISType, int size)
		{
			if (Contains(parameterName))
			{
				throw new ArgumentException("The parameter name is not unique.");
			}
			return Add(new IRISParameter(parameterName, IRISType, size));
		}

		public IRISParameter Add(string parameterName, IRISDbType IRISType, int size, string sourceColumn)
		{
			if (Contains(parameterName))
			{
				throw new ArgumentException("The parameter name is not unique.");
			}
			return Add(new IRISParameter(parameterName, IRISType, size, sourceColumn));
		}

		private void AddWithoutEvents(IRISParameter value)
		{
			// -1 means the parameter has no existing slot, so any other parameter with the same
			// name counts as a duplicate.
			Validate(-1, value);
			value.Parent = this;
			ArrayList().Add(value);
		}

		public IRISParameter AddWithValue(string parameterName, Object value)
		{
			// Unlike the Add(name, ...) overloads there is no early Contains check, but Validate
			// still rejects a duplicate name.
			return Add(new IRISParameter(parameterName, value));
		}

		internal ArrayList ArrayList()
		{
			if (null == items)
			{
				items = new ArrayList();
			}
			return items;
		}

		public override void Clear()
		{
			// Count ignores parser parameters, so a list holding only parser-added entries is left
			// untouched and the command is not marked unprepared.
			if (0 < Count)
			{
				OnSchemaChanging();
				ClearWithoutEvents();
			}
		}

		private void ClearWithoutEvents()
		{
			if (items != null)
			{
				// Parent is reset so the detached parameters pass Validate's ownership check if
				// added to another collection.
				for (int i = items.Count, j = 0; j < i; ++j)
				{
					((IRISParameter) items[j]).Parent = null;
				}
				items.Clear();
				m_parserSetParameter = false; 
			}
		}
		/// <summary>
		/// Removes any parameters set by the SQL parser from this collection
		/// </summary>
		internal void ClearParserParameters()
		{
			if (this.items != null && m_parserSetParameter)
			{
				int i = 0;
				// The index advances only when nothing is removed, because RemoveAt shifts the
				// next item into slot i.
				while (i < items.Count)
				{
					if (((IRISParameter)(items[i])).m_parseradded)
					{
						items.RemoveAt(i);
					}
					else
					{
						i++;
					}
				}
				m_parserSetParameter = false;
			}
		}
		/// <summary>
		/// Resets all of the flags on the parameters in this command to indicate these are user parameters.
		/// </summary>
		internal void markAllParametersAsUser()
		{
			if (this.items != null)
			{
				for (int i = 0; i < items.Count; i++)
				{
					IRISParameter param = (IRISParameter)items[i];
					// Literal, replaced-literal and null-mode parameters keep their parser flag,
					// so they stay hidden from user indexes and Count.
					if (param.m_mode != PARAM_MODE.REPLACED_LITERAL && param.m_mode != PARAM_MODE.LITERAL && param.m_mode != PARAM_MODE.NULL)
						param.m_parseradded = false;
				}
			}
		}
		/// <summary>
		/// Indicates whether any of the parameters in this command are literalsf from the actual query that were replaced sith ql_pN variables
		/// </summary>
		internal bool ReplacedLiterals { get {
				bool foundLiteral = false;
				if (this.items != null)
				{
					for (int i = 0; i < items.Count; i++)
					{
						if (((IRISParameter)items[i]).m_mode == PARAM_MODE.REPLACED_LITERAL)
						{
							foundLiteral = true;
							break;
						}
					}
				}
				return foundLiteral;
			} }
		/// <summary>
		/// Tests the instance for any parameters added by the SQL parser. If found sets m_parserSetParameter, used to trigger SQLDescribe to get the signature
		/// </summary>
		internal void TestForParserParameters()
		{
			m_parserSetParameter = false;
			if (this.items != null)
			{
				for (int i = 0; i < items.Count; i++)
				{
					if (((IRISParameter)(items[i])).m_parseradded)
					{
						m_parserSetParameter = true;
						return;
					}
				}
			}
		}
		public bool Contains(IRISParameter value)
		{
			return (-1 != IndexOf (value));
		}

		public override bool Contains(Object value)
		{
			return (-1 != IndexOf (value));
		}

		public override bool Contains(string value)
		{
			return (-1 != IndexOf(value));
		}

		public override void CopyTo(Array array, int index)
		{
			try
			{
				if (items != null)
				{
					int n = items.Count;
					int j = -1;
					// Only user parameters are copied, as clones, packed from index with no gaps;
					// j counts the copied ones.
					for (int i = 0; i < n; i++)
					{
						if (((IRISParameter)(items[i])).m_parseradded == false)
						{
							j++;
							array.SetValue(((ICloneable) items[i]).Clone(), index + j);
						}
					}
				}
			}
			catch (ArgumentOutOfRangeException)
			{
				throw new ArgumentOutOfRangeException("The index is not valid for the passed array.");
			}
			catch (ArgumentNullException)
			{
				throw new ArgumentNullException("The array is null.");
			}
			catch (ArgumentException)
			{
				throw new ArgumentException("The sum of index and the number of elements in the IRISParameterCollection is greater than the length of the array."); 
			}
		}

		public override IEnumerator GetEnumerator()
		{
			return new IRISParameterCollectionEnumerator(this);
		}

		public int IndexOf(IRISParameter value)
		{
			return IndexOf((object) value);
		}

		/// <summary>
		/// Matches by EquivalentName rather than by reference. The list position is converted with
		/// GetUserIndex, and a -1 result lets the search continue.
		/// </summary>
		public override int IndexOf(object value)
		{
			if (null != value)
			{
				ValidateType(value);
				if (items != null)
				{
					for (int i = items.Count, j = 0; j < i; ++j)
					{
						if (((IRISParameter) value).EquivalentName(((IRISParameter) (items[j]))))
						{
							int ret = GetUserIndex(j);
							if (ret != -1)
								return ret;
						}
					}
				}
			}
			return -1;
		}

		public override int IndexOf(string parameterName)
		{
			if (items != null)
			{
				for (int i = items.Count, j = 0; j < i; ++j)
				{
					// Names compare under the current culture, ignoring case, kana type and width,
					// so "P1" and "p1" match.
					if (0 == CultureInfo.CurrentCulture.CompareInfo.Compare(parameterName, ((IRISParameter) items[j]).ParameterName, CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth))
					{
						return GetUserIndex(j);
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// Returns the user index that corresponds to an internal index 
		/// </summary>
		private int GetUserIndex(int internalindex)
		{
			int userindex = -1;
			if (items != null)
			{
				for (int i = 0; i <= internalindex; i++)
				{
					if (((IRISParameter)(items[i])).m_parseradded == false)
					{
						userindex++;
					}
				}
			}
			return userindex;
		}
		/// <summary>
		/// Returns the internal index that corresponds to a user index 
		/// </summary>
		private int GetInternalIndex(int userindex)
		{
			if (this.items != null)
			{
				int j = -1;
				int n = items.Count;

			    // An empty list maps user index 0 to position 0, so Insert(0, ...) works on an
			    // empty collection.
			    if (n == 0 && userindex == 0)
			        return 0;

				for (int i = 0;i < n; i++)
				{
					if (((IRISParameter)(items[i])).m_parseradded == false)
					{
						j++;
						if (j == userindex)
						{
							return i;
						}
					}
				}
			}
			throw new IndexOutOfRangeException("The index is not valid for the collection");
		}
		public override void Insert(int index, object value)
		{
			OnSchemaChanging();
			ValidateType(value);
			Validate(-1, (IRISParameter) value);
			((IRISParameter) value).Parent = this;
			// ArrayList() runs before GetInternalIndex, so items already exists when the
			// empty-list case is checked.
			ArrayList().Insert(GetInternalIndex(index), value);
		}

		internal void OnSchemaChanging()
		{
			// With no owning command there is nothing to unprepare, so the call does nothing.
			if (null != parent)
			{
				parent.markUnprepared();
			}
		}

		private void RangeCheck(int userindex)
		{
			// Bounds use the user-only Count, so parser-added entries cannot be reached through a
			// user index.
			if ((userindex < 0) || (Count <= userindex))
			{
				throw new IndexOutOfRangeException("The index is not valid for the collection");
			}
		}

		private int RangeCheck(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
			{
				throw new IndexOutOfRangeException("The index is not valid for the collection");
			}
			return index;
		}

		public override void Remove(object value)
		{
			OnSchemaChanging();
			ValidateType(value);
			int index = IndexOf((IRISParameter) value);
			if (-1 != index)
			{
				// IndexOf gives a user index, which must be mapped back to a list position before
				// removal.
				RemoveIndex(GetInternalIndex(index));
			}
			else
			{
				throw new System.SystemException("You have attempted to remove an IRISParameter that is not contained in the collection");
			}
		}

		public override void RemoveAt(int index)
		{
			OnSchemaChanging();
			RangeCheck(index);
			RemoveIndex(GetInternalIndex(index));
		}

		public override void RemoveAt(string parameterName)
		{
			OnSchemaChanging();
			int index = RangeCheck(parameterName);
			RemoveIndex(GetInternalIndex(index));
		}

		private void RemoveIndex(int internalindex)
		{
			// Parent is cleared before removal so the parameter can later join another collection.
			if (null != items)
			{
				((IRISParameter) items[internalindex]).Parent = null;
				items.RemoveAt(internalindex);
			}
		}

		private void Replace(int userindex, IRISParameter newValue)
		{
			if (null != items)
			{
				// Passing the slot's own user index lets Validate accept a new value whose name
				// matches the parameter it replaces.
				Validate(userindex, newValue);
				int internalindex = GetInternalIndex(userindex);
				((IRISParameter) items[internalindex]).Parent = null;
				newValue.Parent = this;
				items[internalindex] = newValue;
			}
		}

		public void AddRange(IRISParameter[] values)
		{
			AddRange((Array) values);
		}

		public override void AddRange(System.Array values)
		{
			OnSchemaChanging();
			if (null == values)
			{
				throw new ArgumentNullException();
			}
			// Every element's type is checked before any is added, so a bad element throws with
			// the collection unchanged.
			foreach(object value in values)
			{
				ValidateType(value);
			}

			foreach(IRISParameter value in values)
			{
				// This call may assign a generated name or "@" prefix; Add then validates the
				// parameter again.
				Validate(-1, value);
				Add(value);
			}
		}

		protected override DbParameter GetParameter(int index)
		{
			RangeCheck(index);
			return this[index];
		}

		protected override DbParameter GetParameter(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
			{
				throw new ArgumentException("The parameter name does not exist.");
			}
			return this[index];
		}

		protected override void SetParameter(int index, DbParameter value)
		{
			OnSchemaChanging();
			RangeCheck(index);
			Replace(index, (IRISParameter) value);
		}

		protected override void SetParameter(string parameterName, DbParameter value)
		{
			OnSchemaChanging();
			int index = IndexOf(parameterName);
			if (index < 0)
			{
				throw new ArgumentException("The parameter name does not exist.");
			}
			Replace(index, (IRISParameter) value);
		}

		public override bool IsSynchronized
		{
			get { return ArrayList().IsSynchronized; }
		}

		public override Object SyncRoot
		{
			get { return ArrayList().SyncRoot; }
		}

		public override bool IsFixedSize
		{
			get { return ArrayList().IsFixedSize; }
		}

		public override bool IsReadOnly
		{
			get { return ArrayList().IsReadOnly; }
		}

		private void Validate(int userindex, IRISParameter value)
		{
			if (null == value)
			{
				throw new ArgumentNullException();
			}
			// A parameter owned by another collection is rejected. One already in this collection
			// passes only when it sits at userindex.
			if (null != value.Parent)
			{
				if (this != value.Parent)
				{
					throw new ArgumentException("The parameter name is not unique.");
				}
				if (userindex != IndexOf(value))
				{
					throw new ArgumentException("The parameter is not unique.");
				}
			}
			// Unnamed parameters get the first free "ParameterN" with N counting from 1. For
			// example, if Parameter1 and Parameter2 exist, the new one becomes Parameter3.
			// userindex is reused as that counter, and the early return skips the uniqueness
			// check.
			if ((null == value.ParameterName) || (0 == value.ParameterName.Length))
			{
				userindex = 1;
				string tempParamName;
				do
				{
					tempParamName = "Parameter" + userindex.ToString();
					userindex++;
				} 
				while (-1 != IndexOf(tempParamName));
				value.ParameterName = tempParamName;
				return;
			}
			// When the connection uses a non-default SQL dialect, names gain a leading "@" before
			// the uniqueness check.
			if((parent.Connection != null) && ((parent.Connection.ConnectionParams.sqlDialect != IRISADOConnection.SQL_DIALECT_DEFAULT) && (!value.ParameterName.StartsWith("@"))))
			{
				value.ParameterName = "@" + value.ParameterName;
			}
			int existingIndex = IndexOf(value.ParameterName);
			// A name match is allowed only at the slot being replaced, which is -1 for new
			// parameters.
			if (-1 != existingIndex && userindex != existingIndex)
			{
				throw new ArgumentException("The parameter is not unique.");
			}
		}

		private void ValidateType(object value)
		{
			if (null == value)
			{
				throw new ArgumentNullException();
			}
			else if( false == ItemType.IsInstanceOfType(value))
			{
			  throw new InvalidCastException("The parameter passed was invalid");
			}
		}

		internal IRISADOConnection Connection
		{
			get { return (parent.Connection); }
		}
		/// <summary>
		/// Counts the number of parameters in the list that are parser params
		/// </summary>
		internal static int ParserParamCount(ArrayList items)
		{
			int paramcount = 0;
			if (items != null)
			{
				for (int i = items.Count, j = 0; j < i; ++j)
				{
					if (((IRISParameter)(items[j])).m_parseradded)
						paramcount++;
				}

			}
			return paramcount;
		}
		/// <summary>
		/// Creates an arraylist with the list of parameters, excluding any from the sql parser.
		/// </summary>
		internal static ArrayList KeepUserParams(ArrayList items)
		{
			// Counts parser-added entries in any list, including one that is not this
			// collection's.
			int n = ParserParamCount(items);
			// Returns the same list instance when there is nothing to drop. If every entry is
			// parser-added, a new empty list is returned.
			if (n == 0)
				return items;
			ArrayList userParams = new ArrayList();
			if (items != null && n != items.Count)
			{
				for (int i = items.Count, j = 0; j < i; ++j)
				{
					if (((IRISParameter)(items[j])).m_parseradded == false)
					{
						userParams.Add(items[j]);
					}
				}
			}
			return userParams;
		}
		/// <summary>
		/// Counts the user parameters in this list 
		/// </summary>
		internal static int UserParamCount(ArrayList items)
		{
			int count = 0;
			if (items != null)
			{
				for (int i = items.Count, j = 0; j < i; ++j)
				{
					if (((IRISParameter)(items[j])).m_parseradded == false)
						count++;
				}
			}
			return count;
		}
		internal static int UserInBoundParamCount(ArrayList items)
		{
			int count = 0;
			if (items != null)
			{
				for (int i = items.Count, j = 0; j < i; ++j)
				{
					IRISParameter param = (IRISParameter)items[j];
					if (param.m_parseradded == false )
					{
						// A user parameter is counted only when IsInBound is true.
						if (param.IsInBound) 
						 count++;
					}
				}
			}
			return count;
		}
		/// <summary>
		/// Given a signature param list and the cached param collection for a prepared comand, this function determines whether the cached
		/// param collection can be used for this execution and make modifiaions to it if necessary
		/// </summary>
		internal static bool ReorderParams(ArrayList Params,ArrayList cpc)
		{
			// ArrayList does not override Equals, so this is a reference check: the same list
			// trivially matches.
			if (Params.Equals(cpc))
				return true;
			if (UserParamCount(Params) != UserParamCount(cpc))
				return false;
			bool reorder = false;
			// For each cached position i, the signature list Params is searched for an equivalent
			// name and mutated so that the match moves to position i. For example, Params [b, a]
			// with cpc [a, b] becomes [a, b] at i = 0, then matches at i = 1 and returns true.
			for (int i = 0; i < cpc.Count; i++)
			{
				bool found = false;
				for (int j = 0; j < Params.Count; j++)
				{
					if (((IRISParameter)Params[j]).EquivalentName((IRISParameter)cpc[i]))
					{
						if (i == j)
						{
							found = true;
							break;
						}
						else
						{
							if (Params.Count <= i)
								return false;
							object removedset = Params[j];
							Params.RemoveAt(j);
							Params.Insert(i,removedset);
							found = true;
							break;
						}
					}
				}
				if (!found)
				{
					// A missing parser-added cached entry that is not a placeholder is restored
					// into Params at position i, but only while cpc is longer than Params. A
					// missing user entry makes the whole match fail.
					if (((IRISParameter)cpc[i]).m_parseradded)
					{
						if (cpc.Count > Params.Count && ((IRISParameter)cpc[i]).Mode != PARAM_MODE.PLACEHOLDER)
						{
							Params.Insert(i, ((IRISParameter)cpc[i]).RestoreFromCache());
						}
					}
					else
						reorder = true;
				}
			}
			// Succeeds only when the lengths ended equal and every cached user parameter was
			// found.
			if ((Params.Count != cpc.Count) || reorder)
				return false;
			return true;
		}

		public override int Count
		{
			get 
			{
				int count = 0;
				if (items != null)
				{
					// Only entries without the parser flag are counted, so Count matches the user
					// index range.
					for (int i = items.Count, j = 0; j < i; ++j)
					{
						if (((IRISParameter)(items[j])).m_parseradded == false)
							count++;
					}
				}
				return count;
			}
		}

		public IRISParameter this[int index]
		{
			get 
			{
				RangeCheck(index);
				// The index is range-checked against the user Count, then mapped to its list
				// position.
				return ((IRISParameter)items[GetInternalIndex(index)]);
			}
			set
			{
				OnSchemaChanging();
				RangeCheck(index);
				Replace(index, value);
			}
		}

		public IRISParameter this[string parameterName]
		{
			get
			{
				int index = RangeCheck(parameterName);
				return ((IRISParameter) items[GetInternalIndex(index)]);
			}
			set
			{
				OnSchemaChanging();
				int index = RangeCheck(parameterName);
				// The name resolves to a user index first, which Replace maps back to a list
				// position.
				Replace(index, value);
			}
		}

		/// <summary>
		/// Returns the type for IRISParameter  objects
		/// </summary>
		private Type ItemType
		{
			get
			{
				return typeof(IRISParameter); 
			}
		}

		
	}

	internal class IRISParameterCollectionEnumerator : IEnumerator
	{
		private IRISParameterCollection pc;
		/// <summary>
		/// -1 means before the first element; -2 means exhausted, or empty at Reset.
		/// </summary>
		private int _index;
		internal IRISParameterCollectionEnumerator(IRISParameterCollection parametercollection) 
		{
			pc = parametercollection;
			Reset();
		}
	    public virtual bool MoveNext() 
		{
			if (_index < -1) 
			{ 
				return false; 
			}
			_index++;
			// Count is read on every step, so the bound follows any changes made to the collection
			// during enumeration.
			if (_index == pc.Count) 
			{ 
				_index = -2;  
				return false; 
			}
			return true;
		}
	    public virtual void Reset() 
		{ 
			if (pc.Count == 0)
			{
				_index = -2; 
				return;
			}
			_index = -1; 
		}

		public virtual object Current 
		{
			get 
			{
				if (_index < 0)
				{
					return new InvalidOperationException("Invalid Enumerator");
				}
				// _index is a user index, so the indexer maps it past parser-added entries.
				return pc[_index];
			}
		}
	}
}
