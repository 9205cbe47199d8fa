/*
 * Opens an in-process connection by loading a client class by reflection from another assembly,
 * building it from the connection parameters and using its stream as the device's internal stream.
 * Every call into that client goes through InvokeMember, so its members are bound by name only at
 * run time. Close asks the client to close at most once and then closes the base device. The
 * active state comes from the client, while the receive timeout and license IP are fixed values.
 */
using System;
using System.Reflection;
using System.IO;

namespace InterSystems.Data.CacheClient
{
    class SPCDevice : Device
    {
        /// <summary>
        /// Instance created by reflection and held as object because its type is only known at run
        /// time.
        /// </summary>
        private object singleProcessClient;
        private Stream singleProcessStream;
        /// <summary>
        /// Loaded type; every later InvokeMember call looks up members on it by name.
        /// </summary>
        private Type singleProcessClientClass;

        internal SPCDevice(CacheADOConnection conn)
            : base(conn)
        {
            const string GLOBALS_CLASS_SPC = "InterSystems.Globals.Util.SingleProcessClient, InterSystems.CacheExtreme, Version=4.0.0.0, Culture=neutral, PublicKeyToken=ad350a26c4a4447c";
            // The single-argument Type.GetType returns null rather than throwing when the type
            // cannot be found, hence the check below.
            singleProcessClientClass = Type.GetType(GLOBALS_CLASS_SPC);

            if (singleProcessClientClass == null)
            {
                throw new CacheException("Cannot create eXTreme connection, cannot find class " + GLOBALS_CLASS_SPC);
            }

            // Only security level NONE is accepted here, and any other level fails before the
            // client is created.
            if (ConnectionParams.securityLevel != SecurityLevel.NONE)
            {
                throw new CacheException("Cannot create eXTreme connection with security level " + ConnectionParams.securityLevel.ToString());
            }

            try
            {
                // The connection parameters are passed as the only constructor argument, so the
                // client class needs a matching constructor.
                singleProcessClient = Activator.CreateInstance(singleProcessClientClass, ConnectionParams);

                singleProcessStream = (Stream)singleProcessClientClass.InvokeMember("GetSingleProcessStream",
                   BindingFlags.InvokeMethod, null, singleProcessClient, null);
            }
            catch (Exception e)
            {
                // A failure in construction or in getting the stream is rethrown as a
                // CacheException that carries the original message text.
                throw new CacheException("Caught exception attempting to construct instance of " + GLOBALS_CLASS_SPC + ": " + e.Message);
            }

            // Has to run after the try block, because GetStream returns the field set there.
            internalStream = GetStream();
        }

        internal override void Close()
        {
            // Checking for null and then clearing the field means repeated Close calls reach the
            // client's Close only once.
            if (singleProcessStream != null)
            {
              singleProcessClientClass.InvokeMember("Close", BindingFlags.InvokeMethod, null,
                  singleProcessClient, null);
              singleProcessStream = null;
            }

          base.Close();
        }

        internal Stream GetStream()
        {
            return singleProcessStream;
        }

        internal override bool active
        {
            get
            {
                return (bool)singleProcessClientClass.InvokeMember("GetIsConnected", BindingFlags.InvokeMethod, null,
                    singleProcessClient, null);
            }
        }

        internal override int ReceiveTimeout
        {
            get
            {
                // No timeout is applied to this stream: the getter reports 0 and the setter
                // ignores its value.
                return 0;
            }
            set
            {
            }
        }

        internal override string GetLicenseIP
        {
            get
            {
                // No license address is derived for an in-process connection, so an empty string
                // is returned.
                return "";
            }
        }
    }
}
