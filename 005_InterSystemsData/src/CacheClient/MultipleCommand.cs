using System;
using System.Data;
using System.Collections.Generic;


namespace  InterSystems.Data.CacheClient
{
	/// <summary>
	/// This class handles multiple command statements. The CacheCommand must
	/// have the same number of CacheParameter in the CacheCommand.Parameters as the
	/// number of parameters contained in the multiple statements. Each command in a
	/// multiple command string is separated by a semi colon. Named Parameters (@) may
	/// be used in the command string or ? char. Do not use a mixture of both in a single
	/// multiple command unit.
	/// </summary>
	internal class MultipleCommand
	{
		private CacheCommand internalCmdRef;
		private Queue<string> commands;
		private System.Collections.Generic.IEnumerator<string> whichCmd;
		private CommandBehavior cb = CommandBehavior.Default;
		private static char[] charSeparators = new char[] {';'};
		private CacheParameterCollection cpc;

		public MultipleCommand(string cmdText, CacheCommand cmd)
		{
			// Splitting on ';' also cuts inside quoted text; the loop below rejoins those pieces.
			Queue<string> orignalcommands = new Queue<string>(cmdText.Split(charSeparators));
			commands = new Queue<string>();
			internalCmdRef = cmd;
			//command fixup
			bool loopNeeded = false;
			string currentValues = null;
			foreach (string a in orignalcommands)
			{
				// An odd piece count means the piece has balanced quotes (an even number of quote
				// characters).
				if (a.Split('\'').Length % 2 == 1 && a.Split('\"').Length % 2 == 1)
				{
					if (loopNeeded) 
					{
						// Pieces with balanced quotes inside an open literal are kept in it, with
						// the removed ';' put back.
						currentValues = currentValues + a + ';';
						continue;
					}

				    commands.Enqueue(a);

				}
				else if (loopNeeded)
				{
					// A second unbalanced piece closes the literal and the joined statement is
					// queued.
					commands.Enqueue(currentValues + a);
					loopNeeded = false;
					currentValues = null;
				}
				else
				{
					currentValues = a + ';';
					loopNeeded = true;
				}
			}
			// The enumerator keeps its place, so each ExecuteReader call continues from the next
			// statement.
			whichCmd = commands.GetEnumerator();
		}

		/// <summary>
		/// Implements CacheCommand.ExecuteReader(CommandBehavior) but it is handled
		/// internally.
		/// </summary>
		/// <returns>CacheDataReader</returns>
		internal CacheDataReader ExecuteReader()
		{
			return ExecuteReader(cb);
		}
	
