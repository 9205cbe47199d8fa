/*
 * Frames the connection's shared write buffer as one wire message, pushes it to the device's
 * output stream, and logs it when a log file is set. send calls dumpData and then flushes. An IO
 * or invalid-operation failure closes the connection and is rethrown as an IRISException; any
 * other exception passes through unchanged.
 */
using System;
using System.IO;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient {

    // Output data stream

    sealed internal class OutStream : WireStream {

        internal OutStream(IRISADOConnection conn)
            : base(conn) {
        }

        internal void send(int count) {
            try {
                dumpData(wire, count, connection.ConnectionParams.logFile);
                connection.device.outputStream.Flush();
            }
            catch (Exception e) {
                bool fNetErr = false;
                // Only these two exception types count as a broken link; anything else is rethrown
                // with its stack intact.
                if ((e is IOException) || (e is InvalidOperationException)) {
                    fNetErr = true;
                } else {
                    throw; // unfamiliar exception!
                }

                if (fNetErr) {
                    connection.Close(false); // no data send because current data not send

                    IRISError er = new IRISError("Communication error: " + e.Message, "08S01", 461);
                    throw new IRISException(er, connection, e);
                }
            }
        }

        /// <summary>
        /// Frames the message like dumpData but keeps the statement ID's top bit. Here Length
        /// counts the whole buffer including the header, and the header is copied to offset 0.
        /// </summary>
        internal void dumpDataSingleMessage(IRISBufferWrite slist, int count, LogFileStream logFile) {
            int headOffset = MsgHeader.HEADER_SIZE;
            int Length = slist.GetLength();
            MsgHeader mh = slist.m_Header;
            mh.Count = count;
            int iStatementId = mh.StatementID;
            mh.MessageLength = Length - MsgHeader.HEADER_SIZE;
            mh.StatementID = iStatementId;
            Array.Copy(mh.hBuffer, 0, slist.m_aData, 0, MsgHeader.HEADER_SIZE);
            connection.device.outputStream.Write(slist.GetBuffer(), headOffset - MsgHeader.HEADER_SIZE, Length);
            if (logFile != null) {
                logFile.dump(slist.GetBuffer(), headOffset, mh.MessageLength, LogFileStream.LOG_SENT, mh.hBuffer);
            }

        }

        /// <summary>
        /// The header is written into the first HEADER_SIZE bytes of the buffer, so the body must
        /// start right after them. MessageLength excludes the header.
        /// </summary>
        internal void dumpData(IRISBufferWrite slist, int count, LogFileStream logFile) {
            int headOffset = MsgHeader.HEADER_SIZE;
            int Length = slist.GetLength() - MsgHeader.HEADER_SIZE;
            MsgHeader mh = slist.m_Header;
            mh.Count = count;
            int iStatementId = mh.StatementID;
            // Clears the sign bit, e.g. 0xFFFFFFFB becomes 0x7FFFFFFB, so the ID that is sent is
            // never negative.
            iStatementId &= Int32.MaxValue;
            mh.MessageLength = Length;
            mh.StatementID = iStatementId;
            Array.Copy(mh.hBuffer, 0, slist.m_aData, headOffset - MsgHeader.HEADER_SIZE, MsgHeader.HEADER_SIZE);
            // headOffset - HEADER_SIZE is 0, so header and body go out in one write of Length +
            // HEADER_SIZE bytes.
            connection.device.outputStream.Write(slist.GetBuffer(), headOffset - MsgHeader.HEADER_SIZE, Length + MsgHeader.HEADER_SIZE);
            if (logFile != null) {
                logFile.dump(slist.GetBuffer(), headOffset, Length, LogFileStream.LOG_SENT, mh.hBuffer);
            }

        }
    }
}
