/*
 * Writes an XML-like log wrapper around a stream. Construction writes an opening Root element and
 * a block of environment details; finalization writes the finish time and closing tag, then closes
 * the stream. Text goes through Write(char[]), which writes encoded characters with no length
 * prefix, unlike Write(string).
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace InterSystems.Data.IRISClient
{
    internal class ISCBinaryWriter : BinaryWriter
    {
        internal ISCBinaryWriter(Stream output)
            : base(output)
        {
            dumpRawHeader();
        }

        /// <summary>
        /// Runs on the finalizer thread when the garbage collector reclaims the writer, so when the
        /// footer is written depends on the collector.
        /// </summary>
        ~ISCBinaryWriter()
        {
            dumpRawFooter();
        }

        void dumpRawHeader()
        {
            // Shares the lock taken in dumpRawFooter, so header and footer writes do not
            // interleave.
            lock (this)
            {
                int i; // loop control
                Write("<Root>".ToCharArray());
                // Local time, formatted month/day/year with a six-digit fraction of a second.
                Write(("<StartTime>" + System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.ffffff") + "</StartTime>").ToCharArray());
                Write(("<DefaultEncoding>" + Encoding.Default.WebName + "</DefaultEncoding>").ToCharArray());
                Write(("<CodePage>" + Encoding.Default.CodePage + "</CodePage>").ToCharArray());
                Write(("<UserName>" + MachineInfo.userName + "</UserName>").ToCharArray());
                Write(("<MachineName>" + MachineInfo.hostName + "</MachineName>").ToCharArray());
                Write(("<ProviderName>" + VersionInfo.IRISProvider + "</ProviderName>").ToCharArray());
                Write(("<ProviderFileName>" + VersionInfo.IRISProviderFile + "</ProviderFileName>").ToCharArray());
                Write(("<ProviderPath>" + VersionInfo.ProviderPath + "</ProviderPath>").ToCharArray());
                Write(("<ExecutableName>" + MachineInfo.exeName + "</ExecutableName>").ToCharArray());
                Write(("<ExecutablePath>" + VersionInfo.ExePath + "</ExecutablePath>").ToCharArray());
                Write(("<ClientVersion>" + VersionInfo.ClientVersion + "</ClientVersion>").ToCharArray());
                Write(("<CompiledAt>" + VersionInfo.CompiledDate + "</CompiledAt>").ToCharArray());
                Write(("<BuiltForDotNetVersion>" + VersionInfo.DotNetVersion + "</BuiltForDotNetVersion>").ToCharArray());
                Write(("<RunningOnOSDotNetVersion>" + MachineInfo.osDotNetVersion + "</RunningOnOSDotNetVersion>").ToCharArray());
                Write(("<OSArchitecture>" + MachineInfo.osArch + "</OSArchitecture>").ToCharArray());
                Write(("<OSVersion>" + Environment.OSVersion.ToString() + "</OSVersion>").ToCharArray());
                Write(("<NumberOfProcessors>" + MachineInfo.osProcessors + "</NumberOfProcessors>").ToCharArray());
                Write(("<ProcessID>" + Process.GetCurrentProcess().Id + "</ProcessID>").ToCharArray());
                // One ClientIPAddress element per address, so the number of elements varies by
                // machine.
                for (i = 0; i < MachineInfo.ipAddressArray.Length; i++)
                {   // loop over ip addresses
                    Write(("<ClientIPAddress>" + MachineInfo.ipAddressArray[i] + "</ClientIPAddress>").ToCharArray());
                }
                // Flushes so the header reaches the underlying stream before any later writes.
                Flush();
            }
        }

        void dumpRawFooter()
        {
            lock (this)
            {
                lock (OutStream)
                {
                    if (!OutStream.CanWrite)
                    {
                        // A stream that is no longer writable is reopened by file name in append
                        // mode; the cast requires a FileStream and throws InvalidCastException for
                        // any other stream type.
                        OutStream = new FileStream(((FileStream)OutStream).Name, FileMode.Append,
                            FileAccess.Write, FileShare.ReadWrite);
                    }
                    Write(("<FinishTime>" + System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.ffffff") + "</FinishTime>").ToCharArray());
                    Write("</Root>".ToCharArray());
                    // Closes the stream after the footer, so nothing more can be written through
                    // it.
                    OutStream.Close();
                }
            }
        }
    }
}
