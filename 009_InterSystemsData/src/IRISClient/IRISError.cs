namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Collects information relevant to a warning or error returned by Namespace.
    /// </summary>
    /// <include file='doc\IRISError.uex' path='docs/doc[@for="IRISError"]/*'/>
    public class IRISError
    {
        private string message;
        private int    number;
        private string state;
        /// <include file='doc\IRISError.uex' path='docs/doc[@for="IRISError.IRISError"]/*'/>
        public IRISError(string message, string state, int nativeerror)
        {
            // Keeps the server's native error number next to the message and state.
            this.message = message;
            this.state   = state;
            this.number  = nativeerror;
        }
        /// <include file='doc\IRISError.uex' path='docs/doc[@for="IRISError.IRISError1"]/*'/>
        public IRISError(string message, string state)
        {
            // No native error is given here, so NativeError reads as 0.
            this.message  = message;
            this.state    = state;
        }
        /// <include file='doc\IRISError.uex' path='docs/doc[@for="IRISError.IRISError2"]/*'/>
        public IRISError(string message)
        {
            // State stays null and NativeError 0 with this constructor.
            this.message  = message;
        }

        /// <include file='doc\IRISError.uex' path='docs/doc[@for="IRISError.ToString"]/*'/>
        public override string ToString()
        {
            // Only the message is included; state and native error are left out of the text.
            return typeof(IRISError).ToString() + ": " + message;
        }
        /// <include file='doc\IRISError.uex' path='docs/doc[@for="IRISError.Message"]/*'/>
        public string Message { get{ return message;} }

        /// <include file='doc\IRISError.uex' path='docs/doc[@for="IRISError.NativeError"]/*'/>
        public int NativeError { get{ return number;} }

        /// <include file='doc\IRISError.uex' path='docs/doc[@for="IRISError.State"]/*'/>
        public string State { get{ return state;} }
    }
}
