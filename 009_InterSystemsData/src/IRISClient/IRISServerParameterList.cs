using System;
using System.Collections.Generic;

namespace InterSystems.Data.IRISClient
{
  internal class IRISServerParameterList
  {
    /// <summary>
    /// Holds parameters in position order; duplicate names may appear here even though the name set
    /// below keeps one entry per normalized name.
    /// </summary>
    private List<IRISParameter> _parameters;
    // The HashSet of normalized parameter names.  It is updated any time parameters are added/removed, the collection is cleared,
    // or the name of a parameter is changed.
    private HashSet<string> _parameterNames;

    internal object SyncRoot;

    internal IRISServerParameterList()
		{
			_parameters = new List<IRISParameter>();
			// Names are stored already trimmed of '@' and upper-cased, so lookups must normalize
			// the same way before probing the set.
			_parameterNames = new HashSet<string>(new ParameterNameEqualityComparer());
			SyncRoot = new object();
		}

    internal IRISServerParameterList(List<IRISParameter> parameters)
		{
			// The list is adopted, not copied, so callers that need independence must pass a fresh
			// list, as Clone does.
			_parameters = parameters;
			_parameterNames = new HashSet<string>(new ParameterNameEqualityComparer());
			foreach (IRISParameter parameter in parameters)
			{
				_parameterNames.Add(GetNormalizedParameterName(parameter.ParameterName));
			}
			SyncRoot = new object();
		}

		internal int Count
		{ get { return _parameters.Count; } }

		internal IRISParameter this[int index]
    {
			get { return _parameters[index]; }
			// Per DbParameterCollection documentation, setting the value of a parameter at a specified index replaces the existing parameter
			// at that index with the provided parameter.
			set
			{ 
				// The old parameter is read before overwriting so its name can be dropped from the
				// set; an index out of range throws here before anything changes.
				IRISParameter prev = _parameters[index];
				_parameters[index] = value;
				_parameterNames.Remove(GetNormalizedParameterName(prev.ParameterName));
				_parameterNames.Add(GetNormalizedParameterName(value.ParameterName));
			}
    }

		internal void Add(IRISParameter item)
		{	
			_parameters.Add(item);
			_parameterNames.Add(GetNormalizedParameterName(item.ParameterName));
		}

    internal void Clear()
    {
      _parameters.Clear();
      _parameterNames.Clear();
    }

    internal IRISServerParameterList Clone()
    {
      // Copies the list so later adds or removes on either side do not affect the other; the
      // parameter objects themselves are shared.
      return new IRISServerParameterList(new List<IRISParameter>(_parameters));
		}

    internal bool Contains(string name)
    {
			return _parameterNames.Contains(GetNormalizedParameterName(name));
    }

    internal void Insert(int index, IRISParameter item)
    {
	    _parameters.Insert(index, item);
			_parameterNames.Add(GetNormalizedParameterName(item.ParameterName));
    }

    // Most user operations occur on the IRISParameterCollection object, which does not have direct access to the underlying _parameterNames set.
    // This function is therefore necessary to inform this set of what a parameter name has been changed to.
    internal void ModifyParameterName(string oldName, string newName)
    {
      _parameterNames.Remove(GetNormalizedParameterName(oldName));
      _parameterNames.Add(GetNormalizedParameterName(newName));
    }

    internal void RemoveAt(int index)
    {
      IRISParameter item = _parameters[index];

			_parameters.RemoveAt(index);
		  _parameterNames.Remove(GetNormalizedParameterName(item.ParameterName));
		}

    private static string GetNormalizedParameterName(string name)
    {
      // strip off the '@' prefix, if any, and compare
      return name.TrimStart(new char[] { '@' }).ToUpper();
    }

    // Since many CultureInfo objects do not support current .NET globalization casing semantics, HashSet.Contains() will operate on default
    // string comparison when these cultures are used. This means we would be lacking case insensitivity for some characters specific to non-English cultures,
    // which we could perhaps miss when performing HashSet look-up by parameter or table name. Thus, we define an equality comparer for the HashSet
    // with a fallback mechanism to invariant case insensitive comparison specifically for POSIX.
    class ParameterNameEqualityComparer : IEqualityComparer<string>
    {
      public bool Equals(string x, string y)
      {
        if (System.Globalization.CultureInfo.CurrentCulture.CompareInfo.Compare(x, y,
          System.Globalization.CompareOptions.IgnoreCase |
          System.Globalization.CompareOptions.IgnoreKanaType |
          System.Globalization.CompareOptions.IgnoreWidth) == 0)
        {
          return true;
        }
        // We know this check is redundant on .NET Core, but still need to check for the POSIX culture on the .NET Framework since it defaults to InvariantCulture,
        // which is not a 'real' culture,
        else if (System.Globalization.CultureInfo.CurrentCulture.Name.ToUpper().Contains("POSIX") && string.Compare(x, y,
          StringComparison.InvariantCultureIgnoreCase) == 0)
        {
          return true;
        }
        else
        {
          return false;
        }
      }

      /// <summary>
      /// Uses the ordinary ordinal hash, so two strings that Equals treats as equal but that differ
      /// after upper-casing can land in different buckets and be missed.
      /// </summary>
      public int GetHashCode(string obj)
      {
        return obj.GetHashCode();
      }
    }
  }
}
