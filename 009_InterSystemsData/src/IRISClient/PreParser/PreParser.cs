/*
 * Rewrites an SQL statement string before it is sent to the server. Tokenize splits the text into
 * a TokenList held in m_Tokens, and Resolve then walks that list to classify the statement, turn
 * literals, NULLs, hex values and markers into parameters, and rebuild the text with :%qpar(n)
 * markers. Exec and Call handle EXEC and CALL procedure syntax, matchUpParam moves caller-bound
 * named parameters to their marker positions, and DynamicVariable and Null create the parameter
 * for a replaced token and turn that token into a replaced "?". Each entry point tokenizes first
 * because every later step reads m_Tokens. Resolve also fills ParamInfo and sets CacheOnServer,
 * which nothing in this class sets back to false.
 */
using System;
using System.Collections;
using System.Text;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient.PreParser
{
	/// <summary>
	/// We are simply going to tokenize the input statement string
	/// and check for ? as well as dynamic variables
	/// </summary>
	internal sealed class PreParser
	{
		#region Members

		private Scanner  m_Scanner;
		/// <summary>
		/// Passed to Scanner.String and Scanner.ParseBrackets, and required whenever bracket
		/// substitution is on.
		/// </summary>
		private bool     m_bDelimitedIdentifiers;
		/// <summary>
		/// Set only for dialect 1; it makes "[" start a bracketed token read by
		/// Scanner.ParseBrackets, and makes DDL text be rebuilt from tokens instead of copied.
		/// </summary>
		private bool     m_bBracketSubstitution;
		/// <summary>
		/// Token list from the latest Tokenize call; Resolve, Exec and Call all enumerate it and
		/// may retype or rewrite its tokens in place, so it describes only the current statement.
		/// </summary>
		private TokenList m_Tokens;

		// Static Hash tables
		static private Hashtable s_KeywordTable;
		/// <summary>
		/// Leading words of statements that Resolve returns without any parameter replacement:
		/// ALTER, CREATE, DROP, GRANT, REVOKE and %CHECKPRIV map to DDL types and USE to
		/// STMT_TYPE.USE.
		/// </summary>
		static private Hashtable s_StatementTable;
		/// <summary>
		/// Leading words that mark a query or an update; matching one sets CacheOnServer and sends
		/// the statement through literal replacement.
		/// </summary>
		static private Hashtable s_ParsedStatements;
		internal bool hasNamedParameters;
		/// <summary>
		/// Words after which a constant alone in parentheses, as in TOP (10), stays literal in the
		/// text; the leading space means any match is found at an index above zero, which the
		/// CONSTANT case in Resolve tests for.
		/// </summary>
		static private string s_replaceparm;
		#endregion Members
		#region Constructors

		//-----------------------------------------------------
		static PreParser()
		{
			// Keys are uppercase and the identifier case looks words up after ToUpper, so matching
			// is case-insensitive; only words found here get a token type other than ID.
			s_KeywordTable = new Hashtable();
			s_KeywordTable["AND"]             = TOKEN.OP;
			s_KeywordTable["BETWEEN"]         = TOKEN.OP;
			s_KeywordTable["CHAR"]            = TOKEN.DATATYPE;
			s_KeywordTable["CHARACTER"]       = TOKEN.DATATYPE;
			s_KeywordTable["DEC"]             = TOKEN.DATATYPE;
			s_KeywordTable["DECIMAL"]         = TOKEN.DATATYPE;
			s_KeywordTable["FLOAT"]           = TOKEN.DATATYPE;
			s_KeywordTable["IS"]              = TOKEN.IS;
			s_KeywordTable["LIKE"]            = TOKEN.OP;
			s_KeywordTable["LONGVARBINARY"]   = TOKEN.DATATYPE;
			s_KeywordTable["LONGVARCHAR"]     = TOKEN.DATATYPE;
			s_KeywordTable["NCHAR"]           = TOKEN.DATATYPE;
			s_KeywordTable["NOT"]             = TOKEN.NOT;
			s_KeywordTable["NULL"]            = TOKEN.NULL;
			s_KeywordTable["NUMBER"]          = TOKEN.DATATYPE;
			s_KeywordTable["NUMERIC"]         = TOKEN.DATATYPE;
			s_KeywordTable["NVARCHAR"]        = TOKEN.DATATYPE;
			s_KeywordTable["RAW"]             = TOKEN.DATATYPE;
			s_KeywordTable["STARTSWITH"]      = TOKEN.OP;
			s_KeywordTable["THEN"]            = TOKEN.THEN;
			s_KeywordTable["VARBINARY"]       = TOKEN.DATATYPE;
			s_KeywordTable["VARCHAR"]         = TOKEN.DATATYPE;
			s_KeywordTable["VARCHAR2"]        = TOKEN.DATATYPE;
			s_KeywordTable["VARYING"]         = TOKEN.DATATYPE;
			// "_" gets the NOT type, so when scanned as an identifier it also goes through
			// Scanner.checkForNotPredicates.
			s_KeywordTable["_"]               = TOKEN.NOT;

			// Words typed STRFUNCTION make Resolve walk their argument list with its own nesting
			// counter instead of the main loop.
			s_KeywordTable["%SQLUPPER"]       = TOKEN.STRFUNCTION;
			s_KeywordTable["%STRING"]         = TOKEN.STRFUNCTION;
			s_KeywordTable["%SQLSTRING"]      = TOKEN.STRFUNCTION;
			s_KeywordTable["%TRUNCATE"]       = TOKEN.STRFUNCTION;
			s_KeywordTable["TRUNCATE"]        = TOKEN.STRFUNCTION;

			s_KeywordTable["ELSE"]            = TOKEN.ELSE;

			s_StatementTable = new Hashtable();
			s_StatementTable["ALTER"]         = STMT_TYPE.DDL_ALTER_DROP;
			s_StatementTable["CREATE"]        = STMT_TYPE.DDL_OTHER;
			s_StatementTable["DROP"]          = STMT_TYPE.DDL_ALTER_DROP;
			s_StatementTable["GRANT"]         = STMT_TYPE.DDL_OTHER;
			s_StatementTable["REVOKE"]        = STMT_TYPE.DDL_OTHER;
			s_StatementTable["%CHECKPRIV"]    = STMT_TYPE.DDL_OTHER;
			s_StatementTable["USE"]           = STMT_TYPE.USE;

			s_ParsedStatements = new Hashtable();
			s_ParsedStatements["SELECT"]      = STMT_TYPE.QUERY;
			s_ParsedStatements["INSERT"]      = STMT_TYPE.UPDATE;
			s_ParsedStatements["DELETE"]      = STMT_TYPE.UPDATE;
			s_ParsedStatements["UPDATE"]      = STMT_TYPE.UPDATE;

			s_replaceparm = " SELECT TOP WHERE ON AND OR NOT BETWEEN %STARTSWITH LIKE CASE WHEN ELSE THEN";
		}

		//-----------------------------------------------------
		internal PreParser() : this(false, 0)
		{
		}


		//-----------------------------------------------------
		internal PreParser(bool p_bDelimitedIdentifiers, int  p_dialect)
		{
			// Only dialect 1 turns on bracket substitution; any other value leaves it off.
			if (p_dialect == 1)
				m_bBracketSubstitution = true;

			m_bDelimitedIdentifiers = p_bDelimitedIdentifiers;
			// Starts false and is only ever set to true by Resolve, so a PreParser reused for
			// several statements keeps it true after the first one that sets it; while it is true,
			// Resolve skips the Exec and Call checks.
			CacheOnServer = false;
		}

		internal bool CacheOnServer {get; private set;}
		//---------------------
		internal IRISBufferWrite ParamInfo {get; private set;}

		#endregion Constructors

		#region Methods
		//-----------------------------------------------------
		//-------PreParse-(-p_strInput-,----------------------
		private static Hashtable s_TransactionStatements = new Hashtable() {
			{"COMMIT", true}, {"ROLLBACK", true}, {"START", true}, {"%INTRANSACTION", true}, {"%INTRANS", true}, {"%BEGTRANS", true}
		};

		/// <summary>
		/// Tokenize must run before Resolve because Resolve reads m_Tokens; p_Parameters is both
		/// input, holding parameters the caller bound, and output, receiving parameters added for
		/// markers and replaced literals.
		/// </summary>
		internal string PreParse(string p_strInput, ArrayList p_Parameters,
			out STMT_TYPE p_eStmtType)
		{
			Tokenize(p_strInput);
			return Resolve(p_strInput, p_Parameters, out p_eStmtType);
		}

		/// <summary>
		/// For the T-SQL dialect: each "?" marker is replaced by the name of the parameter at its
		/// position, so the server's T-SQL parser sees named variables.
		/// </summary>
		internal string PreParseTsql(string p_strInput, IRISParameterCollection p_Parameters,
			out STMT_TYPE p_eStmtType)
		{
			// Tokenizing resets m_Tokens; unlike PreParse, no literals are replaced and ParamInfo
			// and CacheOnServer are not touched.
			Tokenize(p_strInput);
			p_eStmtType = STMT_TYPE.SQL_DIALECT;
			StringBuilder xOut = new StringBuilder();
			int ordinal = 0;
			ITokenEnumerator tokens = m_Tokens.GetEnumerator();
			while (tokens.MoveNext())
			{
				Token tok = tokens.Current;
				// Markers beyond the number of supplied parameters are written back as "?".
				if (tok.TokenType == TOKEN.QUESTION_MARK && ordinal < p_Parameters.Count)
				{
					string name = p_Parameters[ordinal++].ParameterName;
					// Example: parameters named id and @name turn "a = ? AND b = ?" into "a = @id
					// AND b = @name ".
					xOut.Append(name.StartsWith("@") ? name : "@" + name);
				}
				else
					xOut.Append(tok.Lexeme);
				// Every token, including the last, is followed by one space, so the original
				// spacing and line breaks are not kept.
				xOut.Append(' ');
			}
			return xOut.ToString();
		}

		//-----------------------------------------------------
		private void Tokenize(string p_strInput)
		{
			// A new Scanner and TokenList on each call, so nothing from an earlier statement
			// carries over into m_Tokens.
			m_Scanner = new Scanner(p_strInput);
			m_Tokens = new TokenList();

			// Each pass reads one token; the loop ends when the scanner reports tokEOS, which the
			// switch also handles after SkipWhitespace reaches the end.
			while (m_Scanner.CurrentToken != ParseToken.tokEOS)
			{
				m_Scanner.SkipWhitespace();
				switch (m_Scanner.CurrentToken)
				{
					case ParseToken.tokMINUS:       // Are we yet another comment?
						if (m_Scanner.PeekNextToken() == ParseToken.tokMINUS)
						{
							m_Scanner.Skip(2);
							m_Scanner.BeginLexeme();
							m_Scanner.SkipToEndOfLine();
							m_Tokens.Append(new Token(TOKEN.UNKNOWN, "/*" + m_Scanner.EndLexeme() + "*/"));
							break;
						}
						else if (m_Scanner.PeekNextToken() == ParseToken.tokGREAT)  // OODB method operator
						{
							// "->" is kept as a single two-character OP token.
							m_Scanner.BeginLexeme();
							m_Scanner.Skip(2);
							m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
							break;
						}

						// A minus right after an operator or "(" and before a digit or ".digit" is
						// a sign: Number is called with the scanner still on the minus and the
						// result is one CONSTANT token, as in "a = -5" or "(-.5". Otherwise the
						// minus is a lone OP.
						TOKEN tokenType = (m_Tokens.Last != null) ? m_Tokens.Last.Value.TokenType : TOKEN.UNKNOWN;
						if (tokenType == TOKEN.OP || tokenType == TOKEN.OPEN_PAREN)
						{
							if (m_Scanner.PeekNextToken() == ParseToken.tokDIGIT ||
								m_Scanner.PeekNextToken() == ParseToken.tokDOT && m_Scanner.PeekNextNextToken() == ParseToken.tokDIGIT)
							{
								string lexeme;
								if (! m_Scanner.Number(out lexeme))
									throw new Exception("Invalid Numeric Constant");

								m_Tokens.Append(new Token(TOKEN.CONSTANT, lexeme));
								break;
							}
						}

						m_Scanner.NextToken();
						m_Tokens.Append(new Token(TOKEN.OP, "-"));
						break;

					case ParseToken.tokDIGIT:
						string strLexeme;
						// A digit first tries Hex; only if that fails is it read as a decimal
						// number, and a malformed number throws.
						if (m_Scanner.Hex(out strLexeme))
						{
							m_Tokens.Append(new Token(TOKEN.HEX, strLexeme));
							break;
						}

						if (! m_Scanner.Number(out strLexeme))
							throw new Exception("Invalid Numeric Constant");

						m_Tokens.Append(new Token(TOKEN.CONSTANT, strLexeme));
						break;

					case ParseToken.tokPLUS:
						// The plus follows the minus rule: a unary plus before a number is folded
						// into the constant, and DynamicVariable later strips the leading "+".
						TOKEN prevTokenType = (m_Tokens.Last != null) ? m_Tokens.Last.Value.TokenType : TOKEN.UNKNOWN;
						if (prevTokenType == TOKEN.OP || prevTokenType == TOKEN.OPEN_PAREN)
						{
							if (m_Scanner.PeekNextToken() == ParseToken.tokDIGIT ||
								m_Scanner.PeekNextToken() == ParseToken.tokDOT && m_Scanner.PeekNextNextToken() == ParseToken.tokDIGIT)
							{
								string pNum;
								if (! m_Scanner.Number(out pNum))
									throw new Exception("Invalid Numeric Constant");

								m_Tokens.Append(new Token(TOKEN.CONSTANT, pNum));
								break;
							}
						}

						m_Tokens.Append(new Token(TOKEN.OP, "+"));
						m_Scanner.NextToken();
						break;

					case ParseToken.tokLBRACK:
						// With bracket substitution, brackets need delimited identifiers enabled
						// or an IRISException is thrown; without substitution a "[" becomes a
						// one-character UNKNOWN token.
						if (m_bBracketSubstitution)
						{
							if (! m_bDelimitedIdentifiers)
								throw new IRISException(new IRISError("Delimited identifiers must be enabled on the server to support brackets"));
							string  bracketedToken = m_Scanner.ParseBrackets(m_bDelimitedIdentifiers, out tokenType);
							m_Tokens.Append(new Token(tokenType, bracketedToken));
							break;
						}

						m_Scanner.BeginLexeme();
						m_Scanner.NextToken();
						m_Tokens.Append(new Token(TOKEN.UNKNOWN, m_Scanner.EndLexeme()));
						break;

					case ParseToken.tokDQUOTE:
					case ParseToken.tokSQUOTE:
						// Scanner.String picks the token type for quoted text, taking
						// m_bDelimitedIdentifiers into account.
						string buffer = m_Scanner.String(m_bDelimitedIdentifiers, out tokenType);
						m_Tokens.Append(new Token(tokenType, buffer));
						break;

					case ParseToken.tokSLASH:
				if (m_Scanner.PeekNextToken() == ParseToken.tokASTER)
				{
					m_Scanner.BeginLexeme();
					m_Scanner.Skip(2);
					if (! m_Scanner.Comment())
						throw new Exception("Unexpected End-Of-Statement");
					m_Tokens.Append(new Token(TOKEN.UNKNOWN, m_Scanner.EndLexeme()));
					break;
						}
						else
						{
							m_Scanner.BeginLexeme();
							m_Scanner.NextToken();
							m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
							break;
						}

					case ParseToken.tokQUEST:
						// A "?" becomes a QUESTION_MARK token that Resolve later counts as a
						// parameter position.
						m_Tokens.Append(new Token(TOKEN.QUESTION_MARK, "?"));
						m_Scanner.NextToken();
						break;

					case ParseToken.tokATSIGN:
				{	// Parameter
							// "@" followed by a digit is rejected; a bare "@" with no name is
							// treated like "?", otherwise the token is "@name" of type ATSIGN.
							m_Scanner.NextToken();
							if (m_Scanner.CurrentToken == ParseToken.tokDIGIT)
								throw(new IRISException(new IRISError("Parameter Name error, First value cannot be a digit: " + m_Scanner.CurrentChar)));
							string param = m_Scanner.Identifier();

							if (param == "")
								m_Tokens.Append(new Token(TOKEN.QUESTION_MARK, "?"));
					else
								m_Tokens.Append(new Token(TOKEN.ATSIGN, "@" + param));
							break;
				}

					case ParseToken.tokLPARN:
						m_Tokens.Append(new Token(TOKEN.OPEN_PAREN, "("));
						m_Scanner.NextToken();
						break;

					case ParseToken.tokRPARN:
						m_Tokens.Append(new Token(TOKEN.CLOSE_PAREN, ")"));
						m_Scanner.NextToken();
						break;

					case ParseToken.tokCOMMA:
						m_Tokens.Append(new Token(TOKEN.COMMA, ","));
						m_Scanner.NextToken();
						break;

					case ParseToken.tokCOLON:
						// ":" introduces a host variable read by Scanner.Variable and stored as
						// VAR ":name"; Resolve leaves VAR tokens unchanged in the text.
						m_Scanner.NextToken();
						string varLexeme = m_Scanner.Variable();
						varLexeme = ":" + varLexeme;
						m_Tokens.Append(new Token(TOKEN.VAR, varLexeme));
						break;

					case ParseToken.tokLETTER:
					case ParseToken.tokDOLLAR:
			case ParseToken.tokPERCENT:
					case ParseToken.tokPOUND:
					case ParseToken.tokUSCORE:

						// Words starting with a letter, dollar, percent, pound or underscore token
						// are identifiers unless their uppercase form is in s_KeywordTable; for
						// NOT-typed words the lexeme is replaced by what
						// Scanner.checkForNotPredicates returns.
						tokenType = TOKEN.ID;
						string val = m_Scanner.Identifier();

						string upval = val.ToUpper();
						// Check to see if this is a keyword.
						if (s_KeywordTable.ContainsKey(upval))
						{
							tokenType = (TOKEN)s_KeywordTable[upval];
							if (tokenType == TOKEN.NOT)
								val = m_Scanner.checkForNotPredicates();
						}
						m_Tokens.Append(new Token(tokenType, val));
						break;

					case ParseToken.tokLESS:
						// Builds "<", "<=" or "<>" as one OP lexeme between BeginLexeme and
						// EndLexeme.
						m_Scanner.BeginLexeme();
						if (m_Scanner.PeekNextToken() == ParseToken.tokEQUAL ||
							m_Scanner.PeekNextToken() == ParseToken.tokGREAT )
						{
							m_Scanner.NextToken();
						}
						m_Scanner.NextToken();
						m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
						break;

					case ParseToken.tokASTER:
					case ParseToken.tokGREAT:
					case ParseToken.tokEXCLA:
						// "*", ">" or "!" optionally followed by "=" forms one OP, such as ">=" or
						// "!=".
						m_Scanner.BeginLexeme();
						if (m_Scanner.PeekNextToken() == ParseToken.tokEQUAL)
						{
							m_Scanner.NextToken();
						}
						m_Scanner.NextToken();
						m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
						break;

					case ParseToken.tokEQUAL:
						// "=" alone or followed by "*" becomes one OP.
						m_Scanner.BeginLexeme();
						if (m_Scanner.PeekNextToken() == ParseToken.tokASTER)
						{
							m_Scanner.NextToken();
						}
						m_Scanner.NextToken();
						m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
						break;

					case ParseToken.tokVBAR:
						// "||" is an OP; a single "|" is an UNKNOWN token.
						m_Scanner.BeginLexeme();
						TOKEN tokt = TOKEN.OP;
						if (m_Scanner.PeekNextToken() == ParseToken.tokVBAR)
						{
							m_Scanner.Skip(2);
						}
						else
						{
							m_Scanner.NextToken();
							tokt = TOKEN.UNKNOWN;
						}
						m_Tokens.Append(new Token(tokt, m_Scanner.EndLexeme()));
						break;

			case ParseToken.tokLBRACE:
			{
				// The checkpoint is taken after the brace is consumed, so restoring it only undoes
				// the whitespace and keyword read; for "{ts" the brace and a DTS token holding
				// "ts" are emitted and the rest is tokenized normally, and anything else yields
				// just "{".
				m_Scanner.NextToken();

				// for preparsing escape sequences, look for:
				//   d, ds, t, ts

				// set a checkpoint.
				CheckPoint checkpoint = m_Scanner.CreateCheckPoint();
				m_Scanner.SkipWhitespace();

				// look for a keyword.  If we find d, ds, t, ts, then
				// we are definitely looking at namemap sequences.
				// let them be processed in the parser proper.
				string strKeyWord;
				switch (strKeyWord = m_Scanner.Keyword())
				{
					case "d":
					case "ds":
					case "t":
					case "ts":
							m_Tokens.Append(new Token(TOKEN.UNKNOWN, "{"));
						m_Tokens.Append(new Token(TOKEN.DTS, strKeyWord));
							break;

					// else restore original.
					default:
						m_Scanner.RestoreCheckPoint(checkpoint);
						m_Tokens.Append(new Token(TOKEN.UNKNOWN, "{"));
						break;
				}

				break;
			}

					// Reached when SkipWhitespace hits the end of input; nothing is added and the
					// loop condition exits.
					case ParseToken.tokEOS:
						break;

					case ParseToken.tokDOT:
					default:
						// A dot before a digit starts a number such as ".5", tried as hex first
						// like the digit case; any other character becomes a one-character UNKNOWN
						// token.
						if (m_Scanner.CurrentToken == ParseToken.tokDOT && ParseToken.tokDIGIT == m_Scanner.PeekNextToken())
						{
							string buffer1;
							if (m_Scanner.Hex(out buffer1))
							{
								m_Tokens.Append(new Token(TOKEN.HEX, buffer1));
								break;
							}

							if (! m_Scanner.Number(out buffer1))
								throw new Exception("Invalid Numeric Constant");

							m_Tokens.Append(new Token(TOKEN.CONSTANT, buffer1));
						}
						else
						{
							m_Scanner.BeginLexeme();
							m_Scanner.NextToken();
							m_Tokens.Append(new Token(TOKEN.UNKNOWN, m_Scanner.EndLexeme()));
						}

						break;
				}
			}
		}

		//-----------------------------------------------------
		private string Resolve(string p_strInput, ArrayList p_Parameters,
			out STMT_TYPE p_eStmtType)
		{
			StringBuilder xOut = new StringBuilder();
			// The default type is UPDATE; it stays so for statements under two tokens and for
			// leading words found in no table.
			p_eStmtType = STMT_TYPE.UPDATE;
			// ParamInfo is reused between calls and cleared here; it ends up holding the parameter
			// count followed by two values per marker.
			if (ParamInfo == null) ParamInfo = new IRISBufferWrite();
			else ParamInfo.clearList();
			int parameterCnt = 0;

			// Resolve the token stream using the enumerator.
			ITokenEnumerator tokens = m_Tokens.GetEnumerator();

			// Records whether the caller supplied parameters before any are added here; it decides
			// whether new parameters are inserted at their position or appended.
			bool bBoundParameters = p_Parameters.Count > 0;

			// A statement of fewer than two tokens, such as "COMMIT", is passed through unchanged
			// with UPDATE type, no parameters and CacheOnServer untouched.
			if (m_Tokens.Count < 2)
			{
				xOut.Append(p_strInput);
			}
			else
			{

				// Classification by the uppercased first token: DML sets its type and
				// CacheOnServer; DDL and USE return at once; transaction words set CacheOnServer;
				// a leading "(" checks whether SELECT follows.
				tokens.MoveNext();
				string firstLexeme = tokens.Current.Lexeme.ToUpper();
				if (s_ParsedStatements.ContainsKey(firstLexeme))
				{
					p_eStmtType = (STMT_TYPE)s_ParsedStatements[firstLexeme];
					CacheOnServer = true;
				}
				else
				if (s_StatementTable.ContainsKey(firstLexeme))
				{
					p_eStmtType = (STMT_TYPE)s_StatementTable[firstLexeme];
					// For DDL with bracket substitution and delimited identifiers, the text is
					// rebuilt from token lexemes so bracketed names come out as ParseBrackets
					// produced them; otherwise the original string is returned. No parameters are
					// created and ParamInfo holds just a count of zero.
					if (m_bBracketSubstitution)
					{
						if (m_bDelimitedIdentifiers)
						{
							tokens.Reset();
							while (tokens.MoveNext())
							{
								xOut.Append(tokens.Current.Lexeme);
								xOut.Append(" ");
							}
						}
						else
						{
							xOut.Append(p_strInput);
						}
					}
					else
					{
						xOut.Append(p_strInput);
					}

					ParamInfo.Set(parameterCnt);
					return xOut.ToString();
				}
				else if (s_TransactionStatements.ContainsKey(firstLexeme))
				{
					// Transaction words such as COMMIT, ROLLBACK or START only set CacheOnServer,
					// which keeps the statement away from Exec and Call.
					CacheOnServer = true;
				}
				else if (firstLexeme.StartsWith("(") && tokens.MoveNext())
				{
					// For "(SELECT ..." the type becomes QUERY; any start with "(" and a second
					// token sets CacheOnServer, which later skips Exec and Call.
					firstLexeme = tokens.Current.Lexeme.ToUpper();
					if (firstLexeme == "SELECT")
					{
						p_eStmtType = (STMT_TYPE)s_ParsedStatements[firstLexeme];
					}
					tokens.MovePrevious();
					CacheOnServer = true;
				}
				// SET statements are never searched for literals: the checks below only pick a
				// special statement type, then the text is rebuilt from tokens with a space after
				// each and the parameter count stays zero.
				if (m_Tokens.First.Value.UpperEquals("SET"))
				{
					ITokenEnumerator t2 = m_Tokens.GetEnumerator();
					if (t2.MoveNext() && t2.Current.UpperEquals("TRANSACTION"))
						CacheOnServer = true;

					// Only a statement of exactly five tokens is checked; the chain compares
					// successive tokens with OPTION, BLOB_SUPPORT or SYNCHRONOUS_COMMIT, "=", and
					// "1" or "0" to choose STREAMS_ON/OFF or SYNC/ASYNC_COMMIT, and leaves the
					// type as set above when a comparison fails.
					if (5 == m_Tokens.Count)
					{
						t2.Reset();
						if (t2.MoveNext() && t2.Current.UpperEquals("OPTION"))
						{
							if (t2.MoveNext() && t2.Current.UpperEquals("BLOB_SUPPORT"))
							{
								if (t2.MoveNext() && t2.Current.UpperEquals("="))
								{
									if (t2.MoveNext() && t2.Current.UpperEquals("1"))
									{
										p_eStmtType = STMT_TYPE.STREAMS_ON;
									}
									else if (t2.MoveNext() && t2.Current.UpperEquals("0"))
									{
										p_eStmtType = STMT_TYPE.STREAMS_OFF;
									}
								}
							}
							else if (t2.MoveNext() && t2.Current.UpperEquals("SYNCHRONOUS_COMMIT"))
							{
								if (t2.MoveNext() && t2.Current.UpperEquals("="))
								{
									if (t2.MoveNext() && t2.Current.UpperEquals("1"))
									{
										p_eStmtType = STMT_TYPE.SYNC_COMMIT;
									}
									else if (t2.MoveNext() && t2.Current.UpperEquals("0"))
									{
										p_eStmtType = STMT_TYPE.ASYNC_COMMIT;
									}
								}
							}
						}
					}

					// rebuild input from the tokens
					t2.Reset();
					while (t2.MoveNext())
					{
						xOut.Append(t2.Current.Lexeme);
						xOut.Append(" ");
					}
				}
				else
				if (!CacheOnServer && Exec(xOut, p_Parameters, out p_eStmtType))
				{
					CacheOnServer = true;
					parameterCnt = p_Parameters.Count;
				}
				else
				{
					int num_undefined_params = 0;
					// Call is tried next; its count is the number of "?" and "@name" tokens after
					// Call rewrote literals into "?", plus the empty arguments it filled with
					// default parameters, which have no token. Example: "CALL p(?, , 5)" gives two
					// markers plus one default, so three.
					if (!CacheOnServer && Call(ref num_undefined_params, xOut, p_Parameters, out p_eStmtType))
					{
						CacheOnServer = true;
						tokens.Reset();
						while (tokens.MoveNext())
						{
							if (tokens.Current.TokenType == TOKEN.QUESTION_MARK || tokens.Current.TokenType == TOKEN.ATSIGN)
								parameterCnt++;
						}

						parameterCnt += num_undefined_params;
					}
					else
					{
						// General path for queries, updates and any other text: the first loop
						// decides which tokens become parameters, the second rebuilds the text.
						int parenCount = 0;  // Open paren count
						// upfront counts markers seen so far and is passed as the ordinal to
						// DynamicVariable and Null, so with caller-bound parameters a replaced
						// literal is inserted at its own position. Example: bound [p1] and "a = ?
						// AND b = 5" put the value "5" at index 1, after p1.
						int upfront = 0;	 // Whether the parameter markers are all at the front for a
											 // procedure call
						bool endsql = false; // Encountered Order By, ignore rest of the parameter text and just output it as text.

						// convertcount and paramnest track ROUND in queries: 1 after ROUND, 2
						// after the comma at its first nesting level, so its second argument stays
						// literal. Example: in "SELECT ROUND(a, 2) FROM t" the 2 stays in the text
						// and both counters drop back to zero.
						int convertcount = 0;
						int paramnest = 0;

						tokens.Reset();

						while (! endsql && tokens.MoveNext())
						{
							Token tok = tokens.Current;
							switch (tok.TokenType)
							{
								case TOKEN.QUESTION_MARK:
									upfront++;
									// A "?" adds an UNKNOWN parameter only when the caller bound
									// none or fewer than this position; otherwise the caller's
									// parameter at that position is used.
									if (!bBoundParameters || p_Parameters.Count <= parameterCnt)
										p_Parameters.Add(new IRISParameter(PARAM_MODE.UNKNOWN)); // Replaces ret value.
									parameterCnt++;
									break;
								case TOKEN.ATSIGN:
									// A named marker appends a parameter named after it unless
									// matchUpParam finds a bound one with that name and moves or
									// copies it to this position.
									hasNamedParameters = true;
									upfront++;
									if (!bBoundParameters || p_Parameters.Count == 0) // if params not bounded
										p_Parameters.Add(new IRISParameter(tok.Lexeme, PARAM_MODE.UNKNOWN)); // Replaces ret value.
									else
									{
										if (!matchUpParam(p_Parameters, tok.Lexeme, parameterCnt))
											p_Parameters.Add(new IRISParameter(tok.Lexeme, PARAM_MODE.UNKNOWN)); // Replaces ret value.
									}
									parameterCnt++;
									break;
								case TOKEN.HEX:
									// A hex literal becomes a Binary parameter holding its decoded
									// bytes, and its token becomes a marker; HexStringToByteArray
									// does the decoding.
									upfront++;
									IRISParameter param = new IRISParameter(HexStringToByteArray(tok.Lexeme), PARAM_MODE.REPLACED_LITERAL);
									param.DbType = System.Data.DbType.Binary;
									p_Parameters.Add(param);
									tok.TokenType = TOKEN.QUESTION_MARK;
									parameterCnt++;
									break;

								case TOKEN.ID:
									// ORDER BY at the top level stops this scan, so literals after
									// it are neither replaced nor counted, though the output loop
									// still copies them; inside parentheses the scan skips to the
									// next ")" instead.
									if (tok.UpperEquals("ORDER"))
									{
										ITokenEnumerator copy = tokens.Clone();
										if (copy.MoveNext())
										{
											Token t2 = copy.Current;
											// Undo replacement of user specified parameters in order by statements.
											if (t2.UpperEquals("BY"))
											{
												if (parenCount == 0)
												{
													endsql = true;
													break;
												}
												while (tokens.MoveNext())
												{
													if (tokens.Current.TokenType == TOKEN.CLOSE_PAREN)
													{
														parenCount--;
														break;
													}
												}
											}
										}
									}
									// Ignore things like get_json_object().
									if (tok.UpperContains("JSON_") || tok.UpperContains("_JSON"))
									{
										int closeParen = parenCount;
										while (tokens.MoveNext())
										{
											if (tokens.Current.TokenType == TOKEN.OPEN_PAREN)
												parenCount++;
											if (tokens.Current.TokenType == TOKEN.CLOSE_PAREN)
												parenCount--;
											if (parenCount == closeParen)
												break;
										}
									}
									// Check for a round with a second parameter.
									if (tok.UpperEquals("ROUND") && p_eStmtType == STMT_TYPE.QUERY && convertcount == 0)
										convertcount = 1;
									// For DATEPART, TIMESTAMPADD and TIMESTAMPDIFF the first
									// UNKNOWN token in the first argument is retyped as ID, and
									// the search stops at a comma or ")"; if no "(" follows, the
									// enumerator steps back so that token is handled by the main
									// loop.
									if (tok.UpperEquals("DATEPART") || tok.UpperEquals("TIMESTAMPADD") || tok.UpperEquals("TIMESTAMPDIFF"))
									{  // First parameter in these functions should not be modified
										if( tokens.MoveNext())
										{
										if (tokens.Current.TokenType == TOKEN.OPEN_PAREN)
										{
											while (tokens.MoveNext())
											{
												if(TOKEN.UNKNOWN== tokens.Current.TokenType)                    // Should only match dateparts (like day)
												{
											tokens.Current.TokenType = TOKEN.ID;	// so that they will
													break;
												}					// not be converted
												if(tokens.Current.TokenType == TOKEN.COMMA ||
													tokens.Current.TokenType == TOKEN.CLOSE_PAREN) 
													break;
											}
										}
										else
											tokens.MovePrevious();
										}
									}
									break;

								case TOKEN.STRFUNCTION:
									{
										// strNest counts parentheses from the function's own "(".
										// UNKNOWN tokens go to DynamicVariable unless one stands
										// alone inside nested parentheses, as in "(x)"; after a
										// comma at the outermost level, following UNKNOWN tokens
										// are retyped as ID so this loop does not replace them.
										// The walk ends when the outer ")" is reached.
										int strNest = 0;
										while (tokens.MoveNext())
										{
											if ( strNest == 1 && tokens.Current.TokenType == TOKEN.COMMA)
											{
												while (tokens.MoveNext())
								{
													if(TOKEN.UNKNOWN == tokens.Current.TokenType)
													{
														tokens.Current.TokenType = TOKEN.ID;
														if(strNest == 1) break;
													}
													if ( tokens.Current.TokenType == TOKEN.OPEN_PAREN)
														strNest++;
													else if ( tokens.Current.TokenType == TOKEN.CLOSE_PAREN)
													{
														strNest--;
														if(strNest == 1) break;
													}
												}
											}
											else if ( tokens.Current.TokenType == TOKEN.OPEN_PAREN)
												strNest++;
											else if ( tokens.Current.TokenType == TOKEN.CLOSE_PAREN)
							{
												if(strNest == 1) break;
												strNest--;
							}
											else if (TOKEN.UNKNOWN == tokens.Current.TokenType)
											{
												bool strnumFunc = true;
												if(strNest > 1)
												{
						tokens.MovePrevious();
													if(TOKEN.OPEN_PAREN == tokens.Current.TokenType )
						{
														tokens.MoveNext();
														tokens.MoveNext();
														if(TOKEN.CLOSE_PAREN == tokens.Current.TokenType)
														{										// Treat this as a num function no params
															strnumFunc = false;
														}
														tokens.MovePrevious();
						}
						else
							tokens.MoveNext();
					}
												if(strnumFunc)
												{
													tok = tokens.Current;
													DynamicVariable(bBoundParameters, tok, ref upfront, p_Parameters);
												}
											}
											if(strNest == 0)
												break;
										}
						break;
					}

							case TOKEN.DATATYPE:
							{
								// A data type followed by "(" skips through the next ")", so
								// lengths such as VARCHAR(20) are not replaced; parenCount is not
								// changed for these parentheses.
								ITokenEnumerator lookahead = tokens.Clone();
								if (lookahead.MoveNext())
								{
									Token t2 = lookahead.Current;
									if (TOKEN.OPEN_PAREN == t2.TokenType)
								{
										while (lookahead.MoveNext())
										{
											t2 = lookahead.Current;
											if (t2.TokenType == TOKEN.CLOSE_PAREN)
												break;
										}
										tokens = lookahead;
									}
								}
								break;
				}

							case TOKEN.OPEN_PAREN:
								// Counts toward parenCount and, inside ROUND, toward paramnest.
								// The lookahead skips a doubled pair around one UNKNOWN token,
								// such as "((x))", optionally with a "{...}" group right after the
								// inner "(", leaving it literal and restoring both counts.
								parenCount++;

								// Get past one parenthesis.
								ITokenEnumerator lookAhead = tokens.Clone();
								if (convertcount > 0)
									paramnest++;

								if (lookAhead.MoveNext())
								{
									Token t2 = lookAhead.Current;
									if (TOKEN.OPEN_PAREN == t2.TokenType)
									{
										parenCount++;
										if (lookAhead.MoveNext())
										{
											t2 = lookAhead.Current;
											bool fnByOdbc = 0 == t2.Lexeme.CompareTo("{");
											if (TOKEN.UNKNOWN == t2.TokenType && lookAhead.MoveNext())
											{
												t2 = lookAhead.Current;
												if(fnByOdbc)
												{
													while(t2.Lexeme.CompareTo("}") != 0)
													{
														if (! lookAhead.MoveNext())
														{
															fnByOdbc = false;
															break;
														}
														t2 = lookAhead.Current;
													}
													fnByOdbc = false;
													if (! lookAhead.MoveNext())
														break;
													t2 = lookAhead.Current;
												}
												if (TOKEN.CLOSE_PAREN == t2.TokenType)
												{
													parenCount--;

													if (lookAhead.MoveNext())
													{
														t2 = lookAhead.Current;
														if (TOKEN.CLOSE_PAREN == t2.TokenType)
														{
															parenCount--;
															tokens = lookAhead;
															if (convertcount > 0) paramnest--;
														}
													}
												}
											}
										}
									}
								}

								break;

							case TOKEN.CLOSE_PAREN:
								if (convertcount > 0) paramnest--;
								parenCount--;
								break;

							case TOKEN.OP:
								// An operator followed by "(", one UNKNOWN token and ")" jumps
								// past that group, so the main loop does not visit those three
								// tokens.
								ITokenEnumerator t = tokens.Clone();
								if (t.MoveNext())
								{
									Token newt = t.Current;
									if (TOKEN.OPEN_PAREN == newt.TokenType)
									{
										if (t.MoveNext() && TOKEN.UNKNOWN == t.Current.TokenType &&
											t.MoveNext() && TOKEN.CLOSE_PAREN == t.Current.TokenType)
										{
											tokens = t;
										}
									}
								}
								break;

							case TOKEN.CONSTANT:
								// Inside ROUND's second argument the constant stays as text; the
								// counters reset unless a comma follows it.
								if (convertcount == 2 && paramnest == 1)
								{
									tokens.MoveNext();
									if (TOKEN.COMMA != tokens.Current.TokenType)
									{
										convertcount = 0;
										paramnest = 0;
									}
									tokens.MovePrevious();
									break;
								}

								// A constant alone in parentheses stays literal when the token
								// before "(" is not an identifier or is a word in s_replaceparm,
								// as in "TOP (10)" or "= (5)", and the extra MoveNext steps past
								// the ")"; a function argument such as ABS(5) falls through and is
								// replaced.
								ITokenEnumerator cl2 = tokens.Clone();
								if (cl2.MoveNext() && (cl2.Current.TokenType == TOKEN.CLOSE_PAREN))
								{
									cl2.MovePrevious();	// back to the CLOSE
									if (cl2.MovePrevious() && (cl2.Current.Lexeme[0] == '-'))
										cl2.MovePrevious();

									if (tokens.Current != null && (cl2.Current.TokenType == TOKEN.OPEN_PAREN))
									{
										cl2.MovePrevious();	// back to the function name.
										if (tokens.Current != null)
										{
											if (TOKEN.ID != cl2.Current.TokenType
												|| 0 < s_replaceparm.IndexOf(cl2.Current.Lexeme.ToUpper()))
											{
												tokens.MoveNext();
												break;
											}
										}
									}
								}
								if (tokens.Current != null)
								{
								char[] topchar = tokens.Current.Lexeme.ToCharArray();
								// A quoted constant must end with the same quote character or an
								// exception is thrown; its format is chosen by lexeme length
								// including quotes, so "'abc'" (5 characters) gets CAST_CHAR32 and
								// a 200-character lexeme gets CAST_CHAR512.
								if (topchar[0] == '\'' || topchar[0] == '"')
								{
									char cend = topchar[topchar.Length - 1];
									if (cend != topchar[0])
										throw (new Exception("unmatched quote in " + tokens.Current.Lexeme));

									if (tokens.Current.Lexeme.Length < 32)
										tokens.Current.m_format = TOKENFMT.CAST_CHAR32;
									else if (tokens.Current.Lexeme.Length < 128)
										tokens.Current.m_format = TOKENFMT.CAST_CHAR128;
									else if (tokens.Current.Lexeme.Length < 512)
										tokens.Current.m_format = TOKENFMT.CAST_CHAR512;
									else
										tokens.Current.m_format = TOKENFMT.CAST_CHAR;
				}
				else
				{
										// Any '.', 'e' or 'E' makes the constant CAST_NUM,
										// otherwise CAST_INT: "12" is an int, "1.5" and "1e3" are
										// numeric.
										bool isInt = true;
										for (int i = 0; i < tokens.Current.Lexeme.Length; i++)
										{
											if (topchar[i] == '.' || topchar[i] == 'e' || topchar[i] == 'E')
												isInt = false;
				}
										if (isInt)
											tokens.Current.m_format = TOKENFMT.CAST_INT;
										else
											tokens.Current.m_format = TOKENFMT.CAST_NUM;
									}
								}
								// Every constant reaching here is bound and becomes a replaced
								// "?", with upfront as its insert position.
								DynamicVariable(bBoundParameters, tok, ref upfront, p_Parameters);
								parameterCnt++;
								break;

							case TOKEN.NULL:
								// NULL becomes a NULL parameter only after tokens such as "=", so
								// "IS NULL", "NOT NULL", "THEN NULL", "ELSE NULL" and NULL as a
								// list item or first argument stay in the text, as does a NULL
								// with no token before it.
								ITokenEnumerator next = tokens.Clone();

								if (next.MovePrevious())
								{
									Token prev = next.Current;
									if (prev.TokenType != TOKEN.NOT &&
										prev.TokenType != TOKEN.IS &&
										prev.TokenType != TOKEN.THEN &&
										prev.TokenType != TOKEN.COMMA &&
										prev.TokenType != TOKEN.OPEN_PAREN && 
										prev.TokenType != TOKEN.OPEN_PAREN &&
										prev.TokenType != TOKEN.ELSE)
									{
										Null(bBoundParameters, tok, ref upfront, p_Parameters);
										parameterCnt++;
									}
								}
								break;

							case TOKEN.COMMA:
								// A comma at ROUND's own nesting level moves convertcount to 2,
								// marking the next constant as its second argument.
								if (paramnest == 1 && convertcount == 1)    //ROUND convert count
									convertcount++;
								break;

							default:
								break;
				}
					}

						// Replaced and original markers alike become ":%qpar(n)" numbered from 1
						// in token order, with spaces only between tokens. Example: "SELECT * FROM
						// t WHERE a = 5 AND b = ?" becomes "SELECT * FROM t WHERE a = :%qpar(1)
						// AND b = :%qpar(2)".
						tokens.Reset();
						int ordinal = 1;
						int ii = 0;
						while (tokens.MoveNext())
						{
							ii++;
			Token tok = tokens.Current;
							if (TOKEN.QUESTION_MARK == tok.TokenType || TOKEN.ATSIGN == tok.TokenType)
							{
								xOut.Append(string.Format(":%qpar({0})", ordinal++));
								if (ii < tokens.Count)
									xOut.Append(' ');
							}
							else
							{
								xOut.Append(tok.Lexeme);
								if (ii < tokens.Count)
									xOut.Append(' ');		// we only need spaces between tokens
							}
						}
					}
				}
			}


			// ParamInfo starts with the count; for each of the first parameterCnt markers it then
			// gets 99 for a replaced literal or 63 otherwise, followed by that token's TOKENFMT
			// value. The query above gives 2, then 99 with CAST_INT's value, then 63 with the "?"
			// token's format.
			ParamInfo.Set(parameterCnt);
			if(parameterCnt > 0)
			{
				tokens.Reset();
				int nParam = 1;
				while (tokens.MoveNext())
				{                       // Set up a list of encodings telling where replaced parameters
					if (TOKEN.QUESTION_MARK == tokens.Current.TokenType || TOKEN.ATSIGN == tokens.Current.TokenType)
					{                   // So they can be inserted at execution time.
                                        // ? (as parm) and ?(as replacedlit) followed by token TOKENFMT enum
						if (tokens.Current.m_replaced)
							ParamInfo.Set(99);  // 'c'
						else 
							ParamInfo.Set(63);  // '?'
						ParamInfo.Set((int)tokens.Current.m_format);
						if (nParam++ == parameterCnt)
							break;
					}
				}
			}

			return xOut.ToString();
		}

		//---------------------------------------------------------------
		private static byte[] HexStringToByteArray(string hex)
		{
			// An odd length throws; the first two characters are not decoded and each following
			// pair becomes one byte. Example: "0x1F" (length 4) gives a one-byte array holding
			// 1*16+15 = 31.
			if ((hex.Length % 2) == 1)
				throw new Exception("The binary key cannot have an odd number of digits");

			byte[] arr = new byte[(hex.Length - 2) >> 1];
			
			for (int i = 0, j = 1; j < (hex.Length >> 1); ++j)
			{
				arr[i] = (byte)((GetHexVal(hex[j << 1]) << 4) + (GetHexVal(hex[((j << 1) + 1)])));
				++i;
			}

			return arr;
		}

		//---------------------------------------------------------------
		private static int GetHexVal(char hex)
		{
			int val = (int)hex;
			// Codes below 58 subtract 48, below 97 subtract 55, others subtract 87, so '7' is 7,
			// 'F' is 15 and 'f' is 15; other characters are not checked.
			return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
		}


		//-----------------------------------------------------
		private void Null(bool p_bBoundParameters, Token p_Token, ref int p_nOrdinal,
			ArrayList p_Parameters)
		{
			// The shared ordinal is incremented first, so with bound parameters the NULL goes at
			// index ordinal-1, its marker position; otherwise it is appended.
			p_nOrdinal++;
			IRISParameter Param = new IRISParameter(PARAM_MODE.NULL);
			if (p_bBoundParameters)
				p_Parameters.Insert(p_nOrdinal - 1, Param);
			else
				p_Parameters.Add(Param);

			p_Token.Lexeme = "?";
			p_Token.TokenType = TOKEN.QUESTION_MARK;
			p_Token.m_replaced = true;
		}

		private bool Call(ref int p_nUndefinedCount, StringBuilder p_SB, ArrayList p_Parameters,
			out STMT_TYPE p_eStmtType)
		{
			// Recognizes an optional "{", an optional "? =" or "@name =" return value, then CALL
			// and a dotted name, and appends only that name to p_SB; it returns false when a
			// return marker is not followed by "=" and another token, or when CALL is missing.
			bool isaCall = false;
			p_eStmtType = STMT_TYPE.UPDATE;

			ITokenEnumerator tokens = m_Tokens.GetEnumerator();

			tokens.MoveNext();
			Token tok = tokens.Current;

			if (tok.Lexeme[0] == '{')
			{
				tokens.MoveNext();
				tok = tokens.Current;
			}

			// Check to see if this is a "retval = ..." param.
			IRISParameter retParm = null;
			// A leading "?" or "@name" followed by "=" declares a return value; retParm is created
			// here but placed in p_Parameters only after the name is read.
			if (tok.TokenType == TOKEN.QUESTION_MARK)
			{
				retParm = new IRISParameter(PARAM_MODE.RETURN_VALUE);
				if (!tokens.MoveNext() || tokens.Current.Lexeme[0] != '=' || !tokens.MoveNext())
					return isaCall;
			}
			if (tok.TokenType == TOKEN.ATSIGN)    // Return value specified in parenth version
			{
				hasNamedParameters = true;
				retParm = new IRISParameter(tok.Lexeme, PARAM_MODE.RETURN_VALUE);
				if (!tokens.MoveNext() || tokens.Current.Lexeme[0] != '=' || !tokens.MoveNext())
					return isaCall;
			}

			// Check for CALL.
			if (tokens.Current.UpperEquals("CALL"))
			{
				if (tokens.MoveNext())
				{
					p_SB.Append(tokens.Current.Lexeme);

					if (tokens.MoveNext())
					{
						tok = tokens.Current;

						bool lastToken = false;
						// Each "." and following ID are appended, so "CALL s.p(?)" writes "s.p";
						// lastToken is set when the statement ends inside the name, meaning there
						// are no arguments.
						while (tok.Lexeme[0] == '.')
						{
							p_SB.Append('.');
							if (!tokens.MoveNext())
							{
								lastToken = true;
								break;
							}
							tok = tokens.Current;
							if (tok.TokenType == TOKEN.ID)
							{
								p_SB.Append(tok.Lexeme);
								if (!tokens.MoveNext())
								{
									lastToken = true;
									break;
								}
								tok = tokens.Current;
							}
						}

						bool bBoundParameters = p_Parameters.Count > 0;
						int parameterCnt = 0;

						// The return parameter takes position 0: inserted when nothing is bound;
						// with bound parameters it is inserted only when no bound one of the same
						// name can be moved there and the first bound parameter is not already a
						// ReturnValue.
						if (retParm != null)
						{
							parameterCnt++;
							if (!bBoundParameters)
								p_Parameters.Insert(0, retParm);
							else if (!matchUpParam(p_Parameters, retParm.ParameterName, parameterCnt - 1))
								if (((IRISParameter)p_Parameters[0]).Direction != System.Data.ParameterDirection.ReturnValue)
									p_Parameters.Insert(0, retParm);
						}
						if (!lastToken)  // No arguments?
						{                // Find the first QUESTION_MARK.
							// last holds the previous token's kind so an empty slot can be seen: a
							// comma or ")" right after "(" or a comma adds a DEFAULT_PARAMETER and
							// counts it in p_nUndefinedCount. Example: "p(?, , 5)" adds one
							// default between the "?" and 5.
							TOKEN last = TOKEN.UNKNOWN;
							do
							{
								tok = tokens.Current;
								switch (tok.TokenType)
								{
									case TOKEN.QUESTION_MARK:
										last = TOKEN.QUESTION_MARK;
										parameterCnt++;
										// With bound parameters a "?" adds nothing; the caller's
										// parameter at that position is used.
										if (!bBoundParameters)
											p_Parameters.Add(new IRISParameter(PARAM_MODE.UNKNOWN));

										break;

									case TOKEN.ATSIGN:
										hasNamedParameters = true;
										last = TOKEN.ATSIGN;
										parameterCnt++;
										if (!bBoundParameters || p_Parameters.Count == 0) // if params not bounded
											p_Parameters.Add(new IRISParameter(tok.Lexeme, PARAM_MODE.UNKNOWN)); // Replaces ret value.
										else
										{
											if (!matchUpParam(p_Parameters, tok.Lexeme, parameterCnt - 1))
												p_Parameters.Add(new IRISParameter(tok.Lexeme, PARAM_MODE.UNKNOWN)); // Replaces ret value.
										}
				break;
									case TOKEN.HEX:
										parameterCnt++;
										last = TOKEN.QUESTION_MARK;
										IRISParameter param = new IRISParameter(HexStringToByteArray(tok.Lexeme), PARAM_MODE.REPLACED_LITERAL);							param.DbType = System.Data.DbType.Binary;
										p_Parameters.Add(param);
										tok.TokenType = TOKEN.QUESTION_MARK;
										break;

									case TOKEN.CONSTANT:
									case TOKEN.ID:
										// Catch things like -123.45.
										ITokenEnumerator lookbehind = tokens.Clone();
										if (lookbehind.MovePrevious())
										{
											Token prev = lookbehind.Current;
											// A constant or identifier after an operator is bound
											// with the operator's lexeme prefixed, and the operator
											// token itself stays in the text.
											if (prev.TokenType == TOKEN.OP)
											{
												DynamicVariable(bBoundParameters, new Token(TOKEN.CONSTANT, prev.Lexeme + tok.Lexeme), ref parameterCnt, p_Parameters);
												tok.TokenType = TOKEN.QUESTION_MARK;
												last = TOKEN.QUESTION_MARK;
												break;
											}
			}
										// Any other constant or identifier argument is bound
										// through DynamicVariable with parameterCnt as its
										// ordinal, and its token becomes a replaced "?".
										DynamicVariable(bBoundParameters, tok, ref parameterCnt, p_Parameters);
										last = TOKEN.QUESTION_MARK;
										break;

									case TOKEN.NULL:
										// A NULL argument becomes a NULL parameter at its position
										// and a replaced "?".
										Null(bBoundParameters, tok, ref parameterCnt, p_Parameters);
										break;

									case TOKEN.CLOSE_PAREN:     // Check for optional arg.
									case TOKEN.COMMA:           //
										if (TOKEN.COMMA == last || TOKEN.OPEN_PAREN == last)
										{
											IRISParameter param_ = new IRISParameter(PARAM_MODE.DEFAULT_PARAMETER);
											parameterCnt++;
											p_nUndefinedCount++;
											if (bBoundParameters)
												p_Parameters.Insert(parameterCnt - 1, param_);
											else
												p_Parameters.Add(param_);
										}

										last = tok.TokenType;
										break;

									default:
										last = tok.TokenType;
										break;
								}
							}
							while (tokens.MoveNext());
						}

						p_eStmtType = (retParm == null) ? STMT_TYPE.CALL : STMT_TYPE.CALL_HAS_RETURN_VALUE;
						isaCall = true;
					}
				}
			}
			return isaCall;
		}

		private bool matchUpParam(ArrayList param, string paramName, int numParam)
		{
			bool matched = false;

			// Active only after a named marker has been seen and only for names starting with "@";
			// names compare case-insensitively with or without the "@", and the first match is
			// placed at index numParam. Example: bound [@b, @a] with "x = @a AND y = @b" moves @a
			// to index 0, giving [@a, @b]; @b is then already at 1 and is only marked matched.
			if (!hasNamedParameters || paramName == String.Empty || paramName[0] != '@')
				return false;

			for (int i = 0; i < param.Count; i++)
			{
				if (((IRISParameter)param[i]).ParameterName.ToUpper() == paramName.ToUpper()
				    || "@" + ((IRISParameter)param[i]).ParameterName.ToUpper() == paramName.ToUpper())
				{
					matched = true;
					if (i != numParam)
					{
						// A parameter not yet matched is moved; one already matched, meaning the
						// name appears again, is cloned with "_parser" and the position appended
						// to its name, mode UNKNOWN and m_parseradded set, and the clone is
						// recorded in the original's matchedParamaterList. Example: a second @a at
						// position 2 yields a copy whose name ends in "_parser2".
						IRISParameter newIRISParam = (IRISParameter) param[i], oldParam = newIRISParam;

						if (oldParam.m_parsermatched == false)
						{   // The existing command parameter placeholder which doesn't match this impliciptly
							// added parameter, just replace it.
							param.RemoveAt(i);
						}
						else
						{                   // We are already matching up an implicit parameter with an existing
							// placeholder so make a copy of this parameter.
							newIRISParam = (IRISParameter) ((ICloneable) oldParam).Clone();
							newIRISParam.ParameterName = oldParam.ParameterName + "_parser" + numParam.ToString();
							newIRISParam.Mode = PARAM_MODE.UNKNOWN;
					newIRISParam.m_parseradded = true;		// parser added this parameter
							if (oldParam.matchedParamaterList == null)
								oldParam.matchedParamaterList = new ArrayList(5);
							
							oldParam.matchedParamaterList.Add(newIRISParam);
						}
						// mark parameter as having been matched.
						newIRISParam.m_parsermatched = true;
						param.Insert(numParam, newIRISParam);
					}
					else
					{
						((IRISParameter) param[i]).m_parsermatched = true;
					}
					break;
				}
			}

			return matched;
		}
		
		private bool Exec(StringBuilder p_SB, ArrayList p_Parameters,
			out STMT_TYPE p_eStmtType)
		{
			// Handles EXEC or EXECUTE with an optional "@ret =" and a dotted procedure name, but
			// not EXEC followed by SELECT, UPDATE or INSERT; only the name goes into p_SB, and
			// each argument is appended through DynamicVariable with bound-parameter insertion
			// off.
			bool isaCall = false;
			p_eStmtType = STMT_TYPE.UPDATE;

			ITokenEnumerator tokens = m_Tokens.GetEnumerator();

			tokens.MoveNext();
			Token tok = tokens.Current;

			// Check for EXEC or EXECUTE
			if (tok.UpperEquals("EXEC") || tok.UpperEquals("EXECUTE"))
			{
				tokens.MoveNext();
				tok = tokens.Current;

				// EXEC SQL ...looks just like this--> "EXEC SELECT ..." >:-(
				if (!tok.UpperEquals("SELECT") &&
					!tok.UpperEquals("UPDATE") &&
					!tok.UpperEquals("INSERT") )
				{
					// isaCall is true from here on, so each early return below still reports a
					// call with type UPDATE.
					isaCall = true;
					bool returnvalue = false;
					//
					// Ordinal return value syntax(@returnvalue = proc), else proc syntax
					//
					if ('@' == tok.Lexeme[0])
					{
						returnvalue = true;
						//
						// skip past name
						//
						if (!tokens.MoveNext()) return isaCall;

						tok = tokens.Current;
						//
						// Check for =
						//
						if (tok.Lexeme != "=") return isaCall;

						//
						// skip to proc name
						//
						if (! tokens.MoveNext()) return isaCall;
						tok = tokens.Current;
					}

					p_SB.Append(tok.Lexeme);
					if (tokens.MoveNext())
					{
						tok = tokens.Current;
						bool lastToken = false;
						while (tok.Lexeme[0] == '.')
						{
							p_SB.Append('.');
							if (! tokens.MoveNext())
							{
								lastToken = true;
								break;
							}
							tok = tokens.Current;
							if (tok.TokenType == TOKEN.ID)
							{
								p_SB.Append(tok.Lexeme);
								if (! tokens.MoveNext())
								{
									lastToken = true;
									break;
								}
								tok = tokens.Current;
							}
						}

						if (!lastToken)  // No arguments?
						{                // Find the first QUESTION_MARK.
							int ordinal = 0;
							do
							{
								tok = tokens.Current;
					// Commas are skipped; "@name = value" binds value under name, while "@name
					// value" without "=" adds a parameter whose Value is the next lexeme as
					// written, and continue then moves past that value.
					if ((TOKEN.COMMA == tok.TokenType) && !tokens.MoveNext())
										break;
								tok = tokens.Current;
								if (tok.UpperEquals("WITH RECOMPILE"))
									break;

								string paramName = "";
								if (tok.Lexeme[0] == '@')
								{
									if (tokens.MoveNext())
									{
										paramName = tok.Lexeme.Substring(1);
										if (tokens.Current.Lexeme != "=")
										{
											IRISParameter newParam = new IRISParameter();
											newParam.ParameterName = tok.Lexeme.Substring(1);
											newParam.m_mode = PARAM_MODE.UNKNOWN;
											newParam.Value = tokens.Current.Lexeme;
											p_Parameters.Add(newParam);
											continue;
										}
										else
											tokens.MoveNext();
									}
									tok = tokens.Current;
								}

								if (tok != null)
								{
									// A leading "-" is joined with the next token into one
									// negative constant, so "-" then "5" binds "-5".
									if( tok.Lexeme[0] == '-')
									{
										if (! tokens.MoveNext())
										{
											lastToken = true;
											break;
										}
										tok = tokens.Current;
										Token negnum = new Token (TOKEN.CONSTANT, "-"+tok.Lexeme);
										DynamicVariable(false, negnum, ref ordinal, p_Parameters);
									}
									else
					DynamicVariable(false, tok, ref ordinal, p_Parameters);

									// The parameter just appended gets the argument's name without
									// "@", or an empty name for a positional argument. Example:
									// "EXEC dbo.p 5, @x = 'y'" gives "5" with no name and "y"
									// named x.
									IRISParameter parm = (IRISParameter) p_Parameters[p_Parameters.Count - 1];
									parm.ParameterName = paramName;
								}
							}
							while (tokens.MoveNext());

							if (!lastToken)
							{
								// A "@ret =" form inserts an UNKNOWN parameter at index 0 ahead of
								// the arguments.
								if (returnvalue)
								{
									p_eStmtType = STMT_TYPE.CALL_HAS_RETURN_VALUE;
									p_Parameters.Insert(0, new IRISParameter(PARAM_MODE.UNKNOWN));  // Replaces ret value
								}
								else
									p_eStmtType = STMT_TYPE.CALL;
								isaCall = true;
							}
						}
					}
				}
			}

			return isaCall;
		}

		//-----------------------------------------------------
		private void DynamicVariable(bool p_bBoundParameters, Token p_Token,
			ref int p_nOrdinal, ArrayList p_Parameters)
		{
			// The shared ordinal is incremented first, so callers see it advanced by one and a
			// bound insert lands at index ordinal-1.
			p_nOrdinal++;

			string sVal = p_Token.Lexeme;
			char q = sVal[0];

			StringBuilder sb = new StringBuilder(p_Token.Lexeme);

			switch (q)
			{
				case '"':
				case '\'':
					// Quotes are stripped and doubled inner quotes collapsed, so "'it''s'" binds
					// "it's".
					sb.Remove(0, 1);

					// Remove only if more than one character.
					if (sb.Length > 0)
						sb.Remove(sb.Length - 1, 1);

					for (int ith = 0; ith < sb.Length - 1; ith++)
						if (sb[ith] == q && sb[ith + 1] == q)
							sb.Remove(ith, 1);
					sVal = sb.ToString();
					break;

				default:
					// An exponent is normalized through Double.Parse with the invariant culture,
					// so "1.50E2" binds "150"; if parsing fails the lexeme is bound unchanged.
					if (p_Token.Lexeme.IndexOf('e') != -1 ||
						p_Token.Lexeme.IndexOf('E') != -1)
					{
						try
						{
							sVal = (Double.Parse(p_Token.Lexeme.ToLower(), System.Globalization.CultureInfo.InvariantCulture)).ToString(System.Globalization.CultureInfo.InvariantCulture);
						}
						catch (Exception)
						{
						}
					}
					else
					{
					// Remove beginning zeroes right here.
					int ii = 0;
						// A leading "+" is dropped, zeros after an optional "-" are removed, and
						// trailing zeros after a decimal point go with a final ".": "+007.50"
						// binds "7.5", "0004." binds "4", and "000" binds "0".
						if (sb[ii] == '+')
							sb.Remove(0, 1);
						if (sb[ii] == '-')
							ii++;

						while (ii < sb.Length && sb[ii] == '0')
						sb.Remove(ii, 1);

						// Remove trailing zeroes after decimal.
						if (p_Token.Lexeme.IndexOf('.') != -1)
						{
							while (sb[sb.Length - 1] == '0')
								sb.Remove(sb.Length - 1, 1);
							if (sb[sb.Length - 1] == '.')
								sb.Remove(sb.Length - 1, 1);
						}
						// 0004. should be substitued as 4. NOT 0.
						if (ii >= sb.Length)
							sVal = "0";
						else
					sVal = sb.ToString();
					}
					break;
			}

			// With caller-bound parameters the value is inserted at its marker position so later
			// bound parameters keep their order; otherwise it is appended.
			if (p_bBoundParameters)
				p_Parameters.Insert(p_nOrdinal - 1, new IRISParameter(sVal));
			else
				p_Parameters.Add(new IRISParameter(sVal));

			// The token becomes a replaced "?", which Resolve numbers as a :%qpar marker and
			// encodes in ParamInfo with 99.
			p_Token.Lexeme = "?";
			p_Token.TokenType = TOKEN.QUESTION_MARK;
			p_Token.m_replaced = true;

		}

		#endregion Methods
	}
}
