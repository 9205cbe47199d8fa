using System;
using System.Collections;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
    ///<summary>Describes the invocation parameters of an instance or class method as returned by IRISObject.GetMethodSignature.</summary>
    public class IRISMethodSignature
    {

        ///<summary>Information about the return type of a method</summary>
	public IRISReturnValue ReturnValue;

        ///<summary>Information about the arguments to a method</summary> 
	 public ArrayList Arguments; // of type IRISArgument

        /// <summary>Index of ByRef variables</summary>
	 internal int[] ByRef;

        ///<summary>true for internal calls (e.g. GetPropertyXXX calls) that don't require access to the super class</summary>
	 internal bool internalCall;

        public IRISMethodSignature()
        {
            // Arguments holds IRISArgument wrappers in call order, and every Get(idx, ...) indexes
            // into it by that same position.
            this.Arguments = new ArrayList();
            this.ReturnValue = null;
            // ByRef is sized once to the argument limit and is not reset by Clear, so any entries
            // in it outlive a reuse of the signature.
            this.ByRef = new int[Consts.MAX_NUM_ARGS];
            this.internalCall = false;
        }

        ///<summary>
        ///Clear the return type and all arguments from this signature so that it can be reused.
        ///</summary>
        /// <remarks>
        /// This function may also be used explicitly by a custom invoker to clear the specific return value and to set all arguments to their null defaults.  If this is done, the custom invoker must be careful not to call Clear() again afterwards, since it is automatically called at the end of the invocation by generated invocation code.
        /// </remarks>
        public void Clear()
        {
            // Clearing the list means argument indexes restart at zero for the next call, so Add
            // must be called again in the full call order.
            this.Arguments.Clear();
            // A null ReturnValue is the same state CreateReturnValue gives for tVoid, so after
            // Clear the signature reads as having no return value until SetReturnType is called
            // again.
            this.ReturnValue = null;
            this.internalCall = false;
        }
        
        ///<summary>
        /// Assigns the return value of this method signature
        ///</summary>
        public void SetReturnType(BindingsConnection conn, ClientTypeId typeId)
        {
            ReturnValue = CreateReturnValue(conn, typeId);
        }
        
        /// <summary>
        /// Maps a wire type id to an empty return-value holder. tVoid gives null rather than a
        /// holder, so callers must treat a null ReturnValue as "no value".
        /// </summary>
        internal static IRISReturnValue CreateReturnValue(BindingsConnection conn, ClientTypeId typeId)
        {
            switch (typeId)
            {
            case ClientTypeId.tVoid:
                return null;

            case ClientTypeId.tObject:
                // The object's class is not known yet, so it is created as tUnknown with no
                // element type; the concrete class is resolved when the value is read.
                return new IRISObjReturnValue(conn, ClientObjTypeId.tUnknown, ClientTypeId.tVoid);
                
            case ClientTypeId.tInt:
                return new IRISIntReturnValue();
                
            case ClientTypeId.tDouble:
                return new IRISDoubleReturnValue();
                
            case ClientTypeId.tBinary:
                return new IRISBinaryReturnValue();
                
            case ClientTypeId.tString:
                return new IRISStringReturnValue();

            case ClientTypeId.tStatus:
                return new IRISStatusReturnValue(conn);
            
            case ClientTypeId.tTime:
                return new IRISTimeReturnValue();
                
            case ClientTypeId.tDate:
                // tDate and tMVDate share one holder class; the type id passed in keeps the two
                // date formats apart on the wire.
                return new IRISDateReturnValue(ClientTypeId.tDate);

            case ClientTypeId.tMVDate:
                return new IRISDateReturnValue(ClientTypeId.tMVDate);
                
            case ClientTypeId.tTimeStamp:
                return new IRISTimestampReturnValue();
            
            case ClientTypeId.tBool:
                return new IRISBooleanReturnValue();
                
            case ClientTypeId.tCurrency:
                return new IRISCurrencyReturnValue();
                
            case ClientTypeId.tDecimal:
                return new IRISDecimalReturnValue();
                
            case ClientTypeId.tList:
                return new IRISSysListReturnValue(conn);
                
            default:
                // Any type id not listed here, including new enum members, fails at signature
                // build time rather than at call time.
                throw new IRISObjException("unimplemented type");
            }
        }

        ///<summary>
        /// Assigns the return value of this method signature to an object of a given class
        ///</summary>
        public void SetReturnType(BindingsConnection conn, Type clientType)
        {
            // This overload always builds an object holder for the given client class, even for a
            // type that CreateReturnValue would map to a simple value.
            ReturnValue = new IRISObjReturnValue(conn, clientType);
        }

        ///<summary>
        /// Assigns the return value of this method signature to a collection object of a given class.  This function must be used when the return value is an IRISCollection because it doesn't know the collection element type at the time it's created. The collection element type is derived later from conn at GetNext time.
        ///</summary>
        public void SetReturnType(BindingsConnection conn, ClientObjTypeId objTypeId, ClientTypeId colnTypeId)
        {
            SetColnReturnType(conn, objTypeId, colnTypeId);
        }

        ///<summary>
        /// Assigns the return value of this method signature to a collection object of a given class and having elements of another class.  This function must be used when the return value is an IRISCollection because it doesn't know the collection element type at the time it's created. The collection element type is derived later from conn at GetNext time.
        ///</summary>
        public void SetColnReturnType(BindingsConnection conn, 
                                      ClientObjTypeId objTypeId, ClientTypeId colnTypeId)
	    {
            ReturnValue = new IRISObjReturnValue(conn, objTypeId, colnTypeId);
	    }

        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(object arg, BindingsConnection conn, Type argType,
                        ClientTypeId typeId, bool byRef)
        {
            // A non-null value is dispatched on its runtime type, so argType and typeId are
            // ignored here, except typeId for IRISDate.
            if (arg != null)
            {
                // If argument is not null, process it without need of type.
                if (arg is IIRISObject)
                {
                    // IIRISObject is tested first so that object wrappers, including collections,
                    // are never caught by a later branch.
                    IIRISObject obj = (IIRISObject)arg;
                    Add(obj, conn, argType, byRef);
                }
                else if (arg is long?)
                {
                    // A boxed long matches "is long?", so plain and nullable integers both take
                    // these branches.
                    Add((long?)arg, byRef);
                }
                else if (arg is ulong?)
                {
                    // In an unchecked context a ulong above long.MaxValue wraps to a negative
                    // long; for example ulong.MaxValue is sent as -1.
                    Add((long?)((ulong?)arg), byRef);
                }
                else if (arg is int?)
                {
                    // All integer widths up to 64 bits collapse to a single tInt argument, so the
                    // server sees no difference between them.
                    Add((long?)((int?)arg), byRef);
                }
                else if (arg is uint?)
                {
                    Add((long?)((uint?)arg), byRef);
                }
                else if (arg is short?)
                {
                    Add((long?)((short?)arg), byRef);
                }
                else if (arg is ushort?)
                {
                    Add((long?)((ushort?)arg), byRef);
                }
                else if (arg is byte?)
                {
                    Add((long?)((byte?)arg), byRef);
                }
                else if (arg is sbyte?)
                {
                    Add((long?)((sbyte?)arg), byRef);
                }
                else if (arg is char)
                {
                    // A char is sent as a one-character string; Get(idx, out char?) reads back
                    // only its first character.
                    Add(new String((char)arg, 1), byRef);
                }
                else if (arg is double?)
                {
                    Add((double?)arg, byRef);
                }
                else if (arg is float?)
                {
                    // A float is widened to double, so it is read back with Get(idx, out double?)
                    // or Get(idx, out float?).
                    Add((double?)((float?)arg), byRef);
                }
                else if (arg is byte[])
                {
                    Add((byte[])arg, byRef);
                }
                else if (arg is String)
                {
                    Add((String)arg, byRef);
                }
                else if (arg is IRISStatus)
                {
                    IRISStatus status = (IRISStatus)arg;
                    Add(status, conn, byRef);
                }
                else if (arg is IRISTime)
                {
                    IRISTime time = (IRISTime)arg;
                    Add(time, byRef);
                }
                else if (arg is IRISDate)
                {
                    IRISDate date = (IRISDate)arg;
                    // The caller's typeId decides whether the date is encoded as tDate or tMVDate.
                    Add(date, typeId, byRef);
                }
                else if (arg is DateTime?)
                {
                    // DateTime is sent as a timestamp, not as a date or time.
                    Add((DateTime?)arg, byRef);
                }
                else if (arg is bool?)
                {
                    Add((bool?)arg, byRef);
                }
                else if (arg is decimal?)
                {
                    Add((decimal?)arg, byRef);
                }
                else if (arg is IRISSysList)
                {
                    Add((IRISSysList)arg, conn, byRef);
                }
                else
                {
                    // Any runtime type without a branch, such as a Guid, fails here before
                    // anything is sent.
                    throw new IRISObjException("unknown argument user type: " +
                        arg.GetType().ToString());
                }
            }
            else
            {
                // If argument is null, do the processing based on type.
                if (argType != null)
                {
                    // Use argType to determine how to process this argument.
                    if (typeof(IIRISObject).IsAssignableFrom(argType))
                    {
                        // For a null value, argType must be an object class or match one of the
                        // other types exactly. Any class that implements IIRISObject is taken here.
                        Add((IIRISObject)arg, conn, argType, byRef);
                    }
                    else if (argType == typeof(byte[]))
                    {
                        Add((byte[])arg, byRef);
                    }
                    else if (argType == typeof(String))
                    {
                        Add((String)arg, byRef);
                    }
                    else if (argType == typeof(IRISStatus))
                    {
                        Add((IRISStatus)arg, conn, byRef);
                    }
                    else if (argType == typeof(IRISSysList))
                    {
                        Add((IRISSysList)arg, conn, byRef);
                    }
                    else
                    {
                        // Not possible to get a null simple type.
                        throw new IRISInternalException("unexpected null argument");
                    }
                }
                else
                {
                    // Since no type is provided, use typeId.
                    switch (typeId)
                    {
                    // With no argType, each cast of null produces a null of the wrapper's value
                    // type, so the argument is sent as a typed null.
                    case ClientTypeId.tBinary:
                        Add((byte[])arg, byRef);
                        break;

                    case ClientTypeId.tBool:
                        Add((bool?)arg, byRef);
                        break;

                    case ClientTypeId.tCurrency:
                        Add((decimal?)arg, byRef);
                        break;

                    case ClientTypeId.tDate:
                        // tDate and tMVDate both build an IRISDateArgument; the typeId passed
                        // along keeps the encodings apart.
                        Add((IRISDate)arg, typeId, byRef);
                        break;

                    case ClientTypeId.tDecimal:
                        Add((decimal?)arg, byRef);
                        break;

                    case ClientTypeId.tDouble:
                        Add((double?)arg, byRef);
                        break;

                    case ClientTypeId.tInt:
                        Add((long?)arg, byRef);
                        break;

                    case ClientTypeId.tList:
                        Add((IRISSysList)arg, conn, byRef);
                        break;

                    case ClientTypeId.tMVDate:
                        Add((IRISDate)arg, typeId, byRef);
                        break;

                    case ClientTypeId.tObject:
                        // argType is null on this path, so the object argument has no client class
                        // to map a by-reference result to.
                        Add((IIRISObject)arg, conn, argType, byRef);
                        break;

                    case ClientTypeId.tStatus:
                        Add((IRISStatus)arg, conn, byRef);
                        break;

                    case ClientTypeId.tString:
                        Add((String)arg, byRef);
                        break;

                    case ClientTypeId.tTime:
                        Add((IRISTime)arg, byRef);
                        break;

                    case ClientTypeId.tTimeStamp:
                        // tTimeStamp maps to DateTime?, matching the non-null DateTime branch
                        // above.
                        Add((DateTime?)arg, byRef);
                        break;

                    default:
                        // Don't recognize the type id.
                        throw new IRISInternalException("unexpected null argument");
                    }
                }
            }
        }

        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(IIRISObject arg, BindingsConnection conn, Type argType = null, bool byRef = false)
        {
            Arguments.Add(new IRISObjArgument(arg, conn, argType, byRef));
        }

        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(IIRISObject arg, BindingsConnection conn, bool byRef)
        {
            Add(arg, conn, null, byRef);
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(long? arg, bool byRef = false)
        {
            Arguments.Add(new IRISIntArgument(arg, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(double? arg, bool byRef = false)
        {
            Arguments.Add(new IRISDoubleArgument(arg, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(byte[] arg, bool byRef = false)
        {
            Arguments.Add(new IRISBinaryArgument(arg, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(String arg, bool byRef = false)
        {
            Arguments.Add(new IRISStringArgument(arg, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(IRISStatus arg, BindingsConnection conn, bool byRef)
        {
            Arguments.Add(new IRISStatusArgument(conn, arg, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(IRISTime arg, bool byRef = false)
        {
            Arguments.Add(new IRISTimeArgument(arg, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(IRISDate arg, ClientTypeId typeId, bool byRef)
        {
            Arguments.Add(new IRISDateArgument(arg, typeId, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(DateTime? arg, bool byRef = false)
        {
            Arguments.Add(new IRISTimestampArgument(arg, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(bool? arg, bool byRef = false)
        {
            Arguments.Add(new IRISBooleanArgument(arg, byRef));
        }
        
        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(decimal? arg, bool byRef = false)
        {
            Arguments.Add(new IRISDecimalArgument(arg, byRef));
        }

        ///<summary>
        /// Appends an argument to this method signature.
        ///</summary>
        public void Add(IRISSysList arg, BindingsConnection conn, bool byRef)
        {
            Arguments.Add(new IRISSysListArgument(conn, arg, byRef));
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out IIRISObject arg)
        {
            // Each Get casts the stored wrapper to the matching argument class. If idx names an
            // argument of another type, the cast throws InvalidCastException, and an index outside
            // the list throws ArgumentOutOfRangeException.
            arg = ((IRISObjArgument)Arguments[idx]).Value;
        }
        
        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out long? arg)
        {
            arg = ((IRISIntArgument)Arguments[idx]).Value;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out ulong? arg)
        {
            long? x = ((IRISIntArgument)Arguments[idx]).Value;
            // In an unchecked context a negative value wraps on narrowing; for example -1 is read
            // back as 18446744073709551615.
            arg = x == null ? null : (ulong?)x;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out int? arg)
        {
            long? x = ((IRISIntArgument)Arguments[idx]).Value;
            // Values outside the int range are truncated to the low 32 bits; for example
            // 4294967297 is read back as 1.
            arg = x == null ? null : (int?)x;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out uint? arg)
        {
            long? x = ((IRISIntArgument)Arguments[idx]).Value;
            arg = x == null ? null : (uint?)x;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out short? arg)
        {
            long? x = ((IRISIntArgument)Arguments[idx]).Value;
            // Values outside the short range keep only the low 16 bits; for example 65537 is read
            // back as 1.
            arg = x == null ? null : (short?)x;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out ushort? arg)
        {
            long? x = ((IRISIntArgument)Arguments[idx]).Value;
            arg = x == null ? null : (ushort?)x;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out byte? arg)
        {
            long? x = ((IRISIntArgument)Arguments[idx]).Value;
            // Values outside 0 to 255 keep only the low 8 bits; for example 256 is read back as 0.
            arg = x == null ? null : (byte?)x;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out sbyte? arg)
        {
            long? x = ((IRISIntArgument)Arguments[idx]).Value;
            arg = x == null ? null : (sbyte?)x;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out char? arg)
        {
            String x = ((IRISStringArgument)Arguments[idx]).Value;
            // An empty string and a null string both read back as null, and any characters after
            // the first are dropped.
            arg = (x == null || x.Length == 0) ? null : (char?)x[0];
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out double? arg)
        {
            arg = ((IRISDoubleArgument)Arguments[idx]).Value;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out float? arg)
        {
            double? x = ((IRISDoubleArgument)Arguments[idx]).Value;
            // Narrowing to float can lose precision, and doubles beyond the float range become
            // infinity.
            arg = x == null ? null : (float?)x;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out byte[] arg)
        {
            arg = ((IRISBinaryArgument)Arguments[idx]).Value;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out String arg)
        {
            arg = ((IRISStringArgument)Arguments[idx]).Value;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out IRISStatus arg)
        {
            arg = ((IRISStatusArgument)Arguments[idx]).Value;
        }
        
        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out IRISTime arg)
        {
            arg = ((IRISTimeArgument)Arguments[idx]).Value;
        }
        
        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out IRISDate arg)
        {
            arg = ((IRISDateArgument)Arguments[idx]).Value;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out DateTime? arg)
        {
            arg = ((IRISTimestampArgument)Arguments[idx]).Value;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out bool? arg)
        {
            arg = ((IRISBooleanArgument)Arguments[idx]).Value;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out decimal? arg)
        {
            arg = ((IRISDecimalArgument)Arguments[idx]).Value;
        }

        ///<summary>
        /// Retrieves an argument from this method signature on return from a call.
        ///</summary>
        /// <remarks>
        /// The client should only use this function for retrieving arguments which have been passed by reference.
        /// </remarks>
        public void Get(int idx, out IRISSysList arg)
        {
            arg = ((IRISSysListArgument)Arguments[idx]).Value;
        }
    }
}
