/*
 * Sends a built request list over a connection's output stream and indexes the rows of a received
 * result buffer. OutStream writes the list in chunks of at most 32000 bytes. It writes the shared
 * header before each chunk, setting that chunk's length and marking every chunk but the last with
 * the high bit of the statement ID. An I/O or invalid-operation failure closes the connection and
 * is raised as a communication error. RsRow walks length-prefixed column items in a buffer to
 * record where each column ends. It returns false and flags a partial row when a row runs past the
 * end of the buffer.
 */
using System;
using Com.InterSystems.Jdbc;
using System.IO;
using InterSystems.Data.CacheClient.Session;

namespace InterSystems.Data.CacheClient {
    internal class WireStream {
        internal WireStream(CacheADOConnection conn) {
            wire = new SysList(conn.ConnectionInfo);
            connection = conn;
        }
        internal SysList wire;
        internal CacheADOConnection connection;
    }

    internal sealed class OutStream : WireStream {
        internal OutStream(CacheADOConnection conn)
            : base(conn) {
        }

        internal void send (int count) {
            try {
                // The header count is set inside dumpData. The flush then pushes every written
                // chunk out of the stream.
                this.dumpData(this.wire, count, connection.ConnectionParams.logFile);
                connection.device.outputStream.Flush();
            }
            catch (Exception ex) {
                // Only these two failure types close the connection and are wrapped with SQLSTATE
                // 08S01 and code 461. Any other exception is rethrown unchanged.
                if (ex is System.IO.IOException || ex is System.InvalidOperationException) {
                    connection.Close (false);
                    throw new CacheException (new CacheError("Communication error: "+ex.Message, "08S01", 461), connection, ex);
                }
                throw;
            }
        }

        internal void dumpData(SysList slist, int count, LogFileStream logFile) {
            bool need_break = true;
            int lockoff = 0;
            int writesiz = 0;
            int rem = slist.Length;
            MsgHeader hdr = slist.Header;
            hdr.Count = count;
            int stmtID = hdr.StatementID;
            while (need_break) {
                // Example: a 70000-byte list goes out as 32000, 32000 and 6000 bytes. The first
                // two chunks carry the high bit in the statement ID, and the last clears it and
                // ends the loop.
                if (rem > 32000) {
                    writesiz = 32000;
                    // server does not send SEND_MORE on subsequent packets so just keep adding until the full packet has been sent
                    stmtID |= unchecked((int)0x80000000);
                }
                else {
                    writesiz = rem;
                    stmtID &= 0x7fffffff;
                    need_break = false;
                }
                // One header buffer serves every chunk, so its length and ID are rewritten before
                // each write.
                hdr.MessageLength = writesiz;
                hdr.StatementID = stmtID;
                connection.device.outputStream.Write(hdr.hBuffer, 0, MsgHeader.HEADER_SIZE);
                connection.device.outputStream.Write(slist.Getm_aData(), lockoff, writesiz);
                if (logFile != null) {
                    logFile.dump(slist.Getm_aData(), lockoff, writesiz, 1, hdr.hBuffer);
                }
                lockoff += writesiz;
                rem -= writesiz;
            }
        }
    }

    internal class RsRow {
        internal RsRow(int count, int offset) {
            colCount = count;
            firstOffset = offset;
            newBuffer = true;
            partialIndex = false;
        }

        private void Update(int[] index) {
            newBuffer = false;
            items = new object[colCount];
            System.Threading.Interlocked.Exchange(ref rowIndex, index);  // Atomically pass back the reference.
        }

        protected internal bool indexRow(byte[] buffer, int Length) {
            int off = 0;
            int col = 0;
            int[] myRowIndex = new int[colCount + 1];
            // A fresh buffer starts at the offset given at construction, which is then used up.
            // Otherwise parsing resumes at the end offset stored for the previous row.
            if (newBuffer) {
                off = firstOffset;
                firstOffset = 0;
            } 
            else 
                off = rowIndex[colCount];

            partialIndex = false;
            for (; col <= colCount; col++) {
                if (off == Length) {
                    if (col > 0) {
                        partialIndex = true;
                        if (newBuffer && rowIndex != null)
                            rowIndex[colCount] = 0;
                    }
                    else
                        if (rowIndex != null)
                            rowIndex[colCount] = 0;
                    return false;
                }
                if (col == 0) {
                    // Slot 0 holds the row's start offset, and slot n holds the offset just past
                    // column n.
                    myRowIndex[col] = off;
                }
                else {
                    // A nonzero first byte is the whole item length. A zero followed by two zeros
                    // means a 3-byte length at off+3 plus 7 bytes. Any other zero-led item has a
                    // 2-byte length at off+1 plus 3, so the bytes 00 05 00 span 5+3=8 bytes.
                    if (buffer[off] != 0)
                        off += buffer[off] & 0xff;
                    else if (off + 2 >= Length)
                        off = Length + 1;
                    else if (buffer[off + 1] == 0 && buffer[off + 2] == 0) {
                        if (off + 6 < Length)
                            off += ( buffer[off + 3] & 0xff 
                                        | (buffer[off + 4] & 0xff) << 8 
                                        | (buffer[off + 5] & 0xff) << 16) + 7;
                        else
                            off = Length + 1;
                    }
                    else
                        off += ((buffer[off + 1] & 0xff
                                    | (buffer[off + 2] & 0xff) << 8) + 3);
                    // An item that runs past the buffer end marks the row partial and returns
                    // false, leaving rowIndex as it was.
                    if (off > Length) {
                        partialIndex = true;
                        if (newBuffer && rowIndex != null)
                            rowIndex[colCount] = 0;
                        return false;
                    }
                    myRowIndex[col] = off;
                }
            }
            // Only a fully indexed row replaces rowIndex and gets a fresh items array for its
            // values.
            Update(myRowIndex);
            return true;
        }

        internal int[] rowIndex;
        internal object[] items;
        private int colCount;
        private int firstOffset;

        internal bool newBuffer;
        internal bool partialIndex;
    }
}
