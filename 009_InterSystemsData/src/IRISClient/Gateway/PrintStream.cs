/*
 * Redirects text written through the TextWriter API on a per-thread basis. A thread that calls
 * register gets a StringBuilder in StreamHash, keyed by its thread hash code. Its writes are first
 * sent to the IRIS server through %Net.Remote.Gateway's %WriteOutput, and they land in that buffer
 * only when the call throws. Threads without a buffer write straight to originalStream. Every
 * Write and WriteLine overload turns its argument into a string and goes through _Write.
 * getBufferContents returns the collected text and resets the buffer, while clearOutBuffer and
 * Close unregister the thread.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Threading;

namespace InterSystems.Data.IRISClient.Gateway
{
    internal class PrintStream: System.IO.TextWriter
    {
        /// <summary>
        /// Target for threads that have no registered buffer; the parameterless constructor leaves
        /// it null, and Encoding then falls back to Encoding.Default.
        /// </summary>
        private StreamWriter originalStream = null;
        /// <summary>
        /// Maps a thread hash code (int) to that thread's StringBuilder; every access locks
        /// SyncRoot because one instance is shared by all writing threads.
        /// </summary>
        private Hashtable StreamHash;

        internal PrintStream()
        {
            StreamHash = new Hashtable();
        }

        internal PrintStream(StreamWriter originalStream)
        {
            this.originalStream = originalStream;
            StreamHash = new Hashtable();
        }

        /// <summary>
        /// Returns null when the calling thread is not registered, which _Write reads as "write to
        /// originalStream".
        /// </summary>
        internal StringBuilder getOutBuffer()
        {
            StringBuilder outBuffer = null;
            int key = Thread.CurrentThread.GetHashCode();
            lock (StreamHash.SyncRoot)
            {
                if (StreamHash.ContainsKey(key))
                {
                    outBuffer = (StringBuilder)StreamHash[key];
                }
            }

            return outBuffer;
        }

        internal string getBufferContents()
        {
            // The buffer reference is taken before flushOutBuffer swaps in a fresh one, so the
            // returned text is what was collected so far and the thread stays registered with an
            // empty buffer; unregistered threads get "".
            StringBuilder outBuffer = getOutBuffer();
            string retval = "";
            if (outBuffer != null)
            {
                flushOutBuffer();
                retval = outBuffer.ToString();
            }
            return retval;
        }

        /// <summary>
        /// True only when the thread is registered and its buffer holds at least one character;
        /// text that reached the server never enters the buffer and does not count.
        /// </summary>
        internal bool wasWrittenTo()
        {
            int key = Thread.CurrentThread.GetHashCode();
            lock (StreamHash.SyncRoot)
            {
                if (StreamHash.ContainsKey(key))
                {
                    return ((StringBuilder)StreamHash[key]).Length > 0;
                }
            }
            return false;
        }

        internal void flushOutBuffer()
        {
            // Removal and re-registration take the lock separately, so the result is an empty,
            // registered buffer for this thread.
            clearOutBuffer();
            register();
        }

        internal void clearOutBuffer()
        {
            int key = Thread.CurrentThread.GetHashCode();
            lock (StreamHash.SyncRoot)
            {
                if (StreamHash.ContainsKey(key))
                {
                    StreamHash.Remove(key);
                }
            }
        }

        /// <summary>
        /// Replaces any existing buffer for the calling thread, so a second register discards text
        /// collected since the first.
        /// </summary>
        public void register()
        {
            int key = Thread.CurrentThread.GetHashCode();
            StringBuilder newOutBuffer = new StringBuilder();
            lock (StreamHash.SyncRoot)
            {
                if (StreamHash.ContainsKey(key))
                {
                    StreamHash.Remove(key);
                }
                StreamHash.Add(key, newOutBuffer);
            }
        }

        /// <summary>
        /// For a registered thread the text goes to the server first, and the return skips
        /// buffering. If GetIRIS or ClassMethodVoid throws, the text is appended to the thread's
        /// buffer instead, with \r\n for line writes. The server call passes "\r\n" as a separate
        /// argument rather than appending it to s.
        /// </summary>
        private void _Write(string s, bool addCRLF)
        {
            StringBuilder outBuffer = getOutBuffer();
            if (outBuffer == null)
            {
                if (addCRLF)
                { 
                    originalStream.WriteLine(s);
                }
                else 
                {
                    originalStream.Write(s);
                }
            } 
            else 
            {
                try
                {
                    ADO.IRIS iris = GatewayContext.GetIRIS();
                    if (addCRLF)
                    {
                        iris.ClassMethodVoid("%Net.Remote.Gateway", "%WriteOutput", new object[] { s, "\r\n" });
                    }
                    else 
                    {
                        iris.ClassMethodVoid("%Net.Remote.Gateway", "%WriteOutput", new object[] {s});
                    }
                    return;
                }
                catch (Exception)
                {
                    //do nothing as no connection exists to communicate with
                }
                outBuffer.Append(s);
                if (addCRLF)
                {
                    outBuffer.Append('\r');
                    outBuffer.Append('\n');
                }
            }
        }

        public override void Write(string s)
        {
            _Write(s, false);
        }
    
        public override void WriteLine(string s)
        {
            _Write(s, true);
        }
    
        public override void Write(bool b)
        {
            _Write(b.ToString(), false);
        }
    
        public override void WriteLine(bool b)
        {
            _Write(b.ToString(), true);
        }
    
        public override void Write(char c)
        {
            _Write(c.ToString(), false);
        }
    
        public override void WriteLine(char c)
        {
            _Write(c.ToString(), true);
        }

        public override void Write(char[] s)
        {
            _Write(new string(s), false);
        }
    
        public override void WriteLine(char[] s)
        {
            _Write(new string(s), true);
        }  

        public override void Write(double d)
        {
            _Write(d.ToString(), false);
        }
    
        public override void WriteLine(double d)
        {
            _Write(d.ToString(), true);
        }

        public override void Write(float f)
        {
            _Write(f.ToString(), false);
        }
    
        public override void WriteLine(float f)
        {
            _Write(f.ToString(), true);
        }
    
        public override void Write(int i)
        {
            _Write(i.ToString(), false);
        }
    
        public override void WriteLine(int i)
        {
            _Write(i.ToString(), true);
        }   

        public override void Write(long l)
        { 
            _Write(l.ToString(), false);
        }
    
        public override void WriteLine(long l)
        {
            _Write(l.ToString(), true);
        }

        public override void Write(object obj)
        {
            // A null argument writes nothing.
            if (obj != null)
            {
                _Write(obj.ToString(), false);
            }
        }
    
        public override void WriteLine(object obj)
        { 
            // Unlike Write(object), a null argument here still produces an empty line.
            _Write(obj == null ? "" : obj.ToString(), true);
        }  

        public override void WriteLine()
        {
            _Write("", true);
        }
        public override void Write(decimal d)
        {
            _Write(d.ToString(), false);
        }
        public override void WriteLine(decimal d)
        {
            _Write(d.ToString(), true);
        }
        public override void Write(uint u)
        {
            _Write(u.ToString(), false);
        }
        public override void WriteLine(uint u)
        {
            _Write(u.ToString(), true);
        }
        public override void Write(ulong u)
        {
            _Write(u.ToString(), false);
        }
        public override void WriteLine(ulong u)
        {
            _Write(u.ToString(), true);
        }

        public override void Close()
        {
            // Only the calling thread's buffer is unregistered; originalStream stays open and
            // other threads' buffers are untouched.
            clearOutBuffer();
        }
    
        /// <summary>
        /// Does nothing: buffered text stays until getBufferContents or clearOutBuffer, and
        /// originalStream is not flushed here.
        /// </summary>
        public override void Flush()
        {
        }
    
        public override System.Text.Encoding Encoding
        {
            get
            {
                return originalStream != null ? originalStream.Encoding : System.Text.Encoding.Default;
            }
        }
    }
}
