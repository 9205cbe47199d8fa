using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Com.InterSystems.Jdbc;

namespace InterSystems.Data.CacheClient {
    /// <summary>
    /// Runs queued statements in order; non-queries add to rowsAffected, and the first SELECT
    /// returns its reader, stopping there.
    /// </summary>
    class MultipleCommand {
        public MultipleCommand(Queue<String> inCommands, CacheCommand cmd) {
            commands = inCommands;
            internalCmdRef = cmd;
            // The enumerator is kept in a field so a later ExecuteReader call continues with the
            // remaining statements.
            whichCmd = commands.GetEnumerator();
        }

        internal CacheDataReader ExecuteReader() {
            return ExecuteReader(CommandBehavior.Default);
        }

        internal CacheDataReader ExecuteReader(CommandBehavior behavior) {
            // A copy of the caller's parameters is taken once, because each statement clears the
            // command's collection.
            if (cpc == null)
                cpc = new CacheParameterCollection(internalCmdRef.Parameters);
            while (whichCmd.MoveNext()) {
                internalCmdRef.Parameters.Clear();
                int paramCnt = 0;
                int paramsInUse = ParamsInStmt(whichCmd.Current, ref paramCnt);
                switch (paramsInUse) {
                    case 1:
                        List<String> parameterList = CreateParamList(whichCmd.Current);
                        if (parameterList.Count != 0) {
                            for (int i = 0; i < cpc.Count; i++) {
                                // Tries a positional name match first, then searches the
                                // statement's names; parameters absent from the statement are
                                // skipped.
                                if (i < parameterList.Count && cpc[i].ParameterName == parameterList[i])
                                {
                                    internalCmdRef.Parameters.Add(cpc[i]);
                                    continue;
                                }
                                for (int j = 0; j < parameterList.Count; j++) {
                                    if (cpc[i].ParameterName == parameterList[j]) {
                                        internalCmdRef.Parameters.Add(cpc[i]);
                                        break;
                                    }
                                }
                            }
                        }
                        break;
                    case 2:
                        // Positional parameters are used up in order from the copy, so the next
                        // statement starts after the ones taken here.
                        for (int i = 0; i < paramCnt; i++) {
                            internalCmdRef.Parameters.Add(cpc[0]);
                            cpc.RemoveAt(0);
                        }
                        break;
                    // Unreachable as ParamsInStmt stands, since it returns 2 whenever a "?" is
                    // present.
                    case 3:
                        throw new CacheException("Named Parameters and ? parameters are not allowed together in multiple statements!",
                           internalCmdRef.Connection);
                }
                if (Regex.IsMatch(whichCmd.Current, @"SELECT\s", RegexOptions.IgnoreCase)) {
                    // %ROWCOUNT is replaced with the running total of rows affected by earlier
                    // statements, e.g. 3 + 2 gives 5.
                    if (whichCmd.Current.ToUpper().Contains("%ROWCOUNT"))
                        internalCmdRef.internalCommandText = Regex.Replace(whichCmd.Current, "%ROWCOUNT", rowsAffected.ToString(), RegexOptions.IgnoreCase);
                    else
                        internalCmdRef.internalCommandText = whichCmd.Current;
                    using (LogHelper log = internalCmdRef.Connection.ConnectionParams.logFile == null ? null : new LogHelper(internalCmdRef.Connection.ConnectionParams.logFile, 
                        "CommandText: " + internalCmdRef.CommandText + "\r\n\tCommandBehavior:" + behavior.ToString())) {
                            return internalCmdRef.ExecuteReaderObject(behavior, "ExecuteReader");
                    }
                }
                internalCmdRef.internalCommandText = whichCmd.Current;
                rowsAffected += internalCmdRef.internalExecuteNonQuery();
            }
            return null;
        }

        /// <summary>
        /// Examines cmdStmt for parameters denoted by the @ or ? characters.
        /// </summary>
        /// <param name="cmdStmt">The SQL statement to be examined for parameters</param>
        /// <param name="paramCnt">Passed by reference.  Will contain the amount of @ and ? parameters (if any)</param>
        /// <returns>0 if no parameters are found.  1 if only @ parameters are found.  2 if ? parameters are found.</returns>
        internal static int ParamsInStmt(String cmdStmt, ref int paramCnt) {
            // A "?" overrides "@", returning 2 with paramCnt holding the count of "?" alone, since an
            // "@" then belongs to a literal.
            int symbolsInUse = 0;
            paramCnt = 0;
            if (cmdStmt.Contains("@")) {
                foreach (char c in cmdStmt) {
                    if (c == '@')
                        paramCnt++;
                }
                symbolsInUse = 1;
            }
            if (cmdStmt.Contains("?")) {
                paramCnt = 0;
                foreach (char c in cmdStmt) {
                   if (c == '?')
                      paramCnt++;
                }
                symbolsInUse = 2;
            }
            return symbolsInUse;
        }

        /// <summary>
        /// Returns a list of the parameters (when present) in the string indicated by the user.
        /// </summary>
        /// <param name="cmdStmt">The string containing the SQL statement (includes parameters)</param>
        /// <returns>A list of the parameters in cmdStmt</returns>
        internal static List<String> CreateParamList(String cmdStmt) {
            char[] deliminators = { '@' };
            char[] terminators = { ',',' ', '\t', '\n', '\r',')'};
            String[] paramList = cmdStmt.Split(deliminators, StringSplitOptions.RemoveEmptyEntries);
            // The first split piece is the text before the first "@", so it is not a parameter.
            List<String> parameterList = new List<String>(paramList.Length - 1);
            for (int i = 1; i < paramList.Length; i++) {
                try {
                    // A name running to the end of the string has no terminator; IndexOfAny gives
                    // -1, and the whole piece is taken as the name.
                    int end = paramList[i].IndexOfAny(terminators);
                    parameterList.Add("@" + (end < 0 ? paramList[i] : paramList[i].Remove(end)));
                }
                catch {
                }
            }
            return parameterList;
        }
        CacheCommand internalCmdRef;
        Queue<String> commands;
        IEnumerator<String> whichCmd;
        CacheParameterCollection cpc;
        internal int rowsAffected = 0;
    }
}
