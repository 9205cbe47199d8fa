using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.IO;


namespace InterSystems.Data.IRISTypes
{
    /// <summary>
    /// IRISStatus
    /// </summary>
    public class IRISStatus
    {
        /// <summary>
        /// Used whenever the server code string is missing or is not a number.
        /// </summary>
        private const int generalErrorCode = 5001;
        /// <summary>
        /// The throw exception on error
        /// </summary>
        public static bool ThrowExceptionOnError = false;
        private long code;
        private string codeStr;
        private string msg;
        private byte[] data;
        /// <summary>
        /// The conn
        /// </summary>
        public BindingsConnection conn;
        private bool fromSrv = false;

        internal bool IsNull { get { return data == null; } }

        /// <summary>
        /// Gets the binary data.
        /// </summary>
        /// <value>The binary data.</value>
        public byte[] BinaryData { get { return data; } }

        /// <summary>
        /// Gets the connection.
        /// </summary>
        /// <value>The connection.</value>
        public BindingsConnection Connection { get { return conn; } }

        /// <summary>
        /// Gets or sets the code.
        /// </summary>
        /// <value>The code.</value>
        public long Code
        {
            // The first read of Code, Message or CodeString asks the server for details once;
            // SetOK marks the status as already filled.
            get
            {
                if (!fromSrv)
                    GetInfoFromServer();
                return code;
            }
            set
            {
                code = value;
            }
        }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get
            {
                if (!fromSrv)
                    GetInfoFromServer();
                return msg;
            }
        }

        /// <summary>
        /// Gets the code string.
        /// </summary>
        /// <value>The code string.</value>
        public string CodeString
        {
            get
            {
                if (!fromSrv)
                    GetInfoFromServer();
                return codeStr;
            }
        }

        private void GetInfoFromServer()
        {
            // Requires a connection and status bytes; the server gives the text and the code.
            msg = conn.NativeAPI.ClassMethodString("%SYSTEM.Status", "GetErrorText", data);
            codeStr = conn.NativeAPI.ClassMethodString("%SYSTEM.Status", "GetErrorCodes", data);
            if (msg == null)
                msg = "";
            if (codeStr != null)
            {
                try
                {
                    // A code string that is not a number, such as an empty one, becomes 5001.
                    code = long.Parse(codeStr);
                }
                catch
                {
                    code = generalErrorCode;
                }
            }
            else
            {
                codeStr = "";
                code = generalErrorCode;
            }
            fromSrv = true;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is OK.
        /// </summary>
        /// <value><c>true</c> if this instance is OK; otherwise, <c>false</c>.</value>
        public bool IsOK { get { return (!IsNull && (data[0] == 1 || data[0] == '1')); } }

        /// <summary>
        /// Initializes a new instance of the <see cref="IRISStatus"/> class.
        /// </summary>
        /// <param name="conn">The conn.</param>
        public IRISStatus(BindingsConnection conn)
        {
            this.conn = conn;
            Clear();
        }

        /// <summary>
        /// Sets the OK.
        /// </summary>
        public void SetOK()
        {
            code = 0;
            msg = null;
            data = new byte[1];
            data[0] = 1;
            fromSrv = true;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            this.code = 0;
            this.msg = null;
            this.data = null;
            fromSrv = false;
        }

        /// <summary>
        /// Throws the exception.
        /// </summary>
        public void ThrowException()
        {
            throw new IRISStatusException(this);
        }

        internal IRISStatus(BindingsConnection cn, byte[] data)
        {
            conn = cn;
            Update(data);
        }

        /// <summary>
        /// Takes the status bytes the server returned.
        /// </summary>
        internal void Update(byte[] data)
        {
            Clear();
            this.data = data;
        }

        /// <summary>
        /// Takes a status the server returned as a string, in the server encoding.
        /// </summary>
        internal void Update(string data)
        {
            Update(data == null ? null : conn.ServerEncoding.GetBytes(data));
        }

        internal IRISStatus(BindingsConnection cn, MsgReader reader)
        {
            conn = cn;
            Clear();
            reader.GetNext(out data);
        }

        internal static void PutNext(MsgWriter writer, IRISStatus val)
        {
            // A null status and a status with no data are written the same way, as an empty
            // element.
            if (val == null || val.IsNull)
                writer.PutNext();
            else
                writer.PutNext(val.data);
        }

        internal static IRISStatus GetNext(BindingsConnection conn, MsgReader reader)
        {
            byte[] _data;
            reader.GetNext(out _data);
            // An empty element gives a null status object, not an empty one.
            if (_data == null)
                return null;
            IRISStatus statObj = new IRISStatus(conn);
            statObj.data = _data;
            return statObj;
        }

        internal void GetNext(MsgReader reader)
        {
            Clear();
            reader.GetNext(out data);
        }
    }
}