		/// <summary>
		/// Implements CacheCommand.ExecuteReader(CommandBehavior)
		/// </summary>
		/// <param name="behavior">The CommandBehavior to use for executing the CacheCommand.</param>
		/// <returns>CacheDataReader</returns>
		internal CacheDataReader ExecuteReader(CommandBehavior behavior)
		{
			int rowCount = 0;
			cb = behavior;

			if (cpc == null) {
				// Copies the caller's parameters once; positional statements then take from this
				// copy in order across calls.
				cpc = new CacheParameterCollection(internalCmdRef.Parameters);
			}
			while (whichCmd.MoveNext())
			{
				internalCmdRef.Parameters.Clear();
				int paramCount = 0;
				int storedProc = ParamsInStmt(whichCmd.Current, ref paramCount);
				switch (storedProc)
				{
					case (int)ParamContainer.NamedDelim:
						List<string> paramList = CreateParamList(whichCmd.Current);
						if (paramList.Count > 0)
						{
							for (int i = 0; i < paramList.Count; i++)
							{
								if (cpc[i].ParameterName == paramList[i])
								{
									internalCmdRef.Parameters.Add(cpc[i]);
								}
								else
								{
									for (int j = 0; j < cpc.Count; j++) 
									{
										if (cpc[j].ParameterName == paramList[i])
										{
											internalCmdRef.Parameters.Add(cpc[j]);
											break;
										}
									}
								}
							}
						}
						break;
					case (int)ParamContainer.Positional:
						for (int i = 0; i < paramCount; i++)
						{
							// Positional parameters are taken from the front of the copy, so
							// statements must list them in the same order as the collection.
							internalCmdRef.Parameters.Add(cpc[0]);
							cpc.RemoveAt(0);
						}
						break;
					case (int)ParamContainer.None:
						break;
					default:
						throw new CacheException("Named Parameters and ? parameters are not allowed together in multiple statements!", internalCmdRef.Connection);
				}
				// The first statement containing SELECT returns its reader; later statements wait
				// for the next call.
				if (whichCmd.Current.ToUpper().IndexOf("SELECT") != -1)
				{
					// if he has %ROWCOUNT in the select, replace it with the correct count!
					if (whichCmd.Current.ToUpper().IndexOf("%ROWCOUNT") != -1)
					{
						// Upper-casing the whole statement also changes the case of any literals
						// in it.
						internalCmdRef.internalCommandText = whichCmd.Current.ToUpper().Replace("%ROWCOUNT", rowCount.ToString());
					}
					else
					{
						internalCmdRef.internalCommandText = whichCmd.Current;
					}
					LogHelper helper = null;
					if (internalCmdRef.Connection.ConnectionParams.logFile != null) {
						helper = new LogHelper(internalCmdRef.Connection.ConnectionParams.logFile, "CommandText: " + internalCmdRef.CommandText + "\r\n\tCommandBehavior:" + behavior.ToString());
					}
					using (helper) {
						return internalCmdRef.ExecuteReaderObject(behavior, "ExecuteReader");
					}
				}
				else
				{
					internalCmdRef.internalCommandText = whichCmd.Current;
					// The row count of the last non-query is kept for %ROWCOUNT in a later SELECT.
					rowCount = internalCmdRef.ExecuteNonQuery();
				}
			}
			// Null once every statement has run or none was a SELECT.
			return null;
		}

		/// <summary>
		/// Determines if the stmt is positional on named parameters used and fills the
		/// paramCnt on the number of parameters found.
		/// 
		/// </summary>
		/// <param name="cmdStmt">Stmt to check for parameters.</param>
		/// <param name="paramCnt">>On return contains the number of parameters available.</param>
		/// <returns>Integer value indicating NamedDelim, Positional or None.</returns>
		internal static int ParamsInStmt(string cmdStmt, ref int paramCnt)
		{
			int retVal = (int)ParamContainer.None;
			paramCnt = 0;
			if (cmdStmt.IndexOf("@") != -1)
			{
				foreach (char a in cmdStmt)
				{
					if (a == '@')
					{
						++paramCnt;
					}
				}
				// If both '@' and '?' appear, Positional wins below and paramCnt counts both
				// kinds.
				retVal = (int)ParamContainer.NamedDelim;
			}
			if (cmdStmt.IndexOf("?") != -1)
			{
				foreach (char a in cmdStmt)
				{
					if (a == '?')
					{
						++paramCnt;
					}
				}
				retVal = (int)ParamContainer.Positional;
			}
			return retVal;
		}

		/// <summary>
		/// This method creates a List of the parameters used in creating cmdStmt.  
		/// 
		/// </summary>
		/// <param name="cmdStmt">The command statement to parse for parameter names</param>
		/// <returns>A List containing the parameter names.</returns>
		internal static List<string> CreateParamList(string cmdStmt)
		{
			char[] paramIndicator = { '@' };
			char[] paramTerminator = { ',', ' ', '\t', '\n', '\r', ')' };
			string[] choppedStr = cmdStmt.Split(paramIndicator);
			List<string> paramList = new List<string>(choppedStr.Length - 1);
			for (int i = 1; i < choppedStr.Length; i++)
			{
				try
				{
					// A name runs to the first comma, whitespace or ')', or to the end of the
					// piece.
					int end = choppedStr[i].IndexOfAny(paramTerminator);
					paramList.Add("@" + (end == -1 ? choppedStr[i] : choppedStr[i].Remove(end)));
				}
				catch { }
			}
			return paramList;
		}

	}

}
