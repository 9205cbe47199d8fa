/*
 * Redirects text written through a TextWriter into per-thread capture buffers, and falls back to
 * an underlying StreamWriter for threads that have not asked to capture. A thread calls register
 * to start capturing. Every Write and WriteLine overload then looks up that thread's StringBuilder
 * in a shared table keyed by the thread's hash code and appends to it. getBufferContents hands
 * back the captured text and starts a fresh buffer, while clearOutBuffer, also reached through
 * Close, stops capture for the calling thread only. All reads and changes of the shared table
 * happen under its SyncRoot lock.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Text;

namespace InterSystems.Data.CacheClient.Gateway {

    internal class PrintStream : TextWriter {

        /// <summary>
        /// Receives output from threads with no registered buffer. It stays null when the
        /// parameterless constructor is used, in which case Encoding reports Encoding.Default.
        /// </summary>
        private StreamWriter originalStream;

        /// <summary>
        /// Maps Thread.CurrentThread.GetHashCode() to that thread's StringBuilder. An entry exists
        /// from register until clearOutBuffer removes it.
        /// </summary>
        private Hashtable StreamHash;

        internal PrintStream() : base() {
            StreamHash = new Hashtable();
        }

        internal PrintStream(StreamWriter originalStream) : base() {
            this.originalStream = originalStream;
            StreamHash = new Hashtable();
        }

        /// <summary>
        /// Returns null when the calling thread has no entry, and every Write overload treats that
        /// null as the signal to forward to originalStream instead of buffering.
        /// </summary>
        internal StringBuilder getOutBuffer() {
            StringBuilder outBuffer = null;
            int hashcode = Thread.CurrentThread.GetHashCode();
            lock (StreamHash.SyncRoot) {
                if (StreamHash.ContainsKey(hashcode)) {
                    outBuffer = (StringBuilder) StreamHash[hashcode];
                }
            }
            return outBuffer;
        }

        /// <summary>
        /// The current buffer is fetched before flushOutBuffer swaps in a new empty one, so the
        /// returned text is everything written since the last register or flush. Reversing the two
        /// steps would return the empty replacement. The calling thread must be registered
        /// beforehand.
        /// </summary>
        internal string getBufferContents() {
            StringBuilder outBuffer = getOutBuffer();
            flushOutBuffer();
            return outBuffer.ToString();

        }

        /// <summary>
        /// True only when the calling thread is capturing and has appended at least one character.
        /// An unregistered thread and an empty buffer both give false.
        /// </summary>
        internal bool wasWrittenTo() {
            int hashcode = Thread.CurrentThread.GetHashCode();
            lock (StreamHash.SyncRoot) {
                if (StreamHash.ContainsKey(hashcode)) {
                    StringBuilder outBuffer = (StringBuilder) StreamHash[hashcode];
                    return outBuffer.Length > 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the thread's buffer with an empty one. The remove must come first because
        /// register adds with Hashtable.Add, which throws when the key is already present.
        /// </summary>
        internal void flushOutBuffer() {
            clearOutBuffer();
            register();
        }

        /// <summary>
        /// Does nothing when the thread is not registered. Afterwards that thread's writes go to
        /// originalStream again.
        /// </summary>
        internal void clearOutBuffer() {
            int hashcode = Thread.CurrentThread.GetHashCode();
            lock (StreamHash.SyncRoot) {
                if (StreamHash.ContainsKey(hashcode)) {
                    StreamHash.Remove(hashcode);
                }
            }
        }

        /// <summary>
        /// Starts capture for the calling thread. Calling it twice without clearOutBuffer or
        /// flushOutBuffer in between throws, since Hashtable.Add rejects a duplicate key.
        /// </summary>
        public void register() {
            int hashcode = Thread.CurrentThread.GetHashCode();
            StringBuilder outBuffer = new StringBuilder();
            lock(StreamHash.SyncRoot) {
                StreamHash.Add(hashcode, outBuffer);
            }

        }

        /// <summary>
        /// Each overload looks the buffer up again on every call instead of caching it, so
        /// registering or clearing on a thread takes effect on its very next write.
        /// </summary>
        public override void Write(string s) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(s);
            } else {
                originalStream.Write(s);
            }
        }

        /// <summary>
        /// In buffered mode the line ending comes from the parameterless WriteLine below, which
        /// repeats the lookup. For example, WriteLine("ok") on a capturing thread appends "ok"
        /// followed by '\n' and '\r'.
        /// </summary>
        public override void WriteLine(string s) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(s);
                WriteLine();
            } else {
                originalStream.WriteLine(s);
            }
        }

        public override void Write(bool b) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(b);
            } else {
                originalStream.Write(b);
            }
        }

        public override void WriteLine(bool b) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(b);
                WriteLine();
            } else {
                originalStream.WriteLine(b);
            }
        }

        public override void Write(char c) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(c);
            } else {
                originalStream.Write(c);
            }
        }

        public override void WriteLine(char c) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(c);
                WriteLine();
            } else {
                originalStream.WriteLine(c);
            }
        }

        public override void Write(char[] s) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(s);
            } else {
                originalStream.Write(s);
            }
        }

        public override void WriteLine(char[] s) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(s);
                WriteLine();
            } else {
                originalStream.WriteLine(s);
            }
        }

        public override void Write(double d) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(d);
            } else {
                originalStream.Write(d);
            }
        }

        public override void WriteLine(double d) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(d);
                WriteLine();
            } else {
                originalStream.WriteLine(d);
            }
        }

        public override void Write(float f) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(f);
            } else {
                originalStream.Write(f);
            }
        }

        public override void WriteLine(float f) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(f);
                WriteLine();
            } else {
                originalStream.WriteLine(f);
            }
        }

        public override void Write(int i) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(i);
            } else {
                originalStream.Write(i);
            }
        }

        public override void WriteLine(int i) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(i);
                WriteLine();
            } else {
                originalStream.WriteLine(i);
            }
        }

        public override void Write(long l) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(l);
            } else {
                originalStream.Write(l);
            }
        }

        public override void WriteLine(long l) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(l);
                WriteLine();
            } else {
                originalStream.WriteLine(l);
            }
        }

        public override void Write(Object obj) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(obj);
            } else {
                originalStream.Write(obj);
            }
        }

        public override void WriteLine(Object obj) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(obj);
                WriteLine();
            } else {
                originalStream.WriteLine(obj);
            }
        }

        /// <summary>
        /// Buffered output ends lines with '\n' then '\r', written directly instead of through the
        /// NewLine property. Unbuffered output uses originalStream's own line ending.
        /// </summary>
        public override void WriteLine() {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append('\n');
                outBuffer.Append('\r');
            } else {
                originalStream.WriteLine();
            }
        }

        public override void Write(decimal d) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(d);
            } else {
                originalStream.Write(d);
            }
        }

        public override void WriteLine(decimal d) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(d);
                WriteLine();
            } else {
                originalStream.WriteLine(d);
            }
        }

        public override void Write(uint u) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(u);
            } else {
                originalStream.Write(u);
            }
        }

        public override void WriteLine(uint u) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(u);
                WriteLine();
            } else {
                originalStream.WriteLine(u);
            }
        }

        public override void Write(ulong u) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(u);
            } else {
                originalStream.Write(u);
            }
        }

        public override void WriteLine(ulong u) {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer != null) {
                outBuffer.Append(u);
                WriteLine();
            } else {
                originalStream.WriteLine(u);
            }
        }

        /// <summary>
        /// Only drops the calling thread's buffer. originalStream is left open and other threads
        /// keep capturing.
        /// </summary>
        public override void Close() {
            clearOutBuffer();
        }

        public override void Flush() {
            // Do nothing
        }

        /// <summary>
        /// Falls back to Encoding.Default when the writer was constructed without an underlying
        /// stream.
        /// </summary>
        public override Encoding Encoding {
            get {return originalStream != null ? originalStream.Encoding : Encoding.Default;}
        }

    }

}
