using System;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
    /// <summary>
    /// Base class for one typed call argument. Subclasses write the value with PutNext, read a
    /// by-reference result with GetNext or SetValue, and report a size hint for the message.
    /// </summary>
    public abstract class IRISArgument
    {
        private ClientTypeId typeId;
        public bool ByRef;

        internal abstract void PutNext(MsgWriter writer);
        internal abstract void GetNext(MsgReader reader);
        /// <summary>
        /// This size is only an estimate for sizing the message buffer; it need not match the bytes
        /// actually written.
        /// </summary>
        internal abstract int LikelySerialSize
        {
            get;
        }

        ///<summary>
        ///Return the value of this argument as an object
        ///</summary>
        public abstract Object _Value
        {
            get;
        }

        /// <summary>
        /// Applies a by-reference value returned through an IRISReference. Each subclass decides
        /// which runtime types it accepts.
        /// </summary>
        internal abstract void SetValue(IRISReference valueHolder);

      	///<summary>
        ///Construct an IRISArgument of a given type, by-value or by-reference
        ///</summary>
	    protected IRISArgument(ClientTypeId typeId, bool byRef)
        {
            // The type id is fixed at construction and only exposed through TypeId, so a wrapper
            // never changes its wire type.
            this.typeId = typeId;
            this.ByRef = byRef;
        }

        ///<summary>
        ///Return the ClientTypeId of this argument.
        ///</summary>
	    public ClientTypeId TypeId 
        { 
            get { return this.typeId; } 
        }
               
        /// <summary>
        /// By default the server receives the boxed _Value unchanged; object arguments override
        /// this to pass their native object.
        /// </summary>
        internal virtual Object ToServerType()
        {
            return this._Value;
        }
    }

    ///<summary>
    ///An IRISObjArgument is used to pass an IRISObject, IRISList or IRISCollection,
    ///either by value or by reference.
    ///</summary>
    public class IRISObjArgument : IRISArgument
    {
        private IIRISObject myVal;
        /// <summary>
        /// The client class is kept so that a by-reference result can be built as that class, even
        /// when no value was passed in.
        /// </summary>
        private Type myClientType = null;
        private BindingsConnection myConn;

        ///<summary>
        ///Create an empty IRISObjArgument. If it is passed ByRef, Value can be populated from the return.
        ///</summary>
        public IRISObjArgument(BindingsConnection conn, Type clientType, bool byRef)
            : base(ClientTypeId.tObject, byRef)
        {
            myClientType = clientType;
            myConn = conn;
        }

        ///<summary>
        ///Create an empty IRISObjArguemnt. It will default to ByRef = false.
        ///</summary>
        public IRISObjArgument(BindingsConnection conn, Type clientType)
            : this(conn, clientType, false)
        {
        }
        
        ///<summary>
        ///Create a populated IRISObjArgument.
        ///</summary>
        public IRISObjArgument(IIRISObject obj, BindingsConnection conn, Type clientType, bool byRef)
            : base(ClientTypeId.tObject, byRef)
        {
            myConn = conn;
            myVal = obj;
            myClientType = clientType;
        }
        ///<summary>
        ///Create an IRISObjArgument. It will default to ByVal.
        ///</summary>
        public IRISObjArgument(IIRISObject obj, BindingsConnection conn, Type clientType)
            : this(obj, conn, clientType, false)
        {
        }
        
        ///<summary>
        ///return the value of this argument as an IIRISObject
        ///</summary>
        public IIRISObject Value { get { return myVal; } }

        ///<summary>
        ///returns the value of this argument as a generic object
        ///</summary>
        public override Object _Value { get { return Value; } }

        ///<summary>
        ///return the particular subclass of IRISObject of this argument
        ///</summary>
        public Type ClientType
        {
            get { return myClientType; }
        }

        internal override void PutNext(MsgWriter writer)
        {
            IRISObject.PutNext(writer, myVal);
        }

        internal override void GetNext(MsgReader reader)
        { 
            // A by-reference result replaces myVal with a new object built for myClientType, with
            // its kind left as tUnknown.
            myVal = IRISObject.GetNext(myConn, reader, 
                ClientObjTypeId.tUnknown, ClientTypeId.tVoid, myClientType);
        }

        internal override int LikelySerialSize
        {
            get
            {
                if (myVal != null) {
                    // Estimated as the class name plus fixed overhead; for example a class name of
                    // 13 characters gives 23.
                    return myVal.ClassName.Length + 10;
                }
                else {
                    // A null object is estimated at 3 bytes.
                    return 3;
                }
            }
        }

        internal override Object ToServerType()
        {
            if (myVal != null)
            {
                // The server is given the underlying native object rather than the wrapper; a null
                // wrapper yields null.
                return myVal.NativeObject;
            }
            else
            {
                return myVal;
            }
        }

        internal override void SetValue(IRISReference valueHolder)
        {
            Object myRef = valueHolder.value;
            // An existing wrapper is kept and only rebound to the returned native object, so
            // references the caller already holds see the new value.
            if (myVal != null && myRef is IRISClient.ADO.IRISObject)
            {
                myVal.NativeObject = (IRISClient.ADO.IRISObject)myRef;
            }
            else if (myVal == null && myRef is IRISClient.ADO.IRISObject)
            {
                // With no wrapper passed in, a new one is built from the returned object's oref,
                // using this argument's type id and client class.
                IRISClient.ADO.IRISObject nativeObject = (IRISClient.ADO.IRISObject)myRef;
                String oref = nativeObject.oref;
                myVal = IRISObject.GetNext(myConn, oref, ClientObjTypeId.tUnknown, TypeId, this.ClientType, nativeObject);
            }
            else if (myRef == null)
            {
                // A returned value that is neither null nor a native object leaves myVal
                // unchanged.
                myVal = null;
            }

            // update obj in case it is a collection.
            if (myVal is IIRISCollection)
            {
                ((IIRISCollection)myVal).InvalidateCache();
                ((IIRISCollection)myVal).Sync();
            }
        }
    }

    /// <summary>An IRISDoubleArgument is used to pass a double, either by value or by reference.</summary>
    public class IRISDoubleArgument : IRISArgument
    {
        private Double? myVal = null;

        ///<summary>
        ///Create a populated IRISDoubleArgument
        ///</summary>
        public IRISDoubleArgument(double val, bool byRef) 
            : base(ClientTypeId.tDouble, byRef)
        {
            // The non-nullable constructors always store a value, never null.
            myVal = new Double?(val);
        }
        
        ///<summary>
        ///Create a populated IRISDoubleArgument that is ByVal
        ///</summary>
        public IRISDoubleArgument(double val)
            : this(val, false)
        {
        }

        /// <summary>Create a populated IRISDoubleArgument.</summary>
        public IRISDoubleArgument(Double? val, bool byRef) 
            : base(ClientTypeId.tDouble, byRef)
        {
            myVal = val;
        }

        /// <summary>Create a populated ByValue IRISDoubleArgument.</summary>
        public IRISDoubleArgument(Double? val)
            : this(val, false)
        {
        }

        /// <summary>Create an empty IRISDoubleArgument. If it is passed ByRef, Value can be populated from the return.</summary>
        public IRISDoubleArgument(bool byRef) : base(ClientTypeId.tDouble, byRef)
        {
            myVal = null;
        }

        /// <summary>Create an empty IRISDoubleArgument. It will default to ByRef = false.</summary>
        public IRISDoubleArgument() : this(false)
        {
        }
        
        /// <summary>Return the value of this argument as a double</summary>
        public Double? Value { get { return myVal; } }

        /// <summary>Return the value of this argument as a general object</summary>
        public override Object _Value { get { return Value; } }

        internal override void PutNext(MsgWriter writer)
        {
            writer.PutNext(myVal);
            return;
        }

        internal override void GetNext(MsgReader reader)
        {
            // GetNext overwrites the value with whatever the reader returns, including null.
            reader.GetNext(out myVal);
        }

        internal override void SetValue(IRISReference valueHolder)
        {
            Object myRef = valueHolder.value;

            if (myRef is Double?)
            {
                myVal = (Double?)myRef;
            }
            else if (myRef == null)
            {
                myVal = default(Double?);
            }
            else if (myRef is Decimal? || myRef is Int64?) {
                // Decimal and long results are converted to double, which can lose precision for
                // large values.
                myVal = Convert.ToDouble(myRef);
            }
            else if (myRef is String) {
                double newVal;
                // The string is parsed with the invariant culture; if parsing fails, the previous
                // value is kept.
                if (Double.TryParse((String)myRef, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out newVal)) {
                    myVal = newVal;
                }
            }
        }

        internal override int LikelySerialSize
        {
            // A fixed estimate that does not depend on the value or on null.
            get { return 10; }
        }
    }

    /// <summary>An IRISBinaryArgument is used to pass binary strings, either by value or by reference.</summary>
    public class IRISBinaryArgument : IRISArgument
    {
        private byte[] myVal = null;
        
        /// <summary>Create a populated IRISBinaryArgument.</summary>
        public IRISBinaryArgument(byte[] val, bool byRef) : base(ClientTypeId.tBinary, byRef)
        {
            myVal = val;
        }
        
        /// <summary>Create a populated ByValue IRISBinaryArgument.</summary>
        public IRISBinaryArgument(byte[] val)
            : this(val, false)
        {
        }
        
        ///<summary>
        ///Create an empty IRISBinaryArgument. If it is passed ByRef, Value 
        ///can be populated from the return.
        ///</summary>
        public IRISBinaryArgument(bool byRef) : base(ClientTypeId.tBinary, byRef)
        {
            this.myVal = null;
        }

        /// <summary>Create an empty IRISBinaryArgument. It will default to ByRef = false.</summary>
        public IRISBinaryArgument() : this(false)
        {

        }
        
        /// <summary>Return the value of this argument as a byte[]</summary>
        public byte[] Value { get { return myVal; } }

        /// <summary>Return the value of this argument as a generic object</summary>
        public override Object _Value { get { return Value; } }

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
            Object myRef = valueHolder.value;

            if (myRef is byte[])
            {
                myVal = (byte[])myRef;
            }
            else if (myRef == null)
            {
                myVal = null;
            }
            else if (myRef is string)
            {
                char[] charArray = ((String)myRef).ToCharArray();
                myVal = new byte[charArray.Length];
                for (int i = 0; i < charArray.Length; i++)
                {
                    myVal[i] = (byte)charArray[i];
                }
            }
        }

        internal override int LikelySerialSize
        {
            get {
                // A null array is estimated at 2 bytes; otherwise the estimate is the length plus
                // 4, for example 100 bytes gives 104.
                if (myVal == null) {
                    return 2;
                }
                else {
                    return myVal.Length + 4;
                }
            }
        }
    }
}
