/*
 * Carries an error reported from the remote side as an IRISException, keeping the remote stack
 * text and appending it after a separator line when the exception is turned into a string.
 */
using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISClient.Gateway
{
    internal class IRISRemoteException : IRISException
    {
        public string precedingStack;
        
        internal IRISRemoteException(string message, string precedingStack) : base(message)
        {
            this.precedingStack = precedingStack;
        }

        public override string ToString()
        {
            return base.ToString() + "\n--- Beginning of preceding stack trace ---\n" + precedingStack ;
        }
    }
}
