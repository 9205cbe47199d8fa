/*
 * Sends a built SysList to the server over the connection's output stream, splitting it into
 * framed chunks and logging each one when a log file is set. WireStream holds the list and
 * connection that the sending side uses.
 */
using System;
using System.IO;

namespace  InterSystems.Data.CacheClient
{
	internal class WireStream {
		internal SysList wire;
		internal CacheADOConnection connection;
		internal WireStream(CacheADOConnection conn) {
			wire = new SysList(conn.ConnectionInfo);
			connection = conn;
		}
	}

	/// <summary>
	/// This class handles the internal output stream conversions.
	/// </summary>
	internal sealed class OutStream:WireStream
	{
		private const int WireMaxLength = 32000;

		internal OutStream(CacheADOConnection conn) : base(conn) {}

		/// <summary>
		/// Provides transmission of data to client
		/// </summary>
		internal void send(int count)
		{
			try {
				dumpData(wire, count, connection.ConnectionParams.logFile);
				connection.device.outputStream.Flush();
			}
			catch (Exception iex)
			{
				// I/O and invalid-operation errors close the connection and surface as a
				// CacheException with SQLSTATE 08S01 and code 461; other exceptions pass through
				// unchanged.
				if ((iex is IOException) || (iex is InvalidOperationException))
				{
					connection.Close(false);
					CacheError er = new CacheError(
						"Communication error: "+iex.Message,
						"08S01",
						461);
					throw new CacheException(er, connection, iex);
				}
				else
				{
					throw ;
				}
			}
		}

		internal void dumpData(SysList slist, int count, LogFileStream logFile)
		{
			bool lastData = true;
			int len = 0, fromPointer = 0;
			int remainingData = slist.Length;
			MsgHeader header = slist.Header;
			header.Count = count;
			int stmtId = header.StatementID;
			while (lastData)
			{
				// Each chunk carries at most 32000 bytes behind its own copy of the header, and
				// bit 31 of the statement ID is set on every chunk but the last. For 70000 bytes:
				// 32000 and 32000 flagged, then 6000 with the bit cleared. An empty list still
				// sends one header with length 0.
				if (remainingData > WireMaxLength)
				{
					len = WireMaxLength;
					stmtId = stmtId | unchecked((int) 0x80000000);
				}
				else
				{
					len = remainingData;
					stmtId = stmtId & (int) 0x7FFFFFFF;
					lastData = false;
				}

				header.MessageLength = len;
				header.StatementID = stmtId;
				
				connection.device.outputStream.Write(header.hBuffer, 0, MsgHeader.HEADER_SIZE);
				connection.device.outputStream.Write(slist.Getm_aData(), fromPointer, len);
				if (logFile != null) {
					logFile.dump(slist.Getm_aData(), fromPointer, len, LogFileStream.LOG_SENT, header.hBuffer);
				}

				fromPointer += len;
				remainingData -= len;
			} 
		}
	}	
}
