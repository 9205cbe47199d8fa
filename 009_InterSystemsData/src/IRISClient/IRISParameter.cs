using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;

namespace InterSystems.Data.IRISClient
{
/*
 * Parameter Class. One instance per Value passed into a command.
 */
  [DefaultPropertyAttribute("Value"), TypeConverterAttribute(typeof(MatchingIRISParameterConverter))]
  public sealed class IRISParameter : DbParameter, ICloneable
  {
    /// <summary>
    /// Parser-level mode. It is kept in step with direction by the Mode and Direction setters, but
    /// some modes (DEFAULT_PARAMETER, REPLACED_LITERAL, NULL) have no ParameterDirection of their
    /// own.
    /// </summary>
    internal PARAM_MODE m_mode;
    internal bool bound;
    internal bool m_parseradded;
    internal bool m_parsermatched;
    internal ArrayList matchedParamaterList;
    internal bool m_manditory;

    private IRISParameterCollection _parent;

    private TypeMap _typemap;
    internal bool _userSpecifiedScale;
    internal bool _userSpecifiedType;
    internal bool _userSpecifiedSize;
    internal string _userSpecifiedSourceColumn;
    internal bool _userSpecifiedDirection;
    private object _value;
    private ParameterDirection direction;
    private string parameterName;
    internal int size;
    private DataRowVersion sourceversion;

    internal Descriptor desc;
    internal object m_minValue;
    internal object m_maxValue;

    internal IRISParameter( PARAM_MODE x )
    {
      // desc must exist before anything else runs, because precision, scale, nullable, columnname
      // and type all read and write through it.
      desc = new Descriptor();
      InnerValue = null;
      Mode = x;
      m_parseradded = true;
      m_parsermatched = false;
      matchedParamaterList = null;
      setManditory();
      m_minValue = null;
      m_maxValue = null;      
    }

    internal IRISParameter( string name, PARAM_MODE x )
    {
      desc = new Descriptor();
      ParameterName = name;
      InnerValue = null;
      Mode = x;
      m_parseradded = true;
      m_parsermatched = false;
      matchedParamaterList = null;
      setManditory();
      m_minValue = null;
      m_maxValue = null;
    }

    /// <summary>
    /// Only ever sets m_manditory to true, never clears it. INPUT_OUTPUT and REPLACED_LITERAL are
    /// not listed, so parameters in those modes are not mandatory unless the flag was already set.
    /// </summary>
    internal void setManditory()
    {
      switch( Mode )
      {
        case PARAM_MODE.DEFAULT_PARAMETER:
        case PARAM_MODE.INPUT:
	case PARAM_MODE.NULL:
	case PARAM_MODE.OUTPUT:
	case PARAM_MODE.RETURN_VALUE:
	case PARAM_MODE.STRUCTURED:
	  m_manditory = true;
	  break;
      }
    }

    /// <summary>
    /// Parser-created literal: the value is known up front, so the parameter starts bound and in
    /// REPLACED_LITERAL mode.
    /// </summary>
    internal IRISParameter( Object p_value )
      : this( p_value, PARAM_MODE.REPLACED_LITERAL ){}

    internal IRISParameter( Object p_value, PARAM_MODE p_mode )
    {
      desc = new Descriptor();
      m_parsermatched = false;
      matchedParamaterList = null;
      InnerValue = p_value;
      Mode = p_mode;
      m_parseradded = true;
      bound = true;
      setManditory();
      m_minValue = null;
      m_maxValue = null;      
    }

    ///<summary>Create a new parameter.</summary>
	public IRISParameter()
	{
      // desc is created first because the property setters below store into it.
      desc = new Descriptor();
      Mode = PARAM_MODE.INPUT;
      sourceversion = System.Data.DataRowVersion.Current;
      SourceColumnNullMapping = false;
      bound = true;
      m_minValue = null;
      m_maxValue = null;
	}
    ///<summary>Create a new parameter with the given parameter name and value.</summary>
    ///<param name="name">The name of the parameter be created</param>
    ///<param name="value">The value of the parameter being created</param>
	public IRISParameter(string name, object value)
	{
      desc = new Descriptor();
      Mode = PARAM_MODE.INPUT;
      sourceversion = System.Data.DataRowVersion.Current;
      SourceColumnNullMapping = false;
      ParameterName = name;
      Value = value;
      bound = true;
      m_minValue = null;
      m_maxValue = null;
	}

