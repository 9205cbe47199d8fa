/*
 * Writes a connection's traffic and API trace to a text log as timestamped hex-and-ASCII dumps,
 * and optionally to a companion ".raw" or ".xml" file holding each message as tagged raw or Base64
 * bytes. The constructor picks the files from the LogFileType flags and registers each writer in a
 * static table keyed by path, so instances opened on the same path share one writer. The dump
 * overloads all feed the five-argument dump, while logPlain and the logApi overloads write text
 * lines; each write locks its writer and flushes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using InterSystems.Data.IRISClient.List;

namespace  InterSystems.Data.IRISClient
{

	/// <summary>
	/// This class provides support for logging IRIS protocol data and is used when connection
	/// is opened with the ConnectionString property LogFile specified.
	/// </summary>
	internal sealed class LogFileStream {

		/// <summary>
		/// Direction codes for dump: LOG_SENT marks client-to-server data, and any other value is
		/// logged as received from the server.
		/// </summary>
		internal const int LOG_RECEIVED = 0;
		internal const int LOG_SENT = 1;

		internal ISCStreamWriter outStreamWriter;
		internal ISCBinaryWriter outBinaryWriter;
		internal string JobID
		{
			set {
				lock(this) {
					jobID = value;
					connectionID="[ConnID= " + connHandle + "] [SvrJob=" + jobID + "]";
				}
			}
		}

		/// <summary>
		/// The device value is only written into the tag and not stored, so a later JobID set
		/// rebuilds the tag without it.
		/// </summary>
		internal int? DeviceID
		{
			set {
				lock(this) {
					connectionID="[ConnID= " + connHandle + "] [SvrJob=" + jobID + "] [Device=" + value + "]";
				}
			}
		}

		/// <summary>
		/// When set, the gateway leaves its disconnect and ping messages out of the log.
		/// </summary>
		internal bool bSkipLogging;

		// specifies whether to create an Xml version of the logs.
		private bool makexml;

		// Converted Character for xml 
		private static char[] HeaderBegin = "<Header><![CDATA[".ToCharArray();
		private static char[] HeaderEnd = "]]></Header>".ToCharArray();
		private static char[] DataBegin = "<Data><![CDATA[".ToCharArray();
		private static char[] DataEnd = "]]></Data>".ToCharArray();

		private static char[] clientEnd = "</Client>".ToCharArray();
		private static char[] serverEnd = "</Server>".ToCharArray();

		// keep a list of file names we have a LogFileStream to.  If duplicate names are to opened then only one object will exist.
		private static Hashtable logFileNames = new Hashtable();

		private StringBuilder asciiDump;
		private StringBuilder buffer;
		private static readonly string ls = Convert.ToString((char)10);
		private static readonly string tab = "\t";
		private string connectionID;
		private int connHandle;
		private string jobID;
		private bool writelog;
		private string logPath;

		/// <summary>
		/// Flag values: bit 1 is the text log, bit 2 the raw file, bit 4 the XML file; the combined
		/// members are their sums.
		/// </summary>
		internal enum LogFileType {
			Normal = 1,
			RawTCP = 2, 
			NormalAndRaw = 3, 
			Xml = 4, 
			NormalAndXml = 5
		}

		internal string Name{
			get {
				return ((FileStream)outStreamWriter.BaseStream).Name;
			}
		}

		/// <summary>
		/// True only while logging is on and the shared file stream exists and is writable; once
		/// that check fails, writelog is cleared and stays off until set again.
		/// </summary>
		internal bool WriteLog
		{
			get {
				if (writelog)
				{
					if ((outStreamWriter.BaseStream != null) && (((FileStream)outStreamWriter.BaseStream).CanWrite))
					{
						return true;
					}
					else
					{
						writelog = false;
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			// Logging cannot be switched on for an instance without a text writer, such as one
			// opened with only the Xml flag.
			set {
				lock(this) {
					if (outStreamWriter == null) {
						writelog=false;
					}
					else {
						writelog=value;
					}
				}
			}
		}

		private const string client ="Client";
		private const string server ="Server";
		private const string sent ="Sent";
		private const string received ="Received";

		internal LogFileStream(string path, int cHandle) : this(path, cHandle, false)
		{
		}

		internal LogFileStream(string path, int cHandle, bool appendLogFile) : this(path, cHandle, appendLogFile, LogFileType.Normal)
		{
		}

		internal LogFileStream(string path, int cHandle, bool appendLogFile, LogFileType lft)
		{
			jobID = "Unknown";
			connHandle = cHandle;
			connectionID="[ConnID= " + connHandle + "] [SvrJob=" + jobID + "]";
			buffer = new StringBuilder();
			asciiDump = new StringBuilder(20);
			lock(logFileNames) {
				string ext = string.Empty;
				if ((lft & LogFileType.RawTCP) == LogFileType.RawTCP) ext = ".raw";
				// When both extra-file bits are set, the XML file wins, because this assignment
				// overwrites ".raw".
				if ((lft & LogFileType.Xml) == LogFileType.Xml) {
					ext = ".xml";
					makexml = true;
				}
				// Create truncates an existing file and Append extends it; the mode only matters
				// for a path not yet in the table.
				FileMode f = FileMode.Create;
				if(appendLogFile){
					f = FileMode.Append;
				}

				// A bare file name gives an empty directory, which is the current one and is not
				// created.
				string dir = Path.GetDirectoryName(path);
				if(!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)){
					Directory.CreateDirectory(dir);
				}

				if ((lft & LogFileType.Normal) == LogFileType.Normal) {
					logPath = path;
					// A path already in the table reuses that writer, so this instance's file mode
					// is not applied.
					if (!logFileNames.Contains(path)) {
						outStreamWriter = new ISCStreamWriter(new FileStream(path, f, FileAccess.Write, FileShare.ReadWrite), Encoding.Default);
						writelog = true;
						logFileNames.Add(path, outStreamWriter);
					}
					else {
						outStreamWriter = (ISCStreamWriter) logFileNames[path];
					}
					writelog = true;
				}
				if (ext != string.Empty) {
					if (!logFileNames.Contains(path + ext)) {
						outBinaryWriter = new ISCBinaryWriter(new FileStream(path + ext, f, FileAccess.Write, FileShare.ReadWrite));
						logFileNames.Add(path + ext, outBinaryWriter);
					}
					else {
						outBinaryWriter = (ISCBinaryWriter) logFileNames[path + ext];
					}
				}
			}
		}


		internal void dump(MsgHeader header, int type)
		{
			dump(new byte[]{}, 0, 0, type, header.hBuffer);
		}

		internal void dump(IRISBufferRO list, int type)
		{
			// The logged byte count is listBufferEnd minus nextOffset, i.e. listBufferEnd is an end
			// position in the buffer.
			dump(list.m_item.buffer, list.m_item.nextOffset, (list.m_item.listBufferEnd - list.m_item.nextOffset), type, list.Header.hBuffer);
		}

		/// <summary>
		/// Logs all of stream1 followed by count bytes of stream2 from offset, copied into one
		/// array.
		/// </summary>
		internal void dump(byte[] stream1, byte[] stream2, int offset, int count, int type, byte[] header)
		{
			byte[] combined = new byte[stream1.Length + count];
			ListUtil.copyByteArray(stream1, 0, combined, 0, stream1.Length);
			ListUtil.copyByteArray(stream2, offset, combined, stream1.Length, count);
			dump(combined, 0, combined.Length, type, header);
		}

		internal void dump(byte[] stream, int offset, int count, int type, byte[] header)
		{
			string dirText;
			string sideText;
			char[] protocolChar;
			if (type == LOG_SENT) {
				sideText = client;
				protocolChar = clientEnd;
			}
			else {
				sideText = server;
				protocolChar = serverEnd;
			}

			#region log xml message
			// The companion file gets one element per message, named Client or Server, with the
			// connection handle and thread ID; header and data are Base64 text for XML and raw
			// bytes otherwise.
			if(outBinaryWriter != null) {
				lock(outBinaryWriter) {
					outBinaryWriter.Write(("<" + sideText + "><Conn>" + connHandle + "</Conn><Thread>" + Thread.CurrentThread.ManagedThreadId + "</Thread>").ToCharArray());
					if (header != null) {
						outBinaryWriter.Write(HeaderBegin);
						if (makexml) {
							outBinaryWriter.Write(Convert.ToBase64String(header, 0, MsgHeader.HEADER_SIZE).ToCharArray());
						}
						else {
							outBinaryWriter.Write(header, 0, MsgHeader.HEADER_SIZE);
						}
						outBinaryWriter.Write(HeaderEnd);
					}
					if (count > 0) {
						outBinaryWriter.Write(DataBegin);
						if (makexml) {
							outBinaryWriter.Write(Convert.ToBase64String(stream, offset, count).ToCharArray());
						}
						else {
							outBinaryWriter.Write(stream, offset, count);
						}
						outBinaryWriter.Write(DataEnd);
					}
					outBinaryWriter.Write(protocolChar);
					outBinaryWriter.Flush();
				}
			}
			#endregion log xml message

			if(WriteLog) {
				lock (outStreamWriter)  {
					int rowNumber = 0;
					asciiDump.Remove(0, asciiDump.Length);

					lock(buffer) {
						if (type == LOG_SENT) {
							dirText = sent;
						}
						else {
							// Received messages whose type bytes are 89 and 81 are left out of the
							// text log, though the companion file above still has them.
							if ((header != null) && (header[12] == 89) && (header[13] == 81)) {
								return;
							}
							dirText = received;
						}
						buffer.Append(dirText + ": (" + DateTime.Now.ToString("HH:mm:ss:fff") + ") " + connectionID + " [ThreadID=" + Thread.CurrentThread.ManagedThreadId + "]" + ls);
						if (header != null) {

							buffer.Append(" " + sideText + " Header:" + ls);
							formatOffset(0);
							for (int i=0; i<MsgHeader.HEADER_SIZE; i++) {
								appendCurrentHex(header[i]);
							}
							formatLine(0, false);
							if (count > 0) {
								buffer.Append(" " + sideText + " Message: " + ls);
								formatOffset(0);
							}
						}
						else {
							formatOffset(0);
						}

						// Lines hold 14 bytes, and iLastRow shifts the break test by the start
						// offset: with offset 5 it is 4, so the first break comes after index 18,
						// bytes 5 to 18.
						int iLastRow = ((offset % 14) - 1);

						count += offset;
						for (int i=offset; i<count; i++) {
							// range for unprintable char = 0-31, and 127
							appendCurrentHex(stream[i]);

							if (((i - iLastRow) % 14) == 0) {
								formatLine(0, false);
								if ((rowNumber+1) < count) {
									// The next line's label is its position from the first dumped
									// byte, in hex: after 14 bytes it reads 000E.
									formatOffset(rowNumber+1);
								}
							}
							++rowNumber;
						}
						// Pads the last line so its ASCII column lines up: for 20 bytes, 20 mod 14
						// is 6, so 8 missing bytes add 8 groups of three spaces.
						formatLine((14 - ((count - offset) % 14)), true);
						lock(outStreamWriter)  {
							outStreamWriter.WriteLine(buffer.ToString()+ls);
						}
						buffer.Remove(0, buffer.Length);
					}
					outStreamWriter.Flush();
				}
			}
		}

		/// <summary>
		/// Writes the byte as two hex digits after a space and queues its character for the ASCII
		/// column: codes 32 to 126 as themselves, all others as a dot.
		/// </summary>
		private void appendCurrentHex(byte val)
		{
			string hex = val.ToString("X");
			int len = hex.Length;
			if (len > 2) {
				hex = hex.Substring(len-2, len-(len-2));
			}
			if (hex.Length == 1) {
				buffer.Append(" 0" + hex);
			}
			else if (hex.Length == 2) {
				buffer.Append(" " + hex);
			}

			if (val > 31 && val < 127) {
				asciiDump.Append((char)val);
			}
			else {
				asciiDump.Append(".");
			}
		}

		/// <summary>
		/// Puts 12 spaces plus three per missing byte before the queued ASCII text, moves it into
		/// buffer and empties the queue.
		/// </summary>
		private void formatLine(int s, bool lastRow)
		{
			asciiDump.Insert(0, "            ");
			for (int i=0; i<s; ++i) {
				asciiDump.Insert(0, "   ");
			}

			// if we are formatting the last row do not append a new line character at the end of the row.  The calling method will determine when the stream needs flushed.
			if (lastRow) {
				buffer.Append(asciiDump.ToString());
			}
			else {
				buffer.Append(asciiDump.ToString()+ls);
			}
			asciiDump.Remove(0, asciiDump.Length);
		}

		/// <summary>
		/// Writes a line label of at least four hex digits; for example 14 becomes "  000E: ".
		/// </summary>
		private void formatOffset(int s)
		{
			buffer.Append("  ");
			string _num = s.ToString("X");
			int n = _num.Length;
			while (n++ < 4)
			{
				buffer.Append("0");
			}
			buffer.Append(_num + ": ");
		}


		internal void logPlain(string text)
		{
			if (WriteLog) {
				lock(outStreamWriter)  {
					outStreamWriter.WriteLine(text);
					outStreamWriter.Flush();
				}
			}
		}

		internal void logApi(string text)
		{
			if (WriteLog) {
				lock(outStreamWriter)  {
					outStreamWriter.WriteLine("    ("+DateTime.Now.ToString("HH:mm:ss:fff")+") " + connectionID + " [ThreadID=" + Thread.CurrentThread.ManagedThreadId + "]");
					outStreamWriter.WriteLine(text);
					outStreamWriter.Flush();
				}
			}
		}

		/// <summary>
		/// Writes prefix, api name, time, connection tag and thread on one line; non-null text
		/// follows on the next line after a tab. LogHelper passes its entry and exit markers as
		/// prefix.
		/// </summary>
		internal void logApi(string prefix, string api, string text)
		{
			if (WriteLog) {
				lock(outStreamWriter)  {
					if (text == null) {
						outStreamWriter.WriteLine(prefix+" "+api+": (" + DateTime.Now.ToString("HH:mm:ss:fff") + ") " + connectionID + " [ThreadID=" + Thread.CurrentThread.ManagedThreadId + "]");
					}
					else {
						outStreamWriter.WriteLine(prefix+" "+api+": (" + DateTime.Now.ToString("HH:mm:ss:fff") + ") " + connectionID + " [ThreadID=" + Thread.CurrentThread.ManagedThreadId + "]" + ls + tab + text);
					}
					outStreamWriter.Flush();
				}
			}
		}

		/// <summary>
		/// Only the text writer is closed and unregistered, and only while WriteLog is true; the
		/// companion writer stays in the table. Other instances holding the same writer keep their
		/// reference and depend on the WriteLog stream check.
		/// </summary>
		internal void close()
		{
			if (WriteLog) {
				lock(outStreamWriter)  {
					logFileNames.Remove(logPath);
					outStreamWriter.Close();
					outStreamWriter = null;
					writelog = false;
				}
			}
		}
	}
}
