/*
 * Builds request bytes for a persister call in one shared static buffer. The buffer starts with a
 * 14-byte header holding three little-endian ints, a fixed marker byte and a function code. After
 * the header comes a list of the class name, the parameter count and the parameters. initBuffer
 * must run before the writers, and callers hold bufferLock around them.
 */
using System;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Internal
{
    sealed class Util
    {
        internal static byte[] buffer;
        internal static byte[] header;
        // Callers lock this rather than buffer, which marshalParameters may replace with a larger one.
        internal static readonly object bufferLock = new object();

        /// <summary>
        /// Allocates buffer only on the first call, so a size passed later is ignored, but header
        /// is replaced on every call.
        /// </summary>
        internal static void initBuffer(int defaultBufferSize)
        {
            if (buffer == null)
            {
                buffer = new byte[defaultBufferSize];
                buffer[12] = 88;
            }
            header = new byte[14];
            header[12] = 88;
        }

        /// <summary>
        /// Stores val little-endian at offset o, so 0x01020304 written at 0 gives the bytes 04 03
        /// 02 01.
        /// </summary>
        static void write4ByteInt(int o, int val)
        {
            buffer[o] = (byte)val;
            buffer[o + 1] = (byte)(val >> 8);
            buffer[o + 2] = (byte)(val >> 16);
            buffer[o + 3] = (byte)(val >> 24);
        }
        
        /// <summary>
        /// Fills bytes 0 to 13 only, leaving any parameter data from offset 14 as it is.
        /// </summary>
        internal static void writeHeader(byte function, int p0, int p4, int p8)
        {
            buffer[12] = 88;
            buffer[13] = function;
            write4ByteInt(0, p0);
            write4ByteInt(4, p4);
            write4ByteInt(8, p8);
        }

        static int marshalParameters(IRISListBuilder vList, object[] parameterArray, EventPersister persister)
        {
            var parameters = checkParameters(parameterArray);
            vList.Set(parameters.Count);
            for (int i = 0; i < parameters.Count; i++)
                vList.SetObject(parameters[i]);

            // The list length leaves out the header, so the buffer must hold iUsed + 14 bytes, and
            // the return value is this length without the header.
            int iUsed = vList.GetLength();
            if (buffer.Length < iUsed + 14)
                Array.Resize(ref buffer, iUsed + 14);
            vList.copyData(buffer, 14);
            // The builder goes back to the persister only after its data has been copied out.
            persister.recycleList(vList);
            return iUsed;
        }

        /// <summary>
        /// Puts the class name ahead of the count and the parameters in the same list.
        /// </summary>
        internal static int writeParameters(EventPersister persister, string className, object[] parameters)
        {
            IRISListBuilder iObjBuilder = persister.getList();
            iObjBuilder.Set(className);
            return marshalParameters(iObjBuilder, parameters, persister);
        }

        /// <summary>
        /// Nulls are dropped and may only come last: ["a", "", null] yields ["a", null] with a
        /// count of 2, while ["a", null, "b"] throws.
        /// </summary>
        static System.Collections.ArrayList checkParameters(object[] parameters)
        {
            System.Collections.ArrayList checkedParams = new System.Collections.ArrayList();

            if (parameters == null)
                return checkedParams;

            for (int i = 0; i < parameters.Length; ++i)
            {
                if (parameters[i] == null)
                {
                    for (int j = i + 1; j < parameters.Length; ++j)
                    {
                        if (parameters[j] != null)
                            throw new XEPException("Cannot pass a non-null argument to the right of a null argument.");
                    }
                }
                else if (parameters[i].GetType() == typeof(string) && ((string)parameters[i]).Equals(""))
                    // Empty strings don't marshal well; they're equivalent to nulls.
                    checkedParams.Add(null);
                else
                    checkedParams.Add(parameters[i]);
            }

            return checkedParams;
        }

        internal static T getOrDefault<S, T>(System.Collections.Generic.IDictionary<S, T> dict, S key, T defaultValue)
        {
            return dict.ContainsKey(key) ? dict[key] : defaultValue;
        }

        /// <summary>
        /// A null key is stored under defaultKey, and an existing entry is overwritten.
        /// </summary>
        internal static void addOrDefault<S, T>(System.Collections.Generic.IDictionary<S, T> dict, S key, S defaultKey, T value)
        {
            if (key == null) key = defaultKey;
            dict[key] = value;
        }
    }
}