    ///<summary>Create a new parameter with the given parameter name and type.</summary>
    ///<param name="name">The name of the parameter be created.</param>
    ///<param name="type">The <see cref="IRISDbType"/> of the <see cref="IRISParameter"/> being created.</param>
    public IRISParameter(string name, IRISDbType type)
    {
      desc = new Descriptor();
      Mode = PARAM_MODE.INPUT;
      sourceversion = System.Data.DataRowVersion.Current;
      SourceColumnNullMapping = false;
      ParameterName = name;
      IRISDbType = type;
      bound = true;
      m_minValue = null;
      m_maxValue = null;
    }

    ///<summary>Create a new parameter with the given parameter name, type and source column.</summary>
    ///<param name="name">The name of the parameter be created.</param>
    ///<param name="type">The <see cref="IRISDbType"/> of the <see cref="IRISParameter"/> being created.</param>
    ///<param name="sourcecolumn">The source column of the <see cref="IRISParameter"/>.</param>
    public IRISParameter(string name, IRISDbType type, string sourcecolumn)
    {
      desc = new Descriptor();
      Mode = PARAM_MODE.INPUT;
      sourceversion = System.Data.DataRowVersion.Current;
      SourceColumnNullMapping = false;
      ParameterName = name;
      IRISDbType = type;
      SourceColumn = sourcecolumn;
      bound = true;
      m_minValue = null;
      m_maxValue = null;
    }

    ///<summary>Create a new parameter with the given parameter name, type and source column.</summary>
    ///<param name="name">The name of the parameter be created.</param>
    ///<param name="type">The <see cref="IRISDbType"/> of the <see cref="IRISParameter"/> being created.</param>
    ///<param name="size">The size of the <see cref="IRISParameter"/>.</param>
    public IRISParameter(string name, IRISDbType type, int size)
    {
      desc = new Descriptor();
      Mode = PARAM_MODE.INPUT;
      sourceversion = System.Data.DataRowVersion.Current;
      SourceColumnNullMapping = false;
      ParameterName = name;
      IRISDbType = type;
      Size = size;
      bound = true;
      m_minValue = null;
      m_maxValue = null;
    }

    ///<summary>Create a new parameter with the given parameter name, type and ParameterDirection.</summary>
    ///<param name="parameterName">The name of the parameter to create.</param>
    ///<param name="cacheType">The <see cref="IRISDbType"/> of the <see cref="IRISParameter"/> being created.</param>
    ///<param name="size">The size of the <see cref="IRISParameter"/>.</param>
    ///<param name="parameterDirection">The <see cref="ParameterDirection"/> of the <see cref="IRISParameter"/>.</param>
    ///<param name="precision">The precision of the <see cref="IRISParameter"/>.</param>
    ///<param name="scale">The scale of the <see cref="IRISParameter"/>.</param>
    ///<param name="srcColumn">The source column of the <see cref="IRISParameter"/>.</param>
    ///<param name="srcVersion">The <see cref="DataRowVersion"/> of the <see cref="IRISParameter"/>.</param>
    ///<param name="SourceColumnNullMapping">Whether or not the <see cref="IRISParameter"/> can have a null source column.</param>
    ///<param name="value">The value of the <see cref="IRISParameter"/>.</param>
    public IRISParameter(string parameterName, IRISDbType cacheType, int size, ParameterDirection parameterDirection,
      byte precision, byte scale, string srcColumn, DataRowVersion srcVersion, bool SourceColumnNullMapping, object value)
    {
      desc = new Descriptor();
      // Direction goes through its setter, so m_mode is derived from it. An invalid direction
      // throws here, and SourceVersion is validated by its setter.
      Value = value;
      ParameterName = parameterName;
      IRISDbType = cacheType;
      Size = size;
      Direction = parameterDirection;
      Precision = precision;
      Scale = scale;
      SourceColumn = srcColumn;
      this.SourceColumnNullMapping = SourceColumnNullMapping;
      SourceVersion = srcVersion;
      bound = true;
      m_minValue = null;
      m_maxValue = null;
    }

