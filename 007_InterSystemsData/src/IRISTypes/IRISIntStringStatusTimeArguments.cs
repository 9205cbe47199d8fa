using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
    /// <summary>
    /// Runtime argument for an IRIS integer.
    /// </summary>
    public class IRISIntArgument : IRISArgument
    {
        /// <summary>
        /// Null stands for a NULL argument. Only the constructors and the server read path change
        /// it.
        /// </summary>
        private long? myVal;

        /// <summary>
        /// Construct an integer argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISIntArgument(long val, bool byRef) 
            : base(ClientTypeId.tInt, byRef)
        {
            myVal = val;
        }

        /// <summary>
        /// Construct an integer argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        public IRISIntArgument(long val) : this(val, false)
        {
        }

        /// <summary>
        /// Construct an integer argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISIntArgument(long? val, bool byRef)
            : base(ClientTypeId.tInt, byRef)
        {
            // A null input leaves the field at its default null, the same as the NULL-argument
            // constructor.
            if (val != null)
            {
                myVal = val;
            }
        }

        /// <summary>
        /// Construct an integer argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        public IRISIntArgument(long? val) : this(val, false)
        {
        }

        /// <summary>
        /// Construct an empty, i.e. NULL, argument.
        /// </summary>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISIntArgument(bool byRef)
            : base(ClientTypeId.tInt, byRef)
        {
            myVal = null;
        }

        /// <summary>
        /// Construct an empty, i.e. NULL, argument.
        /// </summary>
        public IRISIntArgument() : this(false)
        {
        }

        /// <summary>
        /// Get the value of this argument.
        /// </summary>
        public long? Value
        {
            get
            {
                return myVal;
            }
        }

        /// <summary>
        /// Get the value of this argument, cast to <c>object</c>.
        /// </summary>
        public override Object _Value
        {
            get
            {
                return Value;
            }
        }

        internal override void PutNext(MsgWriter writer)
        {
            writer.PutNext(myVal);
        }

        internal override void GetNext(MsgReader reader)
        {
            reader.GetNext(out myVal);
        }

        internal override void SetValue(IRISReference valueHolder)
        {
            Object value = valueHolder.value;
            // A boxed long matches this test. Boxed values of other integer types match none of
            // the branches and leave the value unchanged.
            if (value is long?)
            {
                myVal = (long?)value;
            }
            else if (value == null)
            {
                myVal = null;
            }
            else if (value is string)
            {
                long lVal;
                // Text that does not parse as a long, including out-of-range digits, leaves the
                // current value untouched rather than clearing it.
                if (long.TryParse((string)value, out lVal))
                {
                    myVal = lVal;
                }
            }
        }

        // for statistics on message size
        internal override int LikelySerialSize
        {
            get
            {
                // Fixed estimate used whatever the value, including NULL.
                return 10;
            }
        }
    }

    /// <summary>
    /// Runtime argument for an IRIS string.
    /// </summary>
    public class IRISStringArgument : IRISArgument
    {
        /// <summary>
        /// Null stands for NULL. An empty string is a distinct value unless IgnoreNull is set.
        /// </summary>
        private string myVal;

        /// <summary>
        /// Construct a String argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISStringArgument(String val, bool byRef)
            : base(ClientTypeId.tString, byRef)
        {
            myVal = val;
        }

        /// <summary>
        /// Construct a String argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        public IRISStringArgument(String val) : this(val, false)
        {
        }

        /// <summary>
        /// Construct an empty, i.e. NULL, argument.
        /// </summary>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISStringArgument(bool byRef)
            : base(ClientTypeId.tString, byRef)
        {
            myVal = null;
        }

        /// <summary>
        /// Construct an empty, i.e. NULL, argument.
        /// </summary>
        public IRISStringArgument() : this(false)
        {
        }

        /// <summary>
        /// Get the value of this argument
        /// </summary>
        public String Value
        {
            get
            {
                return myVal;
            }
        }

        /// <summary>
        /// Get the value of this argument, cast to <c>object</c>.
        /// </summary>
        public override Object _Value
        {
            get
            {
                return Value;
            }
        }

        internal override void PutNext(MsgWriter writer)
        {
            // With IgnoreNull set, an empty string is sent as NULL. A null string goes through the
            // else branch unchanged.
            if (IRISADOConnection.IgnoreNull && myVal != null && myVal.Length == 0)
            {
                writer.PutNext();  // NULL
            }
            else
            {
                writer.PutNext(myVal);
            }
        }

        internal override void GetNext(MsgReader reader)
        {
            reader.GetNext(out myVal);
            // This mirrors PutNext: with IgnoreNull set, a NULL coming back is exposed as an empty
            // string, so callers never see null here.
            if (IRISADOConnection.IgnoreNull && myVal == null)
            {
                myVal = "";
            }
        }

        internal override void SetValue(IRISReference valueHolder)
        {
            Object value = valueHolder.value;
            if (value != null)
            {
                // Any non-null value is stored as its ToString form, so a boxed 42 becomes "42".
                myVal = value.ToString();
            }
            else
            {
                myVal = null;
            }
        }

        // for statistics on message size
        internal override int LikelySerialSize
        {
            get
            {
                if (myVal == null)
                {
                    // A null string is estimated at 2 bytes.
                    return 2;
                }
                // Rough estimate that counts characters plus 4 bytes of overhead, so "abc" gives
                // 7. Characters that encode to more than one byte make it low.
                return myVal.Length + 4;
            }
        }
    }

    /// <summary>
    /// Runtime argument used for input, output, and return values of type IRISStatus.
    /// </summary>
    public class IRISStatusArgument : IRISArgument
    {
        private IRISStatus myVal;
        /// <summary>
        /// Kept only so that GetNext can build the returned status against this connection.
        /// </summary>
        private BindingsConnection myConn;

        /// <summary>
        /// Construct a Status argument with a given value.
        /// </summary>
        /// <param name="conn">Connection</param>
        /// <param name="val">Value</param>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISStatusArgument(BindingsConnection conn, IRISStatus val, bool byRef)
            : base(ClientTypeId.tStatus, byRef)
        {
            myConn = conn;
            myVal = val;
        }

        /// <summary>
        /// Construct a Status argument with a given value.
        /// </summary>
        /// <param name="conn">Connection</param>
        /// <param name="val">Value</param>
        public IRISStatusArgument(BindingsConnection conn, IRISStatus val) : this(conn, val, false)
        {
        }

        /// <summary>
        /// Construct an empty, i.e. NULL, argument.
        /// </summary>
        /// <param name="conn">Connection</param>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISStatusArgument(BindingsConnection conn, bool byRef)
            : base(ClientTypeId.tStatus, byRef)
        {
            myConn = conn;
            myVal = null;
        }

        /// <summary>
        /// Construct an empty, i.e. NULL, argument.
        /// </summary>
        public IRISStatusArgument(BindingsConnection conn) : this(conn, false)
        {
        }

        /// <summary>
        /// Get the value of this argument
        /// </summary>
        public IRISStatus Value
        {
            get
            {
                return myVal;
            }
        }

        /// <summary>
        /// Get the value of this argument, cast to <c>object</c>.
        /// </summary>
        public override Object _Value
        {
            get
            {
                return Value;
            }
        }

        internal override void PutNext(MsgWriter writer)
        {
            IRISStatus.PutNext(writer, myVal);
        }

        internal override void GetNext(MsgReader reader)
        {
            // The reader result is tied to the connection given at construction, which is why each
            // constructor stores one.
            myVal = IRISStatus.GetNext(myConn, reader);
        }

        // for statistics on message size
        internal override int LikelySerialSize
        {
            get
            {
                if (myVal != null && myVal.BinaryData != null)
                {
                    // Estimate is the status bytes plus 4 of overhead, for example 20 bytes gives
                    // 24. A null status or one without binary data falls back to 2.
                    return myVal.BinaryData.Length + 4;
                }
                return 2;
            }
        }

        internal override Object ToServerType()
        {
            if (myVal == null)
            {
                // A null status is passed on as null.
                return myVal;
            }
            return myVal.BinaryData;
        }

        internal Object ToServerType(BindingsConnection conn)
        {
            // Unlike the parameterless overload, this replaces a null status with a new one on the
            // given connection. It therefore returns binary data and also changes the stored
            // value.
            if (myVal == null)
            {
                myVal = new IRISStatus(conn);
            }
            return myVal.BinaryData;
        }

        internal override void SetValue(IRISReference valueHolder)
        {
            Object value = valueHolder.value;
            // Byte arrays and strings update the current status object in place, and a long equal
            // to 1 marks it OK. Any other type or long value leaves it as it was.
            if (value is byte[])
            {
                myVal.Update((byte[])value);
            }
            else if (value == null)
            {
                myVal = null;
            }
            else if (value is string)
            {
                myVal.Update((string)value);
            }
            else if (value is long && (long)value == 1)
            {
                myVal.SetOK();
            }
        }
    }

    /// <summary>
    /// Runtime argument used for input, output, and return values of type IRISTime.
    /// </summary>
    public class IRISTimeArgument : IRISArgument
    {
        private IRISTime myVal;

        /// <summary>
        /// Construct a Time argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISTimeArgument(IRISTime val, bool byRef)
            : base(ClientTypeId.tTime, byRef)
        {
            myVal = val;
        }

        /// <summary>
        /// Construct a Time argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        public IRISTimeArgument(IRISTime val) : this(val, false)
        {
        }

        /// <summary>
        /// Construct a Time argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISTimeArgument(DateTime val, bool byRef)
            : base(ClientTypeId.tTime, byRef)
        {
            // The DateTime is converted through IRISTime's explicit cast; ToServerType later keeps
            // only the time of day.
            myVal = (IRISTime)val;
        }

        /// <summary>
        /// Construct a Time argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        public IRISTimeArgument(DateTime val) : this(val, false)
        {
        }

        /// <summary>
        /// Construct a Time argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISTimeArgument(Nullable<DateTime> val, bool byRef)
            : base(ClientTypeId.tTime, byRef)
        {
            // A null input leaves the field at its default, the same as the NULL-argument
            // constructor.
            if (val != null)
            {
                myVal = (IRISTime)val.Value;
            }
        }

        /// <summary>
        /// Construct a Time argument with a given value.
        /// </summary>
        /// <param name="val">Value</param>
        public IRISTimeArgument(Nullable<DateTime> val) : this(val, false)
        {
        }

        /// <summary>
        /// Construct an empty, i.e. NULL, argument.
        /// </summary>
        /// <param name="byRef">If true, argument is passed by reference (for output parameters)</param>
        public IRISTimeArgument(bool byRef)
            : base(ClientTypeId.tTime, byRef)
        {
        }

        /// <summary>
        /// Construct an empty, i.e. NULL, argument.
        /// </summary>
        public IRISTimeArgument() : this(false)
        {
        }

        /// <summary>
        /// Get the value of this argument
        /// </summary>
        public IRISTime Value
        {
            get
            {
                return myVal;
            }
        }

        /// <summary>
        /// Get the value of this argument, cast to <c>object</c>.
        /// </summary>
        public override Object _Value
        {
            get
            {
                return Value;
            }
        }

        internal override void PutNext(MsgWriter writer)
        {
            myVal.PutNext(writer);
        }

        internal override void GetNext(MsgReader reader)
        {
            myVal = IRISTime.GetNext(reader);
        }

        // for statistics on message size
        internal override int LikelySerialSize
        {
            get
            {
                // Fixed estimate used whatever the value, including NULL.
                return 7;
            }
        }


        internal override Object ToServerType()
        {
            // A time that holds no value goes to the server as null instead of a seconds count.
            if (myVal.IsNull)
            {
                return null;
            }
            DateTime val = myVal.Value;
            // Time of day as seconds since midnight; the date part is dropped. For example,
            // 13:05:30 gives 30 + 60*5 + 3600*13 = 47130.
            return (Object)(val.Second + (60 * val.Minute) + (3600 * val.Hour));
        }

        internal override void SetValue(IRISReference valueHolder)
        {
            Object value = valueHolder.value;
            if (value != null)
            {
                // The server value is taken as an integer count that Init converts.
                // Convert.ToInt32 throws on text that is not numeric or on values outside the
                // Int32 range.
                myVal.Init(Convert.ToInt32(value));
            }
            else
            {
                // A null from the server resets the time to IRISTime.Null rather than keeping the
                // previous value.
                myVal = IRISTime.Null;
            }
        }
    }
}
