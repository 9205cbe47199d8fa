using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// This class handles the execution of multiple SQL commands that might be found in a CommandBuilder or a CommandText string.
	/// </summary>
	class MultipleCommand
	{
		private IRISCommand internalCmdRef;
		private Queue<string> commands;
		private System.Collections.Generic.IEnumerator<string> whichCmd;
		private IRISParameterCollection cpc;
		/// <summary>
		/// This running total covers every non-query executed so far, across calls. It is the
		/// number substituted for %ROWCOUNT.
		/// </summary>
		internal int rowsAffected;

		/// <summary>
		/// The constructor is the only way to create a MultipleCommand. A container holding all the commands that need to be executed must be passed in as a parameter. Also, a reference to an IRISCommand object whose functions will be used is required.
		/// </summary>
		/// <param name="inCommands">A queue holding the commands to be executed.</param>
		/// <param name="cmd">A reference to an IRISCommand object.</param>
		public MultipleCommand(Queue<string> inCommands, IRISCommand cmd)
		{
			commands = inCommands;
			internalCmdRef = cmd;
			// The enumerator is kept between calls, so each ExecuteReader resumes after the
			// statement whose reader was last returned.
			whichCmd = commands.GetEnumerator();
		}

		/// <summary>
		/// Executes the MultipleCommand and sends a CommandBehavior argument to the IRISExecuteReaderObject, returning an IRISDataReader.
		/// </summary>
		/// <returns>An IRISDataReader will be returned, or null if there are no existing results in the current command that has been executed.</returns>
		internal IRISDataReader ExecuteReader()
		{
			return ExecuteReader(CommandBehavior.Default);
		}

		/// <summary>
		/// Executes the remaining commands in turn until one of them returns results.
		/// </summary>
		/// <param name="behavior">The CommandBehavior mode will be delivered and appended to the command string when it is submitted to the database.</param>
		/// <returns>This method returns an IRISDataReader.</returns>
		internal IRISDataReader ExecuteReader(CommandBehavior behavior)
		{
			// Copy the original parameters only once, so that later calls don't wipe out the CommandBuilder parameters.
			if (cpc == null)
			{
				cpc = new IRISParameterCollection(this.internalCmdRef.Parameters);
			}

			while (whichCmd.MoveNext())
			{
				// The command's collection is rebuilt for each statement, and cpc keeps the full
				// copy.
				internalCmdRef.Parameters.Clear();

				int paramCnt = 0;
				int paramType = ParamsInStmt(whichCmd.Current, ref paramCnt);
				switch (paramType)
				{
					// Named params only...
					case 1:
						List<string> currParamList = CreateParamList(whichCmd.Current);
						if (currParamList.Count != 0)
						{
							for (int i = 0; i < currParamList.Count; i++)
							{
								// This first tries the parameter at the same position and falls
								// back to a search by name. A name with no match is skipped, and
								// nothing is added for it.
								if (i < cpc.Count && cpc[i].ParameterName == currParamList[i])
								{
									internalCmdRef.Parameters.Add(cpc[i]);
								}
								else
								{
									for (int j = 0; j < cpc.Count; j++)
									{
										if (cpc[j].ParameterName == currParamList[i])
										{
											internalCmdRef.Parameters.Add(cpc[j]);
											break;
										}
									}
								}
							}
						}
						break;

					// Take the ? parameters in order, removing each one used from the copied collection.
					case 2:
						for (int i = 0; i < paramCnt && cpc.Count > 0; i++)
						{
							// Parameters consumed here are gone from cpc for good, so the next
							// statement's '?' markers take the following ones, even on a later
							// call.
							internalCmdRef.Parameters.Add(cpc[0]);
							cpc.RemoveAt(0);
						}
						break;

					// Throw error if named params and ? params are used. Should never get here, though.
					case 3:
						throw new IRISException("Named Parameters and ? parameters are not allowed together in multiple statements!", this.internalCmdRef.Connection);
				}

				// Handle the execution of the command.
				if (Regex.IsMatch(whichCmd.Current, @"SELECT\s", RegexOptions.IgnoreCase))
				{
					if (whichCmd.Current.ToUpper().Contains("%ROWCOUNT"))
					{
						// Handle the case if the current context cell is a reference to the number of rows affected and not another query, e.g. SELECT 1, %ROWCOUNT or SELECT id FROM table WHERE %ROWCOUNT=5
						internalCmdRef.internalCommandText = Regex.Replace(whichCmd.Current, "%ROWCOUNT", rowsAffected.ToString(), RegexOptions.IgnoreCase);
					}
					else
					{
						internalCmdRef.internalCommandText = whichCmd.Current;
					}
					LogHelper logDB = null;
					if (internalCmdRef.Connection.ConnectionParams.logFile != null)
					{
						// write to log
						logDB = new LogHelper(internalCmdRef.Connection.ConnectionParams.logFile, "CommandText: " + internalCmdRef.CommandText + "\r\n" + "\tCommandBehavior:" + behavior.ToString());
					}
					using (logDB)
					{
						// The first SELECT ends this call with its reader. The remaining
						// statements run on the next call.
						return internalCmdRef.ExecuteReaderObject(behavior, "ExecuteReader");
					}
				}
				else
				{
					internalCmdRef.internalCommandText = whichCmd.Current;
					// Non-query statements run immediately and their counts accumulate.
					rowsAffected += internalCmdRef.internalExecuteNonQuery();
				}
			}
			return null;
		}

		/// <summary>
		/// Determines whether the command in question is named parameters or question marks for its parameters.
		/// </summary>
		/// <param name="cmdStmt">The individual SQL statement to inspected.</param>
		/// <param name="paramCnt">The number of parameters found.</param>
		/// <returns>0 = No parameters, 1 = Named Parameters, 2 = Question mark parameters (also when an '@' is present; paramCnt then counts the '?' alone).</returns>
		internal static int ParamsInStmt(string cmdStmt, ref int paramCnt)
		{
			// Naive implementation: counts '@' or '?' characters.
			int parmStyleReturn = 0;
			paramCnt = 0;

			// Every '@', or every '?' once one is present, is counted, including those inside
			// literals.
			if (cmdStmt.Contains("@"))
			{
				foreach (char c in cmdStmt)
				{
					if (c == '@')
					{
						paramCnt++;
					}
				}
				parmStyleReturn = 1;
			}
			if (cmdStmt.Contains("?"))
			{
				paramCnt = 0;
				foreach (char c in cmdStmt)
				{
					if (c == '?')
					{
						paramCnt++;
					}
				}
				parmStyleReturn = 2;
			}

			return parmStyleReturn;
		}

		/// <summary>
		/// Creates a list of parameters in the command string.
		/// </summary>
		/// <param name="cmdStmt">The full individual SQL command to be inspected.</param>
		/// <returns>A container holding the involved parameters.</returns>
		internal static List<string> CreateParamList(string cmdStmt)
		{
			// Divide based on the parameter sentinel.
			char[] paramDividers = new char[1] { '@' };

			// Characters that could delimit the parameter from the variable name
			char[] cleanDividers = new char[6] { ',', ' ', '\t', '\n', '\r', ')' };

			// Call the split function and explude empty bits.
			string[] firstPass = cmdStmt.Split(paramDividers, StringSplitOptions.RemoveEmptyEntries);

			// One entry per parameter; the first piece is the statement text before the first parameter.
			List<string> currParamList = new List<string>(firstPass.Length - 1);

			// Now loop from one.
			for (int i = 1; i < firstPass.Length; i++)
			{
				try
				{
					int nextStmtEnd = firstPass[i].IndexOfAny(cleanDividers);
					// A name ends at the first divider. For example, "values(@a, @b)" gives "@a"
					// and "@b".
					currParamList.Add("@" + ((nextStmtEnd < 0) ? firstPass[i] : firstPass[i].Remove(nextStmtEnd)));
				}
				catch
				{
					// Just Ignore it.
				}
			}
			return currParamList;
		}
	}
}
