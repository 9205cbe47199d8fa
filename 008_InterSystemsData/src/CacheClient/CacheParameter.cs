using System;
using System.Data;
using System.Collections;
using System.Data.Common;

namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// Represents a parameter to a <see cref="CacheCommand"/>, and optionally, its mapping to the <see cref="DataSet"/> column.
    /// </summary>
    public sealed class CacheParameter : DbParameter, ICloneable, IDbDataParameter, IDataParameter
    {
        internal PARAM_MODE m_mode;
        internal bool bound;
        internal bool m_parseradded;
        internal bool m_parsermatched;
        internal ArrayList matchedParamaterList;
        internal bool m_manditory;

        private CacheParameterCollection _parent;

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

        // COMMAND BUILDER constructor
        internal CacheParameter(PARAM_MODE x)
        {
            // The descriptor must exist before any property is set, because precision, scale,
            // nullable, type and the column name are all stored in it.
            desc = new Descriptor();
            // Command-builder parameters never set bound here, so they start unbound until a value
            // is assigned or bound.
            InnerValue = null;
            Mode = x;

            m_parseradded = true;
            m_parsermatched = false;
            matchedParamaterList = null;

            setManditory();
        }
        // COMMAND BUILDER constructor
        internal CacheParameter(string name, PARAM_MODE x)
        {
            desc = new Descriptor();
            ParameterName = name;
            InnerValue = null;
            Mode = x;

            m_parseradded = true;
            m_parsermatched = false;
            matchedParamaterList = null;

            setManditory();
        }

        /// <summary>
        /// Sets the flag only and never clears it. A later mode change does not make a parameter
        /// optional again.
        /// </summary>
        internal void setManditory()
        {
            switch (Mode)
            {
                case PARAM_MODE.UNKNOWN:
                case PARAM_MODE.INPUT:
                case PARAM_MODE.INPUT_OUTPUT:
                case PARAM_MODE.NULL:
                case PARAM_MODE.REPLACED_LITERAL:
                case PARAM_MODE.DEFAULT_PARAMETER:
                    m_manditory = true;
                    break;
            }

        }
        // PARSER constructor for PARAM_MODE.REPLACED_LITERAL and PARAM_MODE.NULL
        internal CacheParameter(Object p_value)
            : this(p_value, PARAM_MODE.REPLACED_LITERAL)
        {

        }
        // PARSER constructor.
        internal CacheParameter(Object p_value, PARAM_MODE p_mode)
        {
            desc = new Descriptor();

            m_parsermatched = false;
            matchedParamaterList = null;

            // The value is set before the mode, so when the mode is NULL the Mode setter then
            // overwrites it with DBNull.
            InnerValue = p_value;
            Mode = p_mode;
            m_parseradded = true;
            // Values supplied by the parser count as bound from the start.
            bound = true;

            setManditory();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheParameter"/> class.
        /// </summary>
        public CacheParameter()
        {
            // The descriptor comes first because the properties set below store their data in it.
            desc = new Descriptor();
            Mode = PARAM_MODE.INPUT;
            sourceversion = DataRowVersion.Current;
            SourceColumnNullMapping = false;
            bound = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheParameter"/> class that uses the parameter name and the value of the new CacheParameter.
        /// </summary>
        /// <param name="name">The name of the parameter to map.</param>
        /// <param name="value">An Object that is the value of the CacheParameter.</param>
        public CacheParameter(string name, object value)
        {
            desc = new Descriptor();
            Mode = PARAM_MODE.INPUT;
            sourceversion = DataRowVersion.Current;
            SourceColumnNullMapping = false;
            ParameterName = name;
            Value = value;
            bound = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheParameter"/> class that uses the parameter name and the data type.
        /// </summary>
        /// <param name="name">The name of the parameter to map.</param>
        /// <param name="type">One of the <see cref="CacheDbType"/> values.</param>
        public CacheParameter(string name, CacheDbType type)
        {
            desc = new Descriptor();
            Mode = PARAM_MODE.INPUT;
            sourceversion = DataRowVersion.Current;
            SourceColumnNullMapping = false;
            ParameterName = name;
            this.CacheDbType = type;
            bound = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheParameter"/> class that uses the parameter name, the <see cref="CacheDbType"/>, and the source column name.
        /// </summary>
        /// <param name="name">The name of the parameter to map.</param>
        /// <param name="type">One of the <see cref="CacheDbType"/> values.</param>
        /// <param name="sourcecolumn">The name of the source column.</param>
        public CacheParameter(string name, CacheDbType type, string sourcecolumn)
        {
            desc = new Descriptor();
            Mode = PARAM_MODE.INPUT;
            sourceversion = DataRowVersion.Current;
            SourceColumnNullMapping = false;
            ParameterName = name;
            this.CacheDbType = type;
            SourceColumn = sourcecolumn;
            bound = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheParameter"/> class that uses the parameter name, the <see cref="CacheDbType"/>, and the size.
        /// </summary>
        /// <param name="name">The name of the parameter to map.</param>
        /// <param name="type">One of the <see cref="CacheDbType"/> values.</param>
        /// <param name="size">The length of the parameter.</param>
        public CacheParameter(string name, CacheDbType type, int size)
        {
            desc = new Descriptor();
            Mode = PARAM_MODE.INPUT;
            sourceversion = DataRowVersion.Current;
            SourceColumnNullMapping = false;
            ParameterName = name;
            this.CacheDbType = type;
            Size = size;
            bound = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheParameter"/> class that uses the parameter name, the <see cref="CacheDbType"/>, the parameter's direction, the precision, the scale, the source column, one of the <see cref="DataRowVersion"/> values, and the value of the parameter.
        /// </summary>
        /// <param name="parameterName">That parameter name.</param>
        /// <param name="cacheType">The <see cref="CacheDbType"/> of the parameter.</param>
        /// <param name="size">The speicfic length of the parameter.</param>
        /// <param name="parameterDirection">One of the <see cref="ParameterDirection"/> values.</param>
        /// <param name="precision">The total number of digits to the left and right of the decimal point.</param>
        /// <param name="scale">The total number of decimal places to which <see cref="Value"/> is resolved.</param>
        /// <param name="srcColumn">The name of the source column.</param>
        /// <param name="srcVersion">One of the <see cref="DataRowVersion"/> values.</param>
        /// <param name="SourceColumnNullMapping">If true, the source column is nullable.. if false then it is not.</param>
        /// <param name="value">The value for the parameter.</param>
        public CacheParameter(string parameterName, CacheDbType cacheType, int size, ParameterDirection parameterDirection, byte precision, byte scale, string srcColumn, DataRowVersion srcVersion, bool SourceColumnNullMapping, object value)
        {
            desc = new Descriptor();
            // Direction is applied after the value. It sets the mode directly, so the value is not
            // replaced even if a NULL-style mode would otherwise apply.
            this.Value = value;
            this.ParameterName = parameterName;
            this.CacheDbType = cacheType;
            this.Size = size;
            this.Direction = parameterDirection;
            this.Precision = precision;
            this.Scale = scale;
            this.SourceColumn = srcColumn;
            this.SourceColumnNullMapping = SourceColumnNullMapping;
            // Goes through the property, so an invalid row version throws here.
            this.SourceVersion = srcVersion;
            this.bound = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheParameter"/> class that uses the parameter name, the <see cref="CacheDbType"/>, the parameter's direction, a boolean value indicationg if the value is nullable, the precision, the scale, the size, the source column, one of the <see cref="DataRowVersion"/> values, and the value of the parameter.
        /// </summary>
        /// <param name="parameterName">That parameter name.</param>
        /// <param name="cacheType">The <see cref="CacheDbType"/> of the parameter.</param>
        /// <param name="size">The speicfic length of the parameter.</param>
        /// <param name="parameterDirection">One of the <see cref="ParameterDirection"/> values.</param>
        /// <param name="isNullable">If true, the the datatype is nullable, if false then it is not.</param>
        /// <param name="precision">The total number of digits to the left and right of the decimal point.</param>
        /// <param name="scale">The total number of decimal places to which <see cref="Value"/> is resolved.</param>
        /// <param name="srcColumn">The name of the source column.</param>
        /// <param name="srcVersion">One of the <see cref="DataRowVersion"/> values.</param>
        /// <param name="value">The value for the parameter.</param>
        public CacheParameter(string parameterName, CacheDbType cacheType, int size, ParameterDirection parameterDirection, bool isNullable, byte precision, byte scale, string srcColumn, DataRowVersion srcVersion, object value)
        {
            desc = new Descriptor();
            this.Value = value;
            this.ParameterName = parameterName;
            this.CacheDbType = cacheType;
            this.Size = size;
            this.Direction = parameterDirection;
            this.IsNullable = isNullable;
            this.Precision = precision;
            this.Scale = scale;
            this.SourceColumn = srcColumn;
            // The single isNullable argument drives both IsNullable and SourceColumnNullMapping.
            this.SourceColumnNullMapping = isNullable;
            this.SourceVersion = srcVersion;
            this.bound = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CacheParameter"/> class that uses the parameter name, the <see cref="CacheDbType"/>, the parameter's direction, the length of the parameter, and the source column name.
        /// </summary>
        /// <param name="name">The name of the parameter to map.</param>
        /// <param name="type">One of the <see cref="CacheDbType"/> values.</param>
        /// <param name="size">The length of the parameter.</param>
        /// <param name="sourcecolumn">The name of the source column.</param>
        public CacheParameter(string name, CacheDbType type, int size, string sourcecolumn)
        {
            desc = new Descriptor();
            Mode = PARAM_MODE.INPUT;
            sourceversion = DataRowVersion.Current;
            SourceColumnNullMapping = false;
            ParameterName = name;
            this.CacheDbType = type;
            Size = size;
            SourceColumn = sourcecolumn;
            bound = true;
        }

        internal void ClearBinding()
        {
            // A type set explicitly by the user survives. Only an inferred mapping is discarded.
            if (!_userSpecifiedType)
            {
                _typemap = null;
            }
        }

        internal void OnSchemaChanging()
        {
            if (null != _parent)
            {
                _parent.OnSchemaChanging();
            }
        }

        /// <include file='doc\IDataParameter.uex' path='docs/doc[@for="IDataParameter.CacheDbType"]/ResetCacheDbType/*'/>
        public void ResetCacheDbType()
        {
            // Tells the owning collection about the change before the type is cleared. Without a
            // parent this does nothing.
            OnSchemaChanging();
            _typemap = null;
            _userSpecifiedType = false;
        }

        /// <include file='doc\IDataParameter.uex' path='docs/doc[@for="IDataParameter.DbType"]/ResetDbType/*'/>
        public override void ResetDbType()
        {
            ResetCacheDbType();
        }
        
        /// <include file='doc/IDataParameter.uex' path='docs/doc[@for="IDataParameter.SourceColumnNullMapping"]/*'/>
        public override bool SourceColumnNullMapping
        {
            set;
            get;
        }

        internal bool EquivalentName(CacheParameter cp)
        {
            if (this.Equals(cp))
            {
                return true;
            }
            //empty Name never matches
            if (ParameterName.Length > 0)
            {
                if ((ParameterName.ToUpper() == cp.ParameterName.ToUpper()) ||
                    (ParameterName.TrimStart('@').ToUpper() == cp.ParameterName.TrimStart('@').ToUpper()))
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
                // A parameter counts as named only when its name starts with '@'. A name that
                // falls back to the column name counts only if that name starts with '@'.
                if (null != ParameterName && ParameterName.Length > 0 && ParameterName[0] == '@')
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Uses ICloneable.Clone, which copies the values as well. Returns null for a null list.
        /// </summary>
        internal static ArrayList cloneParametersAndValues(System.Collections.ArrayList srcParameters)
        {
            if (srcParameters == null)
            {
                return null;
            }
            ArrayList list = new ArrayList(srcParameters.Count);
            for (int i = 0; i < srcParameters.Count; i++)
            {
                list.Add(((ICloneable)srcParameters[i]).Clone());
            }
            return list;
        }

        /// <summary>
        /// Uses CloneToCache, which copies the template without the caller's values. Returns null
        /// for a null list.
        /// </summary>
        internal static ArrayList cloneParameters(System.Collections.ArrayList srcParameters)
        {
            if (srcParameters == null)
            {
                return null;
            }
            ArrayList list = new ArrayList(srcParameters.Count);
            for (int i = 0; i < srcParameters.Count; i++)
            {
                list.Add(((CacheParameter)srcParameters[i]).CloneToCache());
            }
            return list;
        }

        /// <summary>
        /// Builds the cached template of a parsed statement. Only a replaced literal keeps its
        /// value (deep-copied when the value is ICloneable), and a NULL-mode parameter keeps
        /// DBNull. Every other value is dropped so that no caller's data stays in the cache.
        /// </summary>
        internal CacheParameter CloneToCache()
        {
            CacheParameter p = new CacheParameter();

            p.parameterName = parameterName;
            p.direction = direction;
            p.m_mode = m_mode;
            p.m_parseradded = m_parseradded;
            p.m_parsermatched = m_parsermatched;
            p.matchedParamaterList = null;

            p._typemap = _typemap;
            p._userSpecifiedType = _userSpecifiedType;
            p._userSpecifiedScale = _userSpecifiedScale;
            p._userSpecifiedSize = _userSpecifiedSize;
            p._userSpecifiedSourceColumn = _userSpecifiedSourceColumn;

            p.columnname = columnname;
            p.m_manditory = m_manditory;

            p.sourceversion = sourceversion;
            p.precision = precision;
            p.type = type;
            p.scale = scale;
            p.size = size;

            if (m_mode == PARAM_MODE.REPLACED_LITERAL)
            {
                p.Value = Value;
                if (Value is ICloneable)
                {
                    p.Value = ((ICloneable)Value).Clone();
                }

            }
            else if (m_mode == PARAM_MODE.NULL)
            {
                p.Value = DBNull.Value;
            }
            else
            {
                p.InnerValue = null;
            }
            p.IsNullable = IsNullable;
            return p;
        }

        /// <summary>
        /// Builds a fresh parameter from a cached template for a new execution. The value rules are
        /// the same as in CloneToCache, but the matched state and the user-specified flags are not
        /// carried over.
        /// </summary>
        internal CacheParameter RestoreFromCache()
        {
            CacheParameter p = new CacheParameter();

            // Only a name starting with '@' is copied. Otherwise parameterName stays null and
            // ParameterName falls back to the column name held in the descriptor, or to "" when
            // that is null.
            if (IsNamedParameter)
            {
                p.parameterName = parameterName;
            }
            p.direction = direction;
            p.m_mode = m_mode;
            p.m_parseradded = m_parseradded;
            p._typemap = _typemap;

            p.columnname = columnname;
            p.m_manditory = m_manditory;
            // Un-used/Matched, required Parameter, don't pass in as bound
            if (m_manditory == true)
            {
                p.bound = false;
            }

            p.sourceversion = sourceversion;
            p.precision = precision;
            p.type = type;
            p.scale = scale;
            p.size = size;

            if (m_mode == PARAM_MODE.REPLACED_LITERAL)
            {
                p.Value = Value;
                if (Value is ICloneable)
                {
                    p.Value = ((ICloneable)Value).Clone();
                }
            }
            else if (m_mode == PARAM_MODE.NULL)
            {
                p.Value = DBNull.Value;
            }
            else
            {
                p.InnerValue = null;
            }
            p.IsNullable = IsNullable;
            return p;
        }

        /// <summary>
        /// A full copy including the value, deep-copied when the value is ICloneable. The new
        /// instance ends up bound because of its constructor and the Value setter. The matched list
        /// and the parent collection are not copied.
        /// </summary>
        object ICloneable.Clone()
        {
            CacheParameter p = new CacheParameter();

            p.parameterName = parameterName;
            p.direction = direction;
            p.m_mode = m_mode;
            p._typemap = _typemap;
            p._userSpecifiedType = _userSpecifiedType;
            p._userSpecifiedScale = _userSpecifiedScale;
            p._userSpecifiedSize = _userSpecifiedSize;
            p._userSpecifiedSourceColumn = _userSpecifiedSourceColumn;

            p.columnname = columnname;
            p.m_manditory = m_manditory;

            p.sourceversion = sourceversion;
            p.precision = precision;
            p.type = type;
            p.scale = scale;
            p.size = size;

            p.Value = Value;
            if (Value is ICloneable)
            {
                p.Value = ((ICloneable)Value).Clone();
            }
            p.IsNullable = IsNullable;
            return p;
        }

        internal void bind(Object val)
        {
            bind(val, 0);
        }
        /// <summary>
        /// Binding keeps an output capability. OUTPUT and INPUT_OUTPUT both become INPUT_OUTPUT,
        /// and any other mode becomes INPUT. Through the Mode setter, a default parameter or a
        /// replaced literal stays in its mode.
        /// </summary>
        internal void bind(Object val, int p_scale)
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

        /// <summary>
        /// Gets the name of the <see cref="CacheParameter"/>.
        /// </summary>
        /// <returns>Parameter Name</returns>
        public override string ToString()
        {
            return ParameterName;
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.DbType"]/DbType/*'/>
        public override DbType DbType
        {
            // Resolution order: a user-set type first, then a nonzero type held in the descriptor,
            // and NVarChar as the final fallback.
            get
            {
                if (_userSpecifiedType)
                {
                    return _typemap._dbType;
                }
                else
                {
                    if (desc != null && desc.type != 0){
                        return TypeMap.FromCacheDbType((CacheDbType)desc.type)._dbType;
                    }
                }
                return TypeMap._NVarChar._dbType;
            }
            set
            {
                if ((null == _typemap) || (_typemap._dbType != value))
                {
                    OnSchemaChanging();
                    _typemap = TypeMap.FromDbType(value);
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
            // Assigning the mode it already has is a no-op, so the side effects below, such as
            // storing DBNull for NULL, run only on a real change.
            set
            {
                if (m_mode == value)
                {
                    return;
                }

                switch (value)
                {
                    case PARAM_MODE.INPUT:
                        // A default parameter or a replaced literal already counts as input. It
                        // stays in its current mode and direction, and is only marked bound.
                        if (m_mode == PARAM_MODE.DEFAULT_PARAMETER ||
                            m_mode == PARAM_MODE.REPLACED_LITERAL)
                        {
                            // already input, nothing to do.
                            bound = true;
                            return;
                        }
                        direction = ParameterDirection.Input;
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

                    case PARAM_MODE.DEFAULT_PARAMETER:
                        // Default is a no-op as Server manages these values. No need to bind
                        bound = true;
                        break;

                    // Switching into NULL mode replaces the value with DBNull, which also reaches
                    // any matched parameters.
                    case PARAM_MODE.NULL:
                        InnerValue = DBNull.Value;
                        bound = true;
                        break;
                }
                m_mode = value;
            }
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.Direction"]/Direction/*'/>
        public override ParameterDirection Direction
        {
            get
            {
                return direction;
            }
            // Sets m_mode directly rather than through Mode, so none of Mode's side effects happen
            // here. For example, the value and the bound flag are left as they are.
            set
            {
                if (direction != value)
                {
                    OnSchemaChanging();
                    // Only the four standard directions are accepted. Any other value throws,
                    // after OnSchemaChanging has already been raised.
                    switch (value)
                    {
                        case ParameterDirection.Input:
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
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.IsNullable"]/IsNullable/*'/>
        public override bool IsNullable
        {
            get
            {
                // Only a descriptor value of exactly 1 means nullable, so 0 or any other value
                // reads as false.
                if (nullable != 1)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            set
            {
                nullable = (value) ? 1 : 0;
            }
        }

        /// <summary>
        /// Tells us if the data type is a stream type.
        /// </summary>
        public bool IsStream
        {
            get
            {
                // Only LongVarBinary and LongVarChar count as stream types, and the check reads
                // the stored type code directly.
                if (type != (int)CacheDbType.LongVarBinary && type != (int)CacheDbType.LongVarChar)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        public bool IsBound
        {
            get
            {
                // Only an unbound, mandatory parameter that carries input (input, input-output or
                // NULL mode) reports false, and it is then left out of execution. Output and
                // return-value parameters always report true.
                if (!bound && (Direction == ParameterDirection.Input || Direction == ParameterDirection.InputOutput || Mode == PARAM_MODE.NULL) && m_manditory == true)
                {   // Unused, Manditory Parameters are not bound. Do not send in execute
                    return false;
                }
                return true;
            }
        }

        public bool IsInBound
        {
            get
            {
                // True only for a bound parameter whose value is sent to the server, meaning
                // input, input-output or NULL mode.
                if (!bound || (Direction != ParameterDirection.Input && Direction != ParameterDirection.InputOutput && Mode != PARAM_MODE.NULL))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.CacheDbType"]/CacheDbType/*'/>
        public CacheDbType CacheDbType
        {
            get
            {
                // Unlike DbType, this ignores the descriptor's type and reports NVarChar whenever
                // no type was set by the user.
                if (_userSpecifiedType)
                {
                    return _typemap._cacheType;
                }
                return TypeMap._NVarChar._cacheType;
            }

            set
            {
                if ((null == _typemap) || (_typemap._cacheType != value))
                {
                    OnSchemaChanging();
                    _typemap = TypeMap.FromCacheDbType(value);
                    type = (int)value;
                    _userSpecifiedType = true;
                }
            }
        }


        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.ParameterName"]/ParameterName/*'/>
        public override string ParameterName
        {
            get
            {
                // A null name falls back to the descriptor's column name, and then to "". The
                // getter therefore never returns null.
                if (parameterName == null)
                {
                    if (columnname == null)
                    {
                        return "";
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
                    // Rejects a name whose first character, or first character after a single '@',
                    // is a digit. For example, "1a" and "@1a" throw, while "@a1" and "@" alone are
                    // accepted.
                    if ((value.Length > 0 && char.IsDigit(value[0])) ||
                        (value.Length > 1 && value[0] == '@' && char.IsDigit(value[1])))
                    {
                        throw new CacheException(new CacheError("Parameter Name error, First value cannot be a digit: " + value));
                    }
                    parameterName = value;
                }
            }
        }

        internal CacheParameterCollection Parent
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

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.Precision"]/Precision/*'/>
        public byte Precision
        {
            get
            {
                return (byte)precision;
            }
            // Unlike Scale, setting the precision does not mark it as user-specified.
            set
            {
                if (precision != value)
                {
                    OnSchemaChanging();
                    precision = value;
                }
            }
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.Scale"]/Scale/*'/>
        public byte Scale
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
                    // This marks the scale as user-chosen. bind overwrites the scale without
                    // touching this flag.
                    _userSpecifiedScale = true;
                }
            }
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.Size"]/Size/*'/>
        public override int Size
        {
            get
            {
                return size;
            }
            // The value is checked only after OnSchemaChanging has run, so a negative size still
            // raises the schema change before the throw.
            set
            {
                if (size != value)
                {
                    OnSchemaChanging();
                    if (value < 0)
                    {
                        throw new SystemException("You attempted to assign an invalid Size value.");
                    }
                    // only clear user-specified value if this is a user request
                    else if (value != 0)
                    {
                        size = value;
                        _userSpecifiedSize = true;
                    }
                    else
                    {
                        if (_userSpecifiedSize)
                        {
                            size = value;
                        }
                    }
                }
            }
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.SourceColumn"]/SourceColumn/*'/>
        public override string SourceColumn
        {
            get
            {
                // A null user value falls back to the descriptor's column name, and then to "".
                // Assigning null restores that fallback.
                if (_userSpecifiedSourceColumn == null)
                {
                    if (columnname == null)
                    {
                        return "";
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

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.SourceVersion"]/SourceVersion/*'/>
        public override DataRowVersion SourceVersion
        {
            get
            {
                return sourceversion;
            }
            set
            {
                // Only the four standard row versions are accepted, and anything else throws.
                switch (value)
                {
                    case DataRowVersion.Original:
                    case DataRowVersion.Current:
                    case DataRowVersion.Proposed:
                    case DataRowVersion.Default:
                        break;
                    default:
                        throw new ArgumentException("You attempted to assign an invalid SourceVersion value.");
                }
                sourceversion = value;
            }
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.Value"]/Value/*'/>
        private object InnerValue
        {
            get
            {
                return _value;
            }
            // Writes straight to the _value field of each matched parameter, so those copies take
            // the same value. Their own matched lists are not followed and their bound flag is not
            // touched.
            set
            {
                _value = value;
                if (null != matchedParamaterList)
                {
                    for (int i = 0; i < matchedParamaterList.Count; ++i)
                    {
                        ((CacheParameter)matchedParamaterList[i])._value = value;
                    }
                }
            }
        }

        /// <include file='doc\CacheParameter.uex' path='docs/doc[@for="CacheParameter.Value"]/Value/*'/>
        public override object Value
        {
            get
            {
                return _value;
            }
            // Any assignment through Value, including null, marks the parameter as bound.
            set
            {
                InnerValue = value;
                bound = true;
            }
        }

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

    }//CacheParameter
}//namespace