    ///<summary>Create a new parameter with the given parameter name, type and ParameterDirection.</summary>
    ///<param name="parameterName">The name of the parameter to create</param>
    ///<param name="cacheType">The <see cref="IRISDbType"/> of the <see cref="IRISParameter"/> being created.</param>
    ///<param name="size">The size of the <see cref="IRISParameter"/>.</param>
    ///<param name="parameterDirection">The <see cref="ParameterDirection"/> of the <see cref="IRISParameter"/>.</param>
    ///<param name="isNullable">Whether or not the <see cref="IRISParameter"/> is nullable.</param>
    ///<param name="precision">The precision of the <see cref="IRISParameter"/>.</param>
    ///<param name="scale">The scale of the <see cref="IRISParameter"/>.</param>
    ///<param name="srcColumn">The source column of the <see cref="IRISParameter"/>.</param>
    ///<param name="srcVersion">The <see cref="DataRowVersion"/> of the <see cref="IRISParameter"/>.</param>
    ///<param name="value">The value of the <see cref="IRISParameter"/>.</param>
    public IRISParameter(string parameterName, IRISDbType cacheType, int size, ParameterDirection parameterDirection,
      bool isNullable, byte precision, byte scale, string srcColumn, DataRowVersion srcVersion, object value)
    {
      desc = new Descriptor();
      Value = value;
      ParameterName = parameterName;
      IRISDbType = cacheType;
      Size = size;
      Direction = parameterDirection;
      IsNullable = isNullable;
      Precision = precision;
      Scale = scale;
      SourceColumn = srcColumn;
      // The isNullable argument sets both IsNullable and SourceColumnNullMapping.
      SourceColumnNullMapping = isNullable;
      SourceVersion = srcVersion;
      bound = true;
      m_minValue = null;
      m_maxValue = null;
    }

    ///<summary>Create a new parameter with the given parameter name, type and source column.</summary>
    ///<param name="name">The name of the parameter to be created.</param>
    ///<param name="type">The <see cref="IRISDbType"/> of the <see cref="IRISParameter"/> being created.</param>
    ///<param name="size">The size of the <see cref="IRISParameter"/> being created.</param>
    ///<param name="sourcecolumn">The source column of the <see cref="IRISParameter"/>.</param>
    public IRISParameter(string name, IRISDbType type, int size, string sourcecolumn)
    {
      desc = new Descriptor();
      Mode = PARAM_MODE.INPUT;
      sourceversion = System.Data.DataRowVersion.Current;
      SourceColumnNullMapping = false;
      ParameterName = name;
      IRISDbType = type;
      Size = size;
      SourceColumn = sourcecolumn;
      bound = true;
      m_minValue = null;
      m_maxValue = null;
    }

    /// <summary>
    /// Drops a type that was only inferred. A type set explicitly through DbType or IRISDbType
    /// survives.
    /// </summary>
    internal void ClearBinding()
    {
      if (!_userSpecifiedType)
      {
        _typemap = null;
      }
    }

    internal void OnSchemaChanging()
    {
      if (null != _parent)
      {  // Only ask if the parameter is actually contained within a collection
        _parent.OnSchemaChanging();  // Will notify the collection that it needs to verify its cache
      }
    }

    /// <summary>Reset a IRIS Dbtype to it's default, 0.</summary>
    /// <exception cref="System.SystemException">Value could not be converted to or from type.</exception>
    public void ResetIRISDbType()
    {
      OnSchemaChanging(); // going to mutate _typemap
      _typemap = null;
      _userSpecifiedType = false;
    }

    /// <summary>Reset a DB Parameter type to it's default, no value.</summary>
    public override void ResetDbType()
    {
      ResetIRISDbType();
    }

