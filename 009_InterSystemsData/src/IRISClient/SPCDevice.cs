/*
 * Connects a Device to the server through an in-process client loaded by reflection, not a network
 * socket. The constructor resolves the client type by its assembly-qualified name, requires
 * Kerberos security, creates the client with the connection parameters and keeps its stream as
 * internalStream. Close shuts the client before the base close, and active asks the client whether
 * it is connected.
 */
using System;
using System.IO;

namespace InterSystems.Data.IRISClient
{
    class SPCDevice : Device
    {
        private object singleProcessClient = null;
        private Stream singleProcessStream = null;
        private Type singleProcessClientClass;

        internal SPCDevice(IRISADOConnection conn) : base(conn)
        {
            string assemblyClassName = "InterSystems.Globals.Util.SingleProcessClient, InterSystems.CacheExtreme, Version=4.0.0.0, Culture=neutral, PublicKeyToken=ad350a26c4a4447c";
            // Type.GetType returns null when the assembly or class cannot be resolved, so the
            // check below turns that into an IRISException.
            singleProcessClientClass = Type.GetType(assemblyClassName);
            if (singleProcessClientClass == null)
                throw new IRISException("Cannot create eXTreme connection, cannot find class " + assemblyClassName);
            // Only the Kerberos security level is accepted; any other level throws before the
            // client is created.
            if (ConnectionParams.securityLevel != IRISConnection.SecurityLevel.CON_SECURITY_Kerberos)
                throw new IRISException("Cannot create eXTreme connection with security level " + ConnectionParams.securityLevel);

            try
            {
                // Any exception from construction or the stream call is rethrown as an
                // IRISException carrying only the inner message.
                singleProcessClient = Activator.CreateInstance(singleProcessClientClass, new Object[] { ConnectionParams });
                singleProcessStream = (Stream)singleProcessClientClass.InvokeMember("GetSingleProcessStream", System.Reflection.BindingFlags.InvokeMethod, null, singleProcessClient, null);
            }
            catch (Exception e) { throw new IRISException("Caught exception attempting to construct instance of " + assemblyClassName + ": " + e.Message); }
            internalStream = GetStream();
        }

        internal override void Close(bool sendDC = true)
        {
            // Nulling the stream makes repeated Close calls invoke the client's Close only once,
            // while base.Close still runs on every call.
            if (singleProcessStream != null)
            {
                singleProcessClientClass.InvokeMember("Close", System.Reflection.BindingFlags.InvokeMethod, null, singleProcessClient, null);
                singleProcessStream = null;
            }
            base.Close(sendDC);
        }

        internal Stream GetStream()
        {
            return singleProcessStream;
        }
        internal override bool active    { get { return (bool)singleProcessClientClass.InvokeMember("GetIsConnected", System.Reflection.BindingFlags.InvokeMethod, null, singleProcessClient, null); } }
        /// <summary>
        /// The setter discards its value, so the getter reports 0 whatever is assigned.
        /// </summary>
        internal override int ReceiveTimeout { get { return 0; } set { } }
        internal override string GetLicenseIP { get { return ""; } }
    }
}