    /// <summary>Whether or not the source column can be null.</summary>
    public override bool SourceColumnNullMapping
    {
      get;
      set;
    }

    internal bool EquivalentName(IRISParameter cp)
    {
      if (Equals(cp))
      {
        return true;
      }

      if (ParameterName.Length > 0)
      {
        if (ParameterName.ToUpper() == cp.ParameterName.ToUpper() ||
            ParameterName.TrimStart(new char[] { '@' }).ToUpper() ==
            cp.ParameterName.TrimStart(new char[] { '@' }).ToUpper())
        {
          return true;
        }
      }
      return false;
    }


    internal bool IsNamedParameter
    {
      get
      {
        if (ParameterName != null && ParameterName.Length > 0 &&
            ParameterName[0] == '@')
        {
          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Deep copy through ICloneable.Clone, so values are carried over as well. A null list gives
    /// null.
    /// </summary>
    internal static ArrayList cloneParametersAndValues(ArrayList srcParameters)
    {
      if (srcParameters == null)
      {
        return null;
      }
      ArrayList retValue = new ArrayList(srcParameters.Count);
      for (int i = 0; i < srcParameters.Count; i++)
      {
        retValue.Add(((ICloneable)srcParameters[i]).Clone());
      }
      return retValue;
    }

    /// <summary>
    /// Copy for the statement cache: shape only, without user input values. A null list gives null.
    /// </summary>
    internal static ArrayList cloneParameters(ArrayList srcParameters)
    {
      if (srcParameters == null)
      {
        return null;
      }
      ArrayList retValue = new ArrayList(srcParameters.Count);
      for (int i = 0; i < srcParameters.Count; i++)
      {
        retValue.Add(((IRISParameter)srcParameters[i]).CloneToCache());
      }
      return retValue;
    }

    /// <summary>
    /// Cache copy. Only REPLACED_LITERAL and NULL modes keep a value, because those values come
    /// from the statement text rather than from the caller. matchedParamaterList is not shared, so
    /// later value propagation does not reach the clone.
    /// </summary>
    internal IRISParameter CloneToCache()
    {
      IRISParameter clone = new IRISParameter();
      clone.parameterName = parameterName;
      clone.direction = direction;
      clone.m_mode = m_mode;
      clone.m_parseradded = m_parseradded;
      clone.m_parsermatched = m_parsermatched;
      clone.matchedParamaterList = null;
      clone._typemap = _typemap;
      clone._userSpecifiedType = _userSpecifiedType;
      clone._userSpecifiedScale = _userSpecifiedScale;
      clone._userSpecifiedSize = _userSpecifiedSize;
      clone._userSpecifiedSourceColumn = _userSpecifiedSourceColumn;
      clone.columnname = columnname;
      clone.m_manditory = m_manditory;
      clone.sourceversion = sourceversion;
      clone.precision = precision;
      clone.type = type;
      clone.scale = scale;
      clone.size = size;
      // Value is assigned first and then replaced by its own clone when it is ICloneable, so a
      // mutable literal is not shared between the cache and the caller.
      if (m_mode == PARAM_MODE.REPLACED_LITERAL)
      {
        clone.Value = Value;
        if (Value is ICloneable)
        {
          clone.Value = ((ICloneable)Value).Clone();
        }
      }
      else if (m_mode == PARAM_MODE.NULL)
      {
        clone.Value = DBNull.Value;
      }
      else
      {
        // InnerValue is used instead of Value so that bound is not forced to true here.
        clone.InnerValue = null;
      }
      clone.IsNullable = IsNullable;
      clone.m_maxValue = m_maxValue;
      clone.m_minValue = m_minValue;
      return clone;
    }

    /// <summary>
    /// Makes a fresh parameter from a cached one. The name is kept only when it starts with '@';
    /// otherwise ParameterName falls back to columnname.
    /// </summary>
    internal IRISParameter RestoreFromCache()
    {
      IRISParameter clone = new IRISParameter();
      if (IsNamedParameter)
      {
        clone.parameterName = parameterName;
      }
      clone.direction = direction;
      clone.m_mode = m_mode;
      clone.m_parseradded = m_parseradded;
      clone._typemap = _typemap;
      clone.columnname = columnname;
      clone.m_manditory = m_manditory;
      // Mandatory clones start unbound, so the caller must supply a value again before IsInBound
      // is true. This has to come before the Value assignments below, because the Value setter
      // sets bound back to true for literal and NULL modes.
      if (m_manditory)
      {
        clone.bound = false;
      }
      clone.sourceversion = sourceversion;
      clone.precision = precision;
      clone.type = type;
      clone.scale = scale;
      clone.size = size;
      if (m_mode == PARAM_MODE.REPLACED_LITERAL)
      {
        clone.Value = Value;
        if (Value is ICloneable)
        {
          clone.Value = ((ICloneable)Value).Clone();
        }
      }
      else if (m_mode == PARAM_MODE.NULL)
      {
        clone.Value = DBNull.Value;
      }
      else
      {
        clone.InnerValue = null;
      }
      clone.IsNullable = IsNullable;
      return clone;
    }

    object ICloneable.Clone()
    {
      IRISParameter clone = new IRISParameter();
      clone.parameterName = parameterName;
      clone.direction = direction;
      clone.m_mode = m_mode;
      clone._typemap = _typemap;
      clone._userSpecifiedType = _userSpecifiedType;
      clone._userSpecifiedScale = _userSpecifiedScale;
      clone._userSpecifiedSize = _userSpecifiedSize;
      clone._userSpecifiedSourceColumn = _userSpecifiedSourceColumn;
      clone.columnname = columnname;
      clone.m_manditory = m_manditory;
      clone.sourceversion = sourceversion;
      clone.precision = precision;
      clone.type = type;
      clone.scale = scale;
      clone.size = size;
      // Assigning through Value also marks the clone as bound, whatever the source's bound state
      // was.
      clone.Value = Value; // the correct InnerValue will be set by set_Value
      //If the value was set then Value need to be cloned as well
      //e.g if you insert/update using a parameterized query, after the insert, the value would've been set and not cloned.
      if (Value is ICloneable)
      {
        clone.Value = ((ICloneable)Value).Clone();
      }
      clone.IsNullable = IsNullable;
      return clone;
    }

    internal void bind(object val)
    {
      bind(val, 0);
    }

    /// <summary>
    /// Binding a value turns an OUTPUT parameter into INPUT_OUTPUT. Any other mode requests INPUT,
    /// but the Mode setter keeps DEFAULT_PARAMETER and REPLACED_LITERAL as they are. Scale is
    /// written straight to desc, so _userSpecifiedScale is not set.
    /// </summary>
    internal void bind(object val, int p_scale)
    {
      InnerValue = val;
      scale = p_scale;
      bound = true;
      if (m_mode == PARAM_MODE.OUTPUT || m_mode == PARAM_MODE.INPUT_OUTPUT)
      {
        Mode = PARAM_MODE.INPUT_OUTPUT;
      }
      else
      {
        Mode = PARAM_MODE.INPUT;
      }
    }

    /// <summary>Returns the name of the <see cref="IRISParameter"/>.</summary>
    /// <returns>The name of the parameter.</returns>
    public override string ToString()
    {
      return ParameterName;
    }

    /// <summary>
    /// Gets or sets the <see cref="DbType"/> of the parameter.
    /// </summary>
    public override DbType DbType
    {
      get 
      {
        // Order of precedence: an explicit user type first, then the type from the server
        // descriptor (desc.type, where 0 means none), then NVarChar.
        if (_userSpecifiedType)
        {
          return _typemap._dbType;
        }
        else if (desc != null && desc.type != 0)
        {
          return TypeMap.FromIRISDbType((IRISDbType)desc.type)._dbType;
        }
        else
        {
          return TypeMap._NVarChar._dbType;
        }
      }
      set
      {
        // even though IRISDbType setter verifies that _typemap._dbTyoe != value,
        //  we still need to check it here to avoid removing _typemap if value has default value
        // (ResetIRISDbType depends on _typemap == null)
        if (null == _typemap || _typemap._dbType != value)
        {
          OnSchemaChanging();
          _typemap = TypeMap.FromDbType(value);
          // Keeps desc.type in step, so later reads of type and IsStream see the new type.
          type = (int)_typemap._cacheType;
          _userSpecifiedType = true;
        }
      }
    }

    internal PARAM_MODE Mode
    {
      get
      {
        return m_mode;
      }
      set
      {
        // An unchanged mode returns early, so bound and direction are only touched on a real
        // change.
        if (m_mode == value)
        {
          // do nothing
          return;
        }
        switch (value)
        {
          case PARAM_MODE.INPUT:
            // Asking for INPUT on a DEFAULT_PARAMETER or REPLACED_LITERAL parameter only marks it
            // bound and keeps the existing mode. That is how bind leaves parser-substituted
            // parameters in their own mode.
            if ((m_mode == PARAM_MODE.DEFAULT_PARAMETER) || (m_mode == PARAM_MODE.REPLACED_LITERAL))
            {
              bound = true;
              return;
            }
            else
            {
              direction = ParameterDirection.Input;
            }
            break;
          case PARAM_MODE.RETURN_VALUE:
            direction = ParameterDirection.ReturnValue;
            break;
          case PARAM_MODE.OUTPUT:
            direction = ParameterDirection.Output;
            break;
          case PARAM_MODE.INPUT_OUTPUT:
            direction = ParameterDirection.InputOutput;
            break;
          case PARAM_MODE.DEFAULT_PARAMETER: // this is required for DEFAULT(?) man, the ? should be substituted
            bound = true;
            break;
          case PARAM_MODE.NULL:
            // NULL mode carries DBNull itself and counts as bound without a user value.
            InnerValue = DBNull.Value;
            bound = true;
            break;
        }
        m_mode = value;
      }
    }

    /// <summary>Whether the <see cref="Direction"/> of the <see cref="IRISParameter"/>.</summary>
    /// <exception cref="System.ArgumentException">Invalid Value</exception>
    public override ParameterDirection Direction
    {
      get
      {
        return direction;
      }
      set
      {
        if (direction == value)
        {
          return;
        }
        // Fired before validation, so an invalid direction still notifies the collection before
        // the exception.
        OnSchemaChanging();
        switch (value)
        {
          // LEGAL PARAMETER MODES
          case ParameterDirection.Input:
            // Writes m_mode directly instead of going through Mode, so bound and InnerValue are
            // not touched by a direction change.
            m_mode = PARAM_MODE.INPUT;
            break;
          case ParameterDirection.ReturnValue:
            m_mode = PARAM_MODE.RETURN_VALUE;
            break;
          case ParameterDirection.Output:
            m_mode = PARAM_MODE.OUTPUT;
            break;
          case ParameterDirection.InputOutput:
            m_mode = PARAM_MODE.INPUT_OUTPUT;
            break;
          default:
            throw new ArgumentException("You attempted to assign an invalid ParameterDirection value");
        }
        direction = value;
        _userSpecifiedDirection = true;
      }
    }

    /// <summary>Whether or not a parameter value is nullable.</summary>
    public override bool IsNullable
    {
      get
      {
        // Stored in desc as 1 or 0. Any other value in desc reads as false.
        if (nullable == 1)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
      set
      {
        if (value == true)
        {
          nullable = 1;
        }
        else
        {
          nullable = 0;
        }
      }
    }

    /// <summary>Whether or not the value type is a stream.</summary>
    public bool IsStream
    {
      get
      {
        if (type == (int)IRISDbType.Stream)
        {
          return true;
        }
        else if (type == (int)IRISDbType.BinaryStream)
        {
          return true;
        }
        else
        {
          return false;
        }
      }
    }

    /// <summary>Whether or not the parameter has a bound value.  Will return true if either the parameter is bound or if the binding is not needed.</summary>
    public bool IsBound
    {
      get
      {
        // Counts as satisfied when a value was supplied, when the parameter takes no input (output
        // or return value, unless in NULL mode), or when it is not mandatory.
        if (bound == true ||
            (Direction != ParameterDirection.Input &&
             Direction != ParameterDirection.InputOutput &&
             m_mode != PARAM_MODE.NULL) ||
            !m_manditory)
        {
          return true;
        }
        return false;
      }
    }

    /// <summary>Whether or not the parameter has a bound input value.  If all of the input parameters are not bound, then the command in which the parameters are contained will not execute.</summary>
    public bool IsInBound
    {
      get
      {
        // Stricter than IsBound: it is true only for input-carrying parameters (Input, InputOutput
        // or NULL mode) that actually hold a value. Mandatory status does not matter here.
        if (bound == false ||
             (Direction != ParameterDirection.Input &&
              Direction != ParameterDirection.InputOutput &&
              m_mode != PARAM_MODE.NULL))
        {
          return false;
        }
        return true;
      }
    }

    /// <summary>The <see cref="IRISDbType"/> of the parmaeter.</summary>
    [CategoryAttribute("Data"),
      DescriptionAttribute("Data Type"),
      RefreshProperties(RefreshProperties.All),
      PropertyTabAttribute("Cache Parameter", PropertyTabScope.Component)]
    public IRISDbType IRISDbType
    {
      get
      {
        // Unlike DbType, this ignores the server descriptor and reports NVarChar whenever no type
        // was set explicitly.
        if (_userSpecifiedType)
        {
          return _typemap._cacheType;
        }
        return TypeMap._NVarChar._cacheType;
      }
      set
      {
        if (null == _typemap || _typemap._cacheType != value)
        {
          OnSchemaChanging();
          _typemap = TypeMap.FromIRISDbType(value);
          type = (int)value;
          _userSpecifiedType = true;
        }
        // else we already have the right kind of class
      }
    }

    /// <summary>The name of the parameter.</summary>
    [CategoryAttribute("Data"),
      DescriptionAttribute("Parameter Name"),
      PropertyTabAttribute("Cache Parameter", PropertyTabScope.Component)]
    public override string ParameterName
    {
      get
      {
        // With no explicit name, the descriptor's column name is used, then an empty string. The
        // getter never returns null.
        if (parameterName == null)
        {
          if (columnname == null)
          {
            return string.Empty;
          }
          return columnname;
        }
        return parameterName;
      }
      set
      {
        if (value != parameterName)
        {
          OnSchemaChanging();
          // A name may not start with a digit, either directly or after one '@'. For example "1a"
          // and "@1a" are rejected, while "a1" and "@a1" are accepted.
          if ((value.Length > 0 && Char.IsDigit(value[0])) ||
            (value.Length > 1 && value[0] == '@' && Char.IsDigit(value[1])))
          {
            throw new IRISException(new IRISError("Parameter Name error, First value cannot be a digit: " + value));
          }
          else
          {
            parameterName = value;
          }
        }
      }
    }

    ///<summary>The <see cref="IRISParameterCollection"/> this parameter is a part of.</summary>
    [BrowsableAttribute(false)]
    internal IRISParameterCollection Parent
    {
      get
      {
        return _parent;
      }
      set
      {
        _parent = value;
      }
    }

    ///<summary>The precision of the parameter.</summary>
    [CategoryAttribute("Data"),
      DescriptionAttribute("Parameter Precision"),
      PropertyTabAttribute("Cache Parameter", PropertyTabScope.Component)]
    public override byte Precision
    {
      get
      {
        return (byte)precision;
      }
      set
      {
        if (precision != value)
        {
          OnSchemaChanging();
          precision = value;
        }
      }
    }

    /// <summary>The scale of the parameter.</summary>
    [CategoryAttribute("Data"),
      DescriptionAttribute("Parameter Scale"),
      PropertyTabAttribute("Cache Parameter", PropertyTabScope.Component)]
    public override byte Scale
    {
      get
      {
        return (byte)scale;
      }
      set
      {
        if (scale != value)
        {
          OnSchemaChanging();
          scale = value;
          _userSpecifiedScale = true;
        }
      }
    }

    /// <summary>The size of the parameter.</summary>
    [CategoryAttribute("Data"),
      DescriptionAttribute("Parameter Size"),
      PropertyTabAttribute("Cache Parameter", PropertyTabScope.Component)]
    public override int Size
    {
      get
      {
        return size;
      }
      set
      {
        if (size != value)
        {
          OnSchemaChanging();

          // Negative sizes throw, after OnSchemaChanging has already been called.
          if (value < 0)
          {
            throw new SystemException("You attempted to assign an invalid Size value.");
          }

          // A size of 0 is stored only when a size was set explicitly before. Otherwise 0 leaves
          // the size unspecified, and _userSpecifiedSize stays false.
          if (0 != value)
          {
            size = value;
            _userSpecifiedSize = true;
          }
          else if (_userSpecifiedSize)
          {
            size = value;
          }
        }
      }
    }

    /// <summary>The source column of the parameter.</summary>
    [CategoryAttribute("Data"),
      DescriptionAttribute("Source Column"),
      PropertyTabAttribute("Cache Parameter", PropertyTabScope.Component)]
    public override string SourceColumn
    {
      get
      {
        // An explicit source column wins over the descriptor's column name. An empty string is
        // returned when neither is set.
        if (_userSpecifiedSourceColumn == null)
        {
          if (columnname == null)
          {
            return string.Empty;
          }
          return columnname;
        }
        return _userSpecifiedSourceColumn;
      }
      set
      {
        _userSpecifiedSourceColumn = value;
      }
    }

    /// <summary>The source version of the parameter value.</summary>
    /// <exception cref="System.ArgumentException">Invalid DataRowVersion Value.</exception>
    [
    CategoryAttribute("Data"),
    DescriptionAttribute("Source Version"),
    PropertyTabAttribute("Cache Parameter", PropertyTabScope.Component)
    ]
    public override DataRowVersion SourceVersion
    {
      get
      {
        return sourceversion;
      }
      set
      {
        // Only the four row versions listed here are accepted; any other value throws.
        switch (value)
        {
          case DataRowVersion.Original:
          case DataRowVersion.Current:
          case DataRowVersion.Proposed:
          case DataRowVersion.Default:
            sourceversion = value;
            break;
          default:
            throw new ArgumentException("You attempted to assign an invalid SourceVersion value.");
        }
      }
    }

    /// <summary>
    /// Writes the same value into every parser-matched parameter. _value is set directly so there
    /// is no recursion, and the bound flag of those parameters is left alone.
    /// </summary>
    private object InnerValue
    {
      get
      {
        return _value;
      }
      set
      {
        _value = value;
        if (null != matchedParamaterList)
        {
          for (int i = 0; i < matchedParamaterList.Count; ++i)
          {
            ((IRISParameter)matchedParamaterList[i])._value = value;
          }
        }
      }
    }

    /// <summary>The value of the parameter.</summary>
    [
    CategoryAttribute("Data"),
    DescriptionAttribute("Value"),
    PropertyTabAttribute("Cache Parameter", PropertyTabScope.Component),
    DesignerSerializationVisibility(DesignerSerializationVisibility.Visible),
    TypeConverter(typeof(StringConverter)),
    ]
    public override object Value
    {
      get
      {
        return _value;
      }
      set
      {
        // Any user assignment, including null, marks the parameter bound.
        InnerValue = value;
        bound = true;
      }
    }

    /// <summary>
    /// precision, scale, nullable, columnname and type live in desc, so every constructor must
    /// create desc before setting them.
    /// </summary>
    internal int precision
    {
      get
      {
        return desc.precision;
      }
      set
      {
        desc.precision = value;
      }
    }

    internal int scale
    {
      get
      {
        return desc.scale;
      }
      set
      {
        desc.scale = value;
      }
    }

    internal int nullable
    {
      get
      {
        return desc.nullable;
      }
      set
      {
        desc.nullable = value;
      }
    }

    internal string columnname
    {
      get
      {
        return desc.columnname;
      }
      set
      {
        desc.columnname = value;
      }
    }

    internal int type
    {
      get
      {
        return desc.type;
      }
      set
      {
        desc.type = value;
      }
    }
  }
}
