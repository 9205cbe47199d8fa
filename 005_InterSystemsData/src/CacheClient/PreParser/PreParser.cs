/*
 * Turns an SQL statement into a parameterized form for the server and classifies it. PreParse runs
 * Tokenize, which drives a Scanner over the text and fills m_Tokens, and then Resolve, which
 * checks the first token against static tables to pick a statement kind and hands EXEC and CALL
 * forms to Exec and Call. For SELECT, INSERT, UPDATE, DELETE and any statement that is not DDL,
 * USE, SET, EXEC or CALL, Resolve turns literals, hex values and NULLs into parameters in the
 * caller's list. It then emits the tokens with each placeholder written as ':%qpar(n)'. Tokens are
 * rewritten in place, so Tokenize must run before Resolve, Call and Exec, and ParamInfo,
 * CacheOnServer and hasNamedParameters are instance state filled along the way.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using System.Data;
using System.Globalization;

namespace InterSystems.Data.CacheClient.PreParser
{
  /// <summary>
  /// Per-statement state (scanner, token list, parameter info) lives in instance fields, so one
  /// instance handles one statement at a time; the lookup tables are static and shared by all
  /// instances.
  /// </summary>
  internal sealed class PreParser
  {
    /// <summary>
    /// Replaced with a new Scanner on every Tokenize call, so it only reflects the most recent
    /// input.
    /// </summary>
    private Scanner m_Scanner;
    /// <summary>
    /// Passed to the scanner's String and ParseBrackets, and required to be true before brackets
    /// may be substituted.
    /// </summary>
    private bool m_bDelimitedIdentifiers;
    /// <summary>
    /// Set only by the constructor when the dialect is 1; it decides whether '[' opens a bracketed
    /// name or is kept as a lone unknown token.
    /// </summary>
    private bool m_bBracketSubstitution;
    /// <summary>
    /// Tokens of the last statement; Resolve, Call, Exec and DynamicVariable change token types and
    /// lexemes in this list, so the final output text reflects those edits.
    /// </summary>
    private TokenList m_Tokens;

    /// <summary>
    /// Fills the lookup tables once per process; all keys are upper case because every lookup
    /// upper-cases the lexeme first.
    /// </summary>
    static PreParser()
    {
      // Load the keyword table
      s_KeywordTable = new Hashtable();
      // Keyword table: an identifier whose upper-cased text is a key gets the mapped token kind
      // instead of ID, and that kind drives the NULL, DATATYPE and OP rules in Resolve.
      s_KeywordTable["AND"] = TOKEN.OP;
      s_KeywordTable["BETWEEN"] = TOKEN.OP;
      s_KeywordTable["CHAR"] = TOKEN.DATATYPE;
      s_KeywordTable["CHARACTER"] = TOKEN.DATATYPE;
      s_KeywordTable["DEC"] = TOKEN.DATATYPE;
      s_KeywordTable["DECIMAL"] = TOKEN.DATATYPE;
      s_KeywordTable["FLOAT"] = TOKEN.DATATYPE;
      s_KeywordTable["IS"] = TOKEN.IS;
      s_KeywordTable["LIKE"] = TOKEN.OP;
      s_KeywordTable["LONGVARBINARY"] = TOKEN.DATATYPE;
      s_KeywordTable["LONGVARCHAR"] = TOKEN.DATATYPE;
      s_KeywordTable["NCHAR"] = TOKEN.DATATYPE;
      // NOT triggers checkForNotPredicates in Tokenize, which may widen the lexeme past the word
      // itself.
      s_KeywordTable["NOT"] = TOKEN.NOT;
      s_KeywordTable["NULL"] = TOKEN.NULL;
      s_KeywordTable["NUMBER"] = TOKEN.DATATYPE;
      s_KeywordTable["NUMERIC"] = TOKEN.DATATYPE;
      s_KeywordTable["NVARCHAR"] = TOKEN.DATATYPE;
      s_KeywordTable["RAW"] = TOKEN.DATATYPE;
      s_KeywordTable["STARTSWITH"] = TOKEN.OP;
      s_KeywordTable["THEN"] = TOKEN.THEN;
      s_KeywordTable["VARBINARY"] = TOKEN.DATATYPE;
      s_KeywordTable["VARCHAR"] = TOKEN.DATATYPE;
      s_KeywordTable["VARCHAR2"] = TOKEN.DATATYPE;
      s_KeywordTable["VARYING"] = TOKEN.DATATYPE;
      // A lone underscore identifier is mapped to NOT as well, so it goes through the same
      // look-ahead as NOT.
      s_KeywordTable["_"] = TOKEN.NOT;

      // Load the statement table
      s_StatementTable = new Hashtable();
      // Statement table: DDL and USE first words; Resolve returns these without turning anything
      // into parameters.
      s_StatementTable["ALTER"] = STMT_TYPE.DDL_ALTER_DROP;
      s_StatementTable["CREATE"] = STMT_TYPE.DDL_OTHER;
      s_StatementTable["DROP"] = STMT_TYPE.DDL_ALTER_DROP;
      s_StatementTable["GRANT"] = STMT_TYPE.DDL_OTHER;
      s_StatementTable["REVOKE"] = STMT_TYPE.DDL_OTHER;
      s_StatementTable["USE"] = STMT_TYPE.USE;

      // Only these four first words take the direct path to parameterization, with SELECT classed
      // as a query and the rest as updates.
      s_ParsedStatements = new Hashtable();
      s_ParsedStatements["SELECT"] = STMT_TYPE.QUERY;
      s_ParsedStatements["INSERT"] = STMT_TYPE.UPDATE;
      s_ParsedStatements["DELETE"] = STMT_TYPE.UPDATE;
      s_ParsedStatements["UPDATE"] = STMT_TYPE.UPDATE;

      // Only key membership is tested; the stored true is never read, and a match only sets
      // CacheOnServer before the statement carries on through the SET, EXEC and CALL checks.
      s_TransactionStatements = new Hashtable();
      s_TransactionStatements["COMMIT"] = true;
      s_TransactionStatements["ROLLBACK"] = true;
      s_TransactionStatements["START"] = true;
      s_TransactionStatements["%INTRANSACTION"] = true;
      s_TransactionStatements["%INTRANS"] = true;
      s_TransactionStatements["%BEGTRANS"] = true;

      // Keywords after which a constant alone in parentheses is not turned into a parameter
      s_replaceparm = " SELECT TOP WHERE ON AND OR NOT BETWEEN %STARTSWITH LIKE CASE WHEN ELSE THEN";
    }
    /// <summary>
    /// No delimited identifiers and dialect 0, so '[' is never treated as a bracketed name.
    /// </summary>
    internal PreParser() : this(false, 0)
    {
    }

    internal PreParser(bool p_bDelimitedIdentifiers, int p_dialect)
    {
      // Dialect 1 is the only value that turns on bracket substitution; every other value leaves
      // it false.
      if (p_dialect == 1)
      {
        m_bBracketSubstitution = true;
      }
      m_bDelimitedIdentifiers = p_bDelimitedIdentifiers;
      // Resolve only ever assigns true, so once a statement sets it the flag stays true for later
      // statements parsed by the same instance.
      CacheOnServer = false;
    }

    #region Private Properties
    internal bool CacheOnServer
    {
      get { return m_bCacheOnServer; }

      private set { m_bCacheOnServer = value; }
    }

    /// <summary>
    /// Created on the first Resolve and cleared on later ones; it receives the parameter count
    /// followed by two values per placeholder.
    /// </summary>
    internal SysList ParamInfo
    {
      get { return m_Paraminfo; }
      private set { m_Paraminfo = value; }
    }
    #endregion

    #region Public Entries
    /// <summary>
    /// Entry point; p_Parameters may already hold bound parameters, which makes the parser insert
    /// or match by name rather than append, and the returned text replaces the input for the
    /// server.
    /// </summary>
    internal string PreParse(string p_strInput, ArrayList p_Parameters, out int p_nParameterCount, out STMT_TYPE p_eStmtType)
    {
      Tokenize(p_strInput);
      return Resolve(p_strInput, p_Parameters, out p_nParameterCount, out p_eStmtType);
    }
    #endregion

    #region Private Methods
    /// <summary>
    /// Splits the input into typed tokens; each case consumes at least one character, so the loop
    /// reaches tokEOS.
    /// </summary>
    private void Tokenize(string p_strInput)
    {
      m_Scanner = new Scanner(p_strInput);
      m_Tokens = new TokenList();

      while (m_Scanner.CurrentToken != ParseToken.tokEOS)
      {
        // Skipping first means the switch sees the next significant character; trailing whitespace
        // can leave the scanner at tokEOS, which the empty tokEOS case absorbs.
        m_Scanner.SkipWhitespace();
        string szLexeme;
        TOKEN eTokenType;

        switch (m_Scanner.CurrentToken)
        {
          case ParseToken.tokMINUS:
            // Possibly a comment
            if (m_Scanner.PeekNextToken() == ParseToken.tokMINUS)
            {
              // The text after "--" up to the end of the line is wrapped as a block comment, so it
              // stays bounded when Resolve later joins tokens with spaces onto one line.
              m_Scanner.Skip(2);
              m_Scanner.BeginLexeme();
              m_Scanner.SkipToEndOfLine();
              m_Tokens.Append(new Token(TOKEN.UNKNOWN, "/*" + m_Scanner.EndLexeme() + "*/"));
              break;
            }
            // Possibly the outer-join operator
            if (m_Scanner.PeekNextToken() == ParseToken.tokGREAT)
            {
              // "->" is kept as a single OP token.
              m_Scanner.BeginLexeme();
              m_Scanner.Skip(2);
              m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
              break;
            }
            // Possibly a negative value as part of a predicate (but must be preceded by an op)
            // Note: Logic does not allow us to have a negative as our first token
            if ((m_Tokens.Last != null ? m_Tokens.Last.Value.TokenType : TOKEN.UNKNOWN)
                == TOKEN.OP || (m_Tokens.Last != null ? m_Tokens.Last.Value.TokenType : TOKEN.UNKNOWN)
                == TOKEN.OPEN_PAREN)
            {
              // After an operator or '(' a minus before a digit, or before '.' and a digit, starts
              // a signed number read by Number from the sign; "a = -5" gives CONSTANT "-5", while
              // "a - 5" gives OP "-" and CONSTANT "5" because the previous token is an ID.
              if ((m_Scanner.PeekNextToken() == ParseToken.tokDIGIT ||
                 (m_Scanner.PeekNextToken() == ParseToken.tokDOT && m_Scanner.PeekNextNextToken() == ParseToken.tokDIGIT)))
              {
                if (m_Scanner.Number(out szLexeme) == false)
                  throw new System.Exception("Invalid Numeric Constant");
                else
                {
                  m_Tokens.Append(new Token(TOKEN.CONSTANT, szLexeme));
                  break;
                }
              }
              else
              {
                // A minus after an operator that is not followed by a number, as in "= -col", is a
                // unary operator token.
                m_Scanner.NextToken();
                m_Tokens.Append(new Token(TOKEN.OP, "-"));
                break;
              }
            }
            // Otherwise, assume it's a subtraction operator
            m_Scanner.NextToken();
            m_Tokens.Append(new Token(TOKEN.OP, "-"));
            break;
          // Same rule as minus: after an operator or '(' the '+' is kept inside the number lexeme,
          // and DynamicVariable strips it later; elsewhere it is an OP.
          case ParseToken.tokPLUS:
            // Possibly a positive value as part of a predicate (but must be proceeded by an op)
            // Note: Logic does not allow us to have a positive as our first token
            if ((m_Tokens.Last != null ? m_Tokens.Last.Value.TokenType : TOKEN.UNKNOWN)
                == TOKEN.OP || (m_Tokens.Last != null ? m_Tokens.Last.Value.TokenType : TOKEN.UNKNOWN)
                == TOKEN.OPEN_PAREN)
            {
              if ((m_Scanner.PeekNextToken() == ParseToken.tokDIGIT ||
                 (m_Scanner.PeekNextToken() == ParseToken.tokDOT && m_Scanner.PeekNextNextToken() == ParseToken.tokDIGIT)))
              {
                if (m_Scanner.Number(out szLexeme) == false)
                  throw new System.Exception("Invalid Numeric Constant");
                else
                  m_Tokens.Append(new Token(TOKEN.CONSTANT, szLexeme));
                break;
              }
            }
            m_Tokens.Append(new Token(TOKEN.OP, "+"));
            m_Scanner.NextToken();
            break;
          case ParseToken.tokLBRACK:
            // Bracket handling depends on the dialect; with substitution on, delimited identifiers
            // must also be enabled or the statement is rejected.
            if (m_bBracketSubstitution)
            {
              if (!m_bDelimitedIdentifiers)
                throw new CacheException(new CacheError("Delimited identifiers must be enabled on the server to support brackets"));

              // The scanner reads through the closing bracket and decides the token kind itself.
              szLexeme = m_Scanner.ParseBrackets(m_bDelimitedIdentifiers, out eTokenType);
              m_Tokens.Append(new Token(eTokenType, szLexeme));
            }
            else
            {
              // Brackets are used by some other DBs for comments
              m_Scanner.BeginLexeme();
              // Without substitution only the '[' becomes a token, and the text after it is
              // tokenized normally.
              m_Scanner.NextToken();
              m_Tokens.Append(new Token(TOKEN.UNKNOWN, m_Scanner.EndLexeme()));
            }
            break;
          case ParseToken.tokDQUOTE:
          case ParseToken.tokSQUOTE:
            // The lexeme keeps its quotes, which DynamicVariable and the cast rules rely on; the
            // scanner picks the token kind using the delimited-identifier setting.
            szLexeme = m_Scanner.String(m_bDelimitedIdentifiers, out eTokenType);
            m_Tokens.Append(new Token(eTokenType, szLexeme));
            break;
          case ParseToken.tokSLASH:
            // Possibly a comment
            if (m_Scanner.PeekNextToken() == ParseToken.tokASTER)
            {
              // The whole comment, delimiters included, becomes one UNKNOWN token; an unterminated
              // comment throws.
              m_Scanner.BeginLexeme();
              m_Scanner.Skip(2);
              if (m_Scanner.Comment() == false)
                throw new System.Exception("Unexpected End-Of-Statement");

              m_Tokens.Append(new Token(TOKEN.UNKNOWN, m_Scanner.EndLexeme()));
            }
            else
            {
              // Otherwise, assume it's an arithmetic operator
              m_Scanner.BeginLexeme();
              // A lone '/' is division.
              m_Scanner.NextToken();
              m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
            }
            break;
          case ParseToken.tokQUEST:
            // Positional placeholder; Resolve counts it and, without bound parameters, adds an
            // UNKNOWN parameter for it.
            m_Tokens.Append(new Token(TOKEN.QUESTION_MARK, "?"));
            m_Scanner.NextToken();
            break;
          case ParseToken.tokATSIGN:
            // The '@' is consumed first; a digit right after it is rejected, and a bare '@' with
            // no name is treated like '?'.
            m_Scanner.NextToken();
            if (m_Scanner.CurrentToken == ParseToken.tokDIGIT)
            {
              throw new CacheException(new CacheError("Parameter Name error, First value cannot be a digit: " + m_Scanner.CurrentChar));
            }
            szLexeme = m_Scanner.Identifier();
            if (szLexeme == "")
            {
              m_Tokens.Append(new Token(TOKEN.QUESTION_MARK, "?"));
            }
            else
            {
              // matchUpParam requires the '@' prefix, so it has to be restored here.
              m_Tokens.Append(new Token(TOKEN.ATSIGN, "@"+szLexeme)); // identifier is without the @ sign right now so add it here.
            }
            break;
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
            // A ':' host variable; an empty name throws, and since Resolve has no VAR case the
            // token is emitted with its lexeme unchanged.
            m_Scanner.NextToken();
            szLexeme = m_Scanner.Variable();
            if (szLexeme.Length == 0)
              throw new System.Exception("Invalid Variable Name");

            m_Tokens.Append(new Token(TOKEN.VAR, szLexeme));
            break;
          case ParseToken.tokLETTER:
          case ParseToken.tokDOLLAR:
          case ParseToken.tokPERCENT:
          case ParseToken.tokUSCORE:
            TOKEN eKeyword;

            // Letters, '$', '%' and '_' start identifiers, which default to ID unless the keyword
            // table says otherwise.
            eTokenType = TOKEN.ID;
            szLexeme = m_Scanner.Identifier();
            // The lookup is case-insensitive but the token keeps the original spelling, except
            // NOT, whose lexeme comes from checkForNotPredicates.
            string szUpperCase = szLexeme.ToUpper();
            if (s_KeywordTable.ContainsKey(szUpperCase))
            {
              eKeyword = (TOKEN)s_KeywordTable[szUpperCase];
              if (eKeyword ==  TOKEN.NOT)
              // a lot of predicate related words start with NOT
              // so we look ahead to see it and make it part of the ID
              {
                szLexeme = m_Scanner.checkForNotPredicates();
              }
              eTokenType = eKeyword;
            }
            m_Tokens.Append(new Token(eTokenType, szLexeme));
            break;
          case ParseToken.tokLESS:
            // Produces "<", "<=" or "<>" as one operator token.
            m_Scanner.BeginLexeme();
            if (m_Scanner.PeekNextToken() == ParseToken.tokEQUAL || m_Scanner.PeekNextToken() == ParseToken.tokGREAT)
            {
              m_Scanner.NextToken();
            }

            m_Scanner.NextToken();
            m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
            break;
          case ParseToken.tokASTER:
          case ParseToken.tokGREAT:
          case ParseToken.tokEXCLA:
            // Produces "*", ">", "!" or their "=" forms such as ">=" and "!=".
            m_Scanner.BeginLexeme();
            if (m_Scanner.PeekNextToken() == ParseToken.tokEQUAL)
              m_Scanner.NextToken();

            m_Scanner.NextToken();
            m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
            break;
          case ParseToken.tokEQUAL:
            // Produces "=" or "=*".
            m_Scanner.BeginLexeme();
            if (m_Scanner.PeekNextToken() == ParseToken.tokASTER)
              m_Scanner.NextToken();

            m_Scanner.NextToken();
            m_Tokens.Append(new Token(TOKEN.OP, m_Scanner.EndLexeme()));
            break;
          case ParseToken.tokVBAR:
            TOKEN eToken;
            // "||" is an operator; a single '|' is kept as UNKNOWN.
            m_Scanner.BeginLexeme();
            eToken = TOKEN.OP;
            if (m_Scanner.PeekNextToken() == ParseToken.tokVBAR)
              m_Scanner.Skip(2);
            else
            {
              m_Scanner.NextToken();
              eToken = TOKEN.UNKNOWN;
            }
            m_Tokens.Append(new Token(eToken, m_Scanner.EndLexeme()));
            break;
          case ParseToken.tokLBRACE:
            // Assume this is JDBC as this is the front end that uses the "{}" encapsulation
            // Look ahead for data time literals
            m_Scanner.NextToken();
            CheckPoint cp = m_Scanner.CreateCheckPoint();
            m_Scanner.SkipWhitespace();
            string kw = m_Scanner.Keyword();
            switch (kw)
            {
              case "d":
              case "ds":
              case "t":
              case "ts":
                // Only an exact match on d, ds, t or ts yields a DTS token; the keyword is
                // consumed and the closing '}' later falls to the default case.
                m_Tokens.Append(new Token(TOKEN.UNKNOWN, "{"));
                m_Tokens.Append(new Token(TOKEN.DTS, kw));
                break;
              default:
                // Rewinding means "{call p(?)}" yields '{' and then "call" as an ordinary
                // identifier, which Call later recognizes by skipping the '{'.
                m_Scanner.RestoreCheckPoint(cp);
                m_Tokens.Append(new Token(TOKEN.UNKNOWN, "{"));
                break;
            }
            break;
          case ParseToken.tokDIGIT:
          case ParseToken.tokDOT:
            // If we see a '.' and a digit is not next then we don't process this func since it really isn't a number or decimal.
            if (m_Scanner.CurrentToken == ParseToken.tokDOT && ParseToken.tokDIGIT != m_Scanner.PeekNextToken())
            {
              m_Scanner.BeginLexeme();
              m_Scanner.NextToken();
              m_Tokens.Append(new Token(TOKEN.UNKNOWN, m_Scanner.EndLexeme()));
              break;
            }

            // Hex is tried before the decimal number; a failed number throws.
            if (m_Scanner.Hex(out szLexeme))
            {
              m_Tokens.Append(new Token(TOKEN.HEX, szLexeme));
            }
            else
            {
              if (m_Scanner.Number(out szLexeme) == false)
                throw new System.Exception("Invalid Numeric Constant");

              m_Tokens.Append(new Token(TOKEN.CONSTANT, szLexeme));
            }
            break;
          case ParseToken.tokEOS:
            break;
          default:
            // We're not certain what this is, so let's lump it with unknown
            m_Scanner.BeginLexeme();
            m_Scanner.NextToken();
            m_Tokens.Append(new Token(TOKEN.UNKNOWN, m_Scanner.EndLexeme()));
            break;
        }//switch(m_Scanner.CurrentToken)
      }//while (m_Scanner.CurrentToken != ParseToken.tokEOS)
    }

    // Convert the tokens by converting variables and constants into parameters,
    // converting the given string into a parameterized string, and determine a rough guess of
    // whether the needed statement is a query or an update.
    private string Resolve(string p_strInput, ArrayList p_Parameters, out int p_nParameterCount, out STMT_TYPE p_eStmtType)
    {
      // Collects the text returned to the caller; which branch fills it depends on the statement
      // kind.
      StringBuilder sb = new StringBuilder();

      // Statements that match nothing more specific are reported as UPDATE.
      p_eStmtType = STMT_TYPE.UPDATE;
      // The list object is reused across calls and emptied, so earlier values never leak into this
      // statement's info.
      if (ParamInfo == null)
      {
        ParamInfo = new SysList();
      }
      else
      {
        ParamInfo.clearList();
      }
      p_nParameterCount = 0;

      // The first MoveNext on a fresh enumerator lands on the first token, and Reset positions it
      // before the first again.
      ITokenEnumerator tokEnum = m_Tokens.GetEnumerator();

      // When the caller already bound parameters, parsed ones are inserted at their ordinal or
      // matched by name; otherwise every placeholder or literal is appended.
      bool bBoundParameters = p_Parameters.Count > 0;

      // If we only have one token then it's probably meaningless SQL, so don't check it
      if (m_Tokens.Count < 2)
      {
        // With zero or one token the input is returned unchanged, the count is 0 and ParamInfo
        // receives only that 0.
        sb.Append(p_strInput);
      }
      else
      {
        // Peek at the first token -- If it's a known statement then we send it straight through
        tokEnum.MoveNext();
        string statementcheck = tokEnum.Current.Lexeme.ToUpper(); ;
        bool bParameterize = false;
        // SELECT, INSERT, DELETE and UPDATE go straight to parameterization and mark the statement
        // for server caching.
        if (s_ParsedStatements.ContainsKey(statementcheck))
        {
          p_eStmtType = (STMT_TYPE)s_ParsedStatements[statementcheck];
          CacheOnServer = true;
          bParameterize = true;
        }
        else
        {
          // DDL and USE keep their literals; the text is only rebuilt from tokens when bracket
          // substitution and delimited identifiers are both on, so the scanner's converted bracket
          // names reach the server.
          if (s_StatementTable.ContainsKey(statementcheck))
          {
            p_eStmtType = (STMT_TYPE)s_StatementTable[statementcheck];

            // Determine if we share the string or not
            if (m_bBracketSubstitution && m_bDelimitedIdentifiers)
            {
              tokEnum.Reset();
              while (tokEnum.MoveNext())
              {
                sb.Append(tokEnum.Current.Lexeme);
                sb.Append(" ");
              }
            }
            else
            {
              sb.Append(p_strInput);
            }
          }
          else
          {
            // Transaction statements are flagged for caching but are not returned here; they
            // continue through the SET, EXEC and CALL checks and otherwise get parameterized.
            if (s_TransactionStatements.ContainsKey(statementcheck))
            {
              CacheOnServer = true;
            }

            // SET statements are never parameterized; whatever the option checks find, the output
            // is the tokens joined with spaces.
            if (m_Tokens.First.Value.UpperEquals("SET"))
            {
              tokEnum = m_Tokens.GetEnumerator();

              if (tokEnum.MoveNext())
              {
                // if set transaction
                if (tokEnum.Current.UpperEquals("TRANSACTION"))
                {
                  CacheOnServer = true;
                }


              }
              // check for streams
              if (5 == m_Tokens.Count)
              {
                tokEnum.Reset();
                if (tokEnum.MoveNext())
                {
                  // Set OPTION BLOB_SUPPORT = 1
                  if (tokEnum.Current.UpperEquals("OPTION"))
                  {
                    if (tokEnum.MoveNext() && tokEnum.Current.UpperEquals("BLOB_SUPPORT"))
                    {
                      if (tokEnum.MoveNext())
                      {
                        if (tokEnum.Current.UpperEquals("="))
                        {
                          if (tokEnum.MoveNext())
                          {
                            if (tokEnum.Current.UpperEquals("1"))
                            {
                              p_eStmtType = STMT_TYPE.STREAMS_ON;
                            }
                            else if (tokEnum.MoveNext())
                            {
                              if (tokEnum.Current.UpperEquals("0"))
                              {
                                p_eStmtType = STMT_TYPE.STREAMS_OFF;
                              }
                            }
                          }
                        }
                      }
                    }
                    else if (tokEnum.MoveNext() && tokEnum.Current.UpperEquals("SYNCHRONOUS_COMMIT"))
                    {
                      if (tokEnum.MoveNext())
                      {
                        if (tokEnum.Current.UpperEquals("="))
                        {
                          if (tokEnum.MoveNext())
                          {
                            if (tokEnum.Current.UpperEquals("1"))
                            {
                              p_eStmtType = STMT_TYPE.SYNC_COMMIT;
                            }
                            else if (tokEnum.MoveNext())
                            {
                              if (tokEnum.Current.UpperEquals("0"))
                              {
                                p_eStmtType = STMT_TYPE.ASYNC_COMMIT;
                              }
                            }
                          }
                        }
                      }
                    }
                  }
                }
              }

              // Each token is followed by a space, including the last one.
              tokEnum.Reset();
              while (tokEnum.MoveNext())
              {
                sb.Append(tokEnum.Current.Lexeme);
                sb.Append(" ");
              }

            }
            else if (Exec(sb, p_Parameters, out p_eStmtType))
            {
              // Exec has written only the procedure name into sb and appended one parameter per
              // argument, so the count is the full list size, including any parameters bound
              // beforehand.
              CacheOnServer = true;
              p_nParameterCount = p_Parameters.Count;
            }
            else
            {
              // Determine if we have a JDBC call/procedure first
              // ? = CALL SP(arg1,arg2,arg3) -- params correlate in numeric order
              // If we do not have a JDBC call or exec, we are going to treat every
              // parameter as a ODBC parameter.
              int JDBC_Params = 0;

              // JDBC_Params counts empty argument slots filled with default parameters, which have
              // no token of their own.
              if (Call(ref JDBC_Params, sb, p_Parameters, out p_eStmtType))
              {
                // For "{? = call p(1, ,?)}" Call adds a return value, parameter "1" (whose token
                // becomes '?'), a default for the empty slot and one for '?'; three tokens are
                // placeholders and JDBC_Params is 1, giving a count of 4 to match the four list
                // entries.
                CacheOnServer = true;
                tokEnum.Reset();
                while (tokEnum.MoveNext())
                {
                  if ((tokEnum.Current.TokenType == TOKEN.QUESTION_MARK) ||
                     (tokEnum.Current.TokenType == TOKEN.ATSIGN))
                  {
                    p_nParameterCount++;
                  }
                }
                p_nParameterCount += JDBC_Params; // unguessable so we go with what we saw
               
              }
              else
              {
                // Everything not recognized above gets literal replacement, like a SELECT.
                bParameterize = true;
              }//else -- JDBC call/procedure
            }//else -- not a SET or EXEC
          }//else -- not a DDL statement
        }//else not a select, update, insert, delete

        if (bParameterize)
        {
          // Loop over the tokens
          int nOrdinal = 0;
          int p8 = 0;  // round function checker
          int bparen = 0;
          tokEnum.Reset();
          // Scanning stops at ORDER BY, so a constant such as the 1 in "ORDER BY 1" is left as
          // text.
          bool orderby = false;
          while (!orderby && tokEnum.MoveNext())
          {
            Token tok = tokEnum.Current;
            switch (tok.TokenType)
            {
              // Without bound parameters each '?' gets an UNKNOWN parameter; with them, the
              // caller's list is assumed to be in order already.
              case TOKEN.QUESTION_MARK:
                //ODBC parameters
                nOrdinal++;
                if (!bBoundParameters)
                {
                  p_Parameters.Add(new CacheParameter(PARAM_MODE.UNKNOWN));
                }
                p_nParameterCount++;
                break;
              // A named parameter is matched against the caller's list at the current count
              // position, or added when it was not bound beforehand.
              case TOKEN.ATSIGN:
                //JDBC parameters
                hasNamedParameters = true;
                nOrdinal++;
                if (bBoundParameters && p_Parameters.Count > 0)
                {
                  if (!matchUpParam(p_Parameters, tok.Lexeme, p_nParameterCount))
                  {
                    p_Parameters.Add(new CacheParameter(tok.Lexeme, PARAM_MODE.UNKNOWN)); // parameter wasn't defined in bindparametercollection before use beyond DMLs
                  }
                }
                else
                {
                  p_Parameters.Add(new CacheParameter(tok.Lexeme, PARAM_MODE.UNKNOWN)); // parameter wasn't defined in parametercollection before use beyond DMLs
                }
                p_nParameterCount++;
                break;
              // The hex lexeme becomes a binary parameter and the token becomes '?'; m_replaced is
              // not set here, so ParamInfo codes it the same way as a plain '?'.
              case TOKEN.HEX:
                nOrdinal++;
                CacheParameter hextemp = new CacheParameter(HexStringToByteArray(tok.Lexeme), PARAM_MODE.REPLACED_LITERAL);
                hextemp.DbType = DbType.Binary;
                p_Parameters.Add(hextemp);
                tok.TokenType = TOKEN.QUESTION_MARK;
                p_nParameterCount++;
                break;
              case TOKEN.ID:
                // it the next token is "by" then
                if (tok.UpperEquals("ORDER"))
                {
                  ITokenEnumerator nextchance = tokEnum.Clone();

                  if (nextchance.MoveNext())
                  {
                    Token nextsmallchance = nextchance.Current;

                    if (nextsmallchance.UpperEquals("BY"))
                    {
                      orderby = true;
                    }
                  }
                }
                // p8 is the round function checker
                if (tok.UpperEquals("ROUND") && p_eStmtType == STMT_TYPE.QUERY)
                {
                  if (p8 == 0)
                    p8 = 1;
                }
                // The main enumerator is advanced onto '(' and then to the first CONSTANT, which
                // is retyped ID; tokens stepped over on the way skip the switch entirely.
                if (tok.UpperEquals("DATEPART"))
                {
                  // the first constant inside datepart(interval,date) is the interval and must not become a parameter
                  ITokenEnumerator nextchance = tokEnum.Clone();
                  if (nextchance.MoveNext())
                  {
                    Token nextsmallchance = nextchance.Current;

                    if (nextsmallchance.TokenType == TOKEN.OPEN_PAREN)
                    {
                      // step onto the parenthesis
                      tokEnum.MoveNext();
                      while (tokEnum.MoveNext())
                      {
                        if (tokEnum.Current.TokenType == TOKEN.CONSTANT)
                        {
                          // change the token to an ID and move away from this scan
                          tokEnum.Current.TokenType = TOKEN.ID;
                          break;
                        }
                      }
                    }
                  }
                }
                break;
              // For a type such as VARCHAR(20) the clone runs to the ')' and replaces the main
              // enumerator, so the length inside the parentheses stays literal; with no ')' the
              // clone ends at the last token and the loop stops.
              case TOKEN.DATATYPE:
                // skip everything within the parentheses that follow a data type
                ITokenEnumerator datatypechance = tokEnum.Clone();

                if (datatypechance.MoveNext())
                {
                  Token datatypesmallchance = datatypechance.Current;

                  if (TOKEN.OPEN_PAREN == datatypesmallchance.TokenType)
                  {
                    while (datatypechance.MoveNext())
                    {
                      datatypesmallchance = datatypechance.Current;
                      if (datatypesmallchance.TokenType == TOKEN.CLOSE_PAREN)
                      {
                        break;
                      }
                    }
                    // skip everything in the datatype
                    tokEnum = datatypechance;
                  }
                }
                break;
              // "((5))" keeps 5 literal: the main enumerator jumps to the second ')', and the
              // bparen increment here is undone inside so the depth is unchanged.
              case TOKEN.OPEN_PAREN:
                // a constant wrapped in double parentheses is not turned into a parameter
                ITokenEnumerator parenchance = tokEnum.Clone();
                if (p8 > 0)
                {
                  bparen++;
                }
                // The clone has to see exactly '(' then a constant then ')' then ')' after this
                // token; any other shape leaves the main enumerator where it was.
                if (parenchance.MoveNext())
                {
                  Token datatypesmallchance = parenchance.Current;

                  if (TOKEN.OPEN_PAREN == datatypesmallchance.TokenType)
                  {
                    if (parenchance.MoveNext())
                    {
                      datatypesmallchance = parenchance.Current;
                      if (TOKEN.CONSTANT == datatypesmallchance.TokenType)
                      {
                        if (parenchance.MoveNext())
                        {
                          datatypesmallchance = parenchance.Current;
                          if (TOKEN.CLOSE_PAREN == datatypesmallchance.TokenType)
                          {
                            if (parenchance.MoveNext())
                            {
                              datatypesmallchance = parenchance.Current;
                              if (TOKEN.CLOSE_PAREN == datatypesmallchance.TokenType)
                              {
                                tokEnum = parenchance;
                                if (p8 > 0)
                                {
                                  bparen--;
                                }
                              }
                            }

                          }
                        }
                      }

                    }
                  }
                }
                break;
              case TOKEN.CLOSE_PAREN:
                if (p8 > 0)
                {
                  bparen--;
                }
                break;
              // For "x > (3)" the main enumerator jumps to the ')', so the 3 stays literal and the
              // skipped parentheses never change bparen.
              case TOKEN.OP:
                // an operator followed by a constant in parentheses leaves that constant as it is
                ITokenEnumerator signchance = tokEnum.Clone();

                if (signchance.MoveNext())
                {
                  Token signsmallchance = signchance.Current;

                  if (TOKEN.OPEN_PAREN == signsmallchance.TokenType)
                  {
                    if (signchance.MoveNext() && TOKEN.CONSTANT == signchance.Current.TokenType &&
                        signchance.MoveNext() && TOKEN.CLOSE_PAREN == signchance.Current.TokenType)
                    {
                      tokEnum = signchance;
                    }
                  }
                }
                break;
              case TOKEN.CONSTANT:
                // Inside ROUND's parentheses the constant after the first comma is the precision
                // and stays literal.
                if (p8 == 2 && bparen == 1) // round(   ,   )
                { p8 = 0; } // the precision argument of round stays a constant
                else
                {
                  // A constant alone in parentheses after a data type or a listed keyword stays as it is
                  ITokenEnumerator wrapchance = tokEnum.Clone();
                  if (wrapchance.MoveNext() && TOKEN.CLOSE_PAREN == wrapchance.Current.TokenType)
                  {
                    // The clone first steps back from the ')' onto the constant itself.
                    wrapchance.MovePrevious();
                    // there may be a '-' sign before the constant
                    if (wrapchance.MovePrevious() && wrapchance.Current.Lexeme[0] == '-')
                    {
                      wrapchance.MovePrevious();
                    }
                    if (tokEnum.Current != null && TOKEN.OPEN_PAREN == wrapchance.Current.TokenType)
                    {
                      wrapchance.MovePrevious();
                      if (tokEnum.Current != null)
                      {
                        // The test is IndexOf > 0 because the list begins with a space, so a word
                        // found there never sits at index 0.
                        if (TOKEN.DATATYPE == wrapchance.Current.TokenType ||
                            s_replaceparm.IndexOf(wrapchance.Current.Lexeme.ToUpper()) > 0)
                        {
                          tokEnum.MoveNext();
                          break;
                        }
                      }
                    }
                  }

                  // record how the server has to cast the literal
                  if (tokEnum.Current != null)
                  {
                    // Quoted literals are sized by lexeme length, quotes included: 'abc' has
                    // length 5 and gets CAST_CHAR32, lengths below 128 get CHAR128 and below 512
                    // CHAR512.
                    char[] lex = tokEnum.Current.Lexeme.ToCharArray();

                    if ((lex[0] == '\'') || (lex[0] == '\"'))
                    {
                      if (tokEnum.Current.Lexeme.Length < 32)
                      {
                        tokEnum.Current.m_format = TOKENFMT.CAST_CHAR32;
                      }
                      else if (tokEnum.Current.Lexeme.Length < 128)
                      {
                        tokEnum.Current.m_format = TOKENFMT.CAST_CHAR128;
                      }
                      else if( tokEnum.Current.Lexeme.Length < 512)
                      {
                        tokEnum.Current.m_format = TOKENFMT.CAST_CHAR512;
                      }
                      else
                      {
                        tokEnum.Current.m_format = TOKENFMT.CAST_CHAR;
                      }

                    }
                    else
                    {
                      // Assume integer at this point -- for things like numeric operations it doesn't matter
                      bool isint = true;
                      // Any '.', 'e' or 'E' marks a non-integer: "42" gets CAST_INT, while "1.5"
                      // and "1e3" get CAST_NUM.
                      for (int c = 0; c < tokEnum.Current.Lexeme.Length; c++)
                      {
                        if ((lex[c] == '.') || (lex[c] == 'e') || (lex[c] == 'E'))
                        {
                          isint = false;
                          break;
                        }
                      }
                      if (isint)
                      {
                        tokEnum.Current.m_format = TOKENFMT.CAST_INT;
                      }
                      else
                      {
                        tokEnum.Current.m_format = TOKENFMT.CAST_NUM;
                      }
                    }
                  }
                  // DynamicVariable turns the token into a replaced '?', which ParamInfo codes as
                  // 99.
                  DynamicVariable(bBoundParameters, tok, ref nOrdinal, p_Parameters);
                  p_nParameterCount++;
                }
                break;
              // A NULL after NOT, IS, THEN, a comma or '(' stays a keyword, so "IS NULL" and "IS
              // NOT NULL" are kept; "x = NULL" becomes a NULL parameter. A NULL with no previous
              // token is left as it is.
              case TOKEN.NULL:
                // see if is a valid null to replace TOKEN
                ITokenEnumerator nullchance = tokEnum.Clone();

                if (nullchance.MovePrevious())
                {
                  Token nullsmallchance = nullchance.Current;

                  if (!(nullsmallchance.TokenType == TOKEN.NOT || nullsmallchance.TokenType == TOKEN.IS || nullsmallchance.TokenType == TOKEN.THEN || nullsmallchance.TokenType == TOKEN.COMMA || nullsmallchance.TokenType == TOKEN.OPEN_PAREN))
                  {
                    Null(bBoundParameters, tok, ref nOrdinal, p_Parameters);
                    p_nParameterCount++;
                  }
                }
                break;
              case TOKEN.COMMA:
                // Only a comma at depth 1 while ROUND is tracked advances p8, so commas inside
                // nested calls in ROUND's first argument are ignored.
                if (bparen == 1)
                {
                  if (p8 == 1)
                  {
                    p8++;
                  }
                }
                break;
            }
          }//while (tokEnum.MoveNext())
          // Create the prepared string
          tokEnum.Reset();
          // Placeholders are numbered from 1 in token order, so "SELECT * FROM t WHERE a = 5"
          // becomes "SELECT * FROM t WHERE a = :%qpar(1)" with parameter "5"; tokens are separated
          // by single spaces with none after the last.
          int ctr = 1;
          int tokenCount = 0;
          while (tokEnum.MoveNext())
          {
            tokenCount++;
            Token tok = tokEnum.Current;
            if ((TOKEN.QUESTION_MARK == tok.TokenType) || (TOKEN.ATSIGN == tok.TokenType))
            {

              sb.Append(string.Format(":%qpar({0})", ctr++));
              if (tokenCount < tokEnum.Count)
              {
                sb.Append(' ');
              }
            }
            else
            {
              sb.Append(tok.Lexeme);
              if (tokenCount < tokEnum.Count)
              {
                sb.Append(' ');
              }
            }
          }//while (tokEnum.MoveNext())
        }//if (bParameterize)
      } //else more than a single token
      // ParamInfo starts with the count; then, for each placeholder token in order, it gets 99 for
      // a replaced literal or 63 otherwise, followed by the token's cast format.
      ParamInfo.SetValue((Int32)p_nParameterCount);
      if (p_nParameterCount > 0)
      {
        tokEnum.Reset();
        int ctr=1;
        while (tokEnum.MoveNext())
        {
          if ((TOKEN.QUESTION_MARK == tokEnum.Current.TokenType) || (TOKEN.ATSIGN == tokEnum.Current.TokenType))
          {
            // we have a replaced literal, either can't determine type or definitely a literal
            if (tokEnum.Current.m_replaced  == true)
            {
              ParamInfo.SetValue((Int32)99);
            }
            else
            {
              ParamInfo.SetValue((Int32)63);
            }

            ParamInfo.SetValue((Int32)(tokEnum.Current.m_format));

            // Stops once as many placeholders as the count have been recorded, so extra '?' tokens
            // are not described.
            if (ctr++ == p_nParameterCount)
            {
              break;
            }
          }
        }
      }

      return sb.ToString();
    }

    /// <summary>
    /// The first two characters of the lexeme are a prefix and are skipped: a six-character lexeme
    /// gives (6-2)&gt;&gt;1 = 2 bytes from characters 2-3 and 4-5; an odd length cannot split into
    /// pairs after the prefix and throws.
    /// </summary>
    private static byte[] HexStringToByteArray(string hex)
    {
      if (hex.Length % 2 == 1)
        throw new System.Exception("The binary key cannot have an odd number of digits");

      byte[] arr = new byte[(hex.Length -2) >> 1];
      int j = 0;

      for (int i = 1; i < hex.Length>>1; ++i)
      {
        arr[j] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
        ++j;
      }

      return arr;
    }

    /// <summary>
    /// The character code minus 48 maps '0'-'9', minus 55 maps 'A'-'F' and minus 87 maps 'a'-'f',
    /// so 'B' (66) and 'b' (98) both give 11; other characters are not checked.
    /// </summary>
    private static int GetHexVal(char hex)
    {
      int val = (int)hex;
      return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
    }
    /// <summary>
    /// Adds a NULL-mode parameter at the next ordinal, inserted when parameters were bound and
    /// appended otherwise, and marks the token as a replaced '?'.
    /// </summary>
    private void Null(bool p_bBoundParameters, Token p_Token, ref int p_nOrdinal, ArrayList p_Parameters)
    {
      p_nOrdinal++;
      CacheParameter param = new CacheParameter(PARAM_MODE.NULL);

      if (p_bBoundParameters)
        p_Parameters.Insert(p_nOrdinal - 1, param);
      else
        p_Parameters.Add(param);

      p_Token.Lexeme = "?";
      p_Token.TokenType = TOKEN.QUESTION_MARK;
      p_Token.m_replaced = true;
    }

    private bool Call(ref int p_nUndefinedCount, StringBuilder p_SB, ArrayList p_Parameters, out STMT_TYPE p_eStmtType)
    {
      bool bRet = false;
      p_eStmtType = STMT_TYPE.UPDATE;

      ITokenEnumerator tokEnum = m_Tokens.GetEnumerator();
      tokEnum.MoveNext();
      Token tok = tokEnum.Current;

      // JDBC escape syntax for procedure calls uses the delimiter {}
      if(tok.Lexeme[0] == '{')
      {
        tokEnum.MoveNext();
        tok = tokEnum.Current;
      }
      CacheParameter returnValue = null;
      // A leading '?' must be followed by '=' and another token, or this is not a call.
      if (tok.TokenType == TOKEN.QUESTION_MARK)
      {
        returnValue = new CacheParameter(PARAM_MODE.RETURN_VALUE);

        if (!(tokEnum.MoveNext() && tokEnum.Current.Lexeme[0] == '=' && tokEnum.MoveNext()))
          return bRet;
      }

      // A named return value also switches on name matching for the rest of the statement.
      if (tok.TokenType == TOKEN.ATSIGN)
      {
        hasNamedParameters = true; // if we never see signs there is no use in rechecking names
        returnValue = new CacheParameter(tok.Lexeme, PARAM_MODE.RETURN_VALUE);
        if (!(tokEnum.MoveNext() && tokEnum.Current.Lexeme[0] == '=' && tokEnum.MoveNext()))
          return bRet;
      }

      // After this check the enumerator sits on the procedure name.
      if (tokEnum.Current.UpperEquals("CALL") && tokEnum.MoveNext())
      {
        p_SB.Append(tokEnum.Current.Lexeme);

        if (tokEnum.MoveNext())
        {
          tok = tokEnum.Current;

          // Collect the members surrounded by punctuation
          bool bFail = false;
          // Joins "sch.proc" by appending each '.' and the identifier after it; running out of
          // tokens sets bFail, which skips the argument scan.
          while (tok.Lexeme[0] == '.')
          {
            p_SB.Append('.');
            if (!tokEnum.MoveNext())
            {
              bFail = true;
              break;
            }

            tok = tokEnum.Current;
            if (tok.TokenType == TOKEN.ID)
            {
              p_SB.Append(tok.Lexeme);
              if (!tokEnum.MoveNext())
              {
                bFail = true;
                break;
              }

              tok = tokEnum.Current;
            }//if (tok.TokenType == TOKEN.ID)
          }//while (tok.Lexeme[0] == '.')

          bool bBoundParameters = p_Parameters.Count > 0;
          int nOrdinal = 0;
          // The return value always takes position 0. With bound parameters it is matched by name,
          // and otherwise inserted at 0 unless the first bound parameter already has ReturnValue
          // direction.
          if (returnValue != null)
          {
            // Return Values are always the first parameter
            nOrdinal++;
            if (!bBoundParameters)
            {
              p_Parameters.Insert(0, returnValue);
            }
            else
            {
              if (!matchUpParam(p_Parameters, returnValue.ParameterName, nOrdinal - 1))
              {
                if (((CacheParameter)p_Parameters[0]).Direction != ParameterDirection.ReturnValue)
                {
                  p_Parameters.Insert(0, returnValue);
                }
              }
            }
          }

          if (!bFail)
          {
            // ePreviousToken records what came before each comma or ')', so an empty slot such as
            // ",," or ",)" gets a default parameter.
            TOKEN ePreviousToken = TOKEN.UNKNOWN;

            do
            {
              tok = tokEnum.Current;
              switch (tok.TokenType)
              {
                case TOKEN.QUESTION_MARK:
                  ePreviousToken = TOKEN.QUESTION_MARK;
                  nOrdinal++;
                  // With bound parameters the caller's list already holds this slot, so only the
                  // ordinal moves.
                  if (!bBoundParameters)
                  {
                    p_Parameters.Add(new CacheParameter(PARAM_MODE.UNKNOWN));
                  } // parameters already mapped to positions
                  break;
                case TOKEN.ATSIGN:
                  hasNamedParameters = true;
                  ePreviousToken = TOKEN.ATSIGN;
                  nOrdinal++;
                  if (bBoundParameters && p_Parameters.Count > 0)
                  {
                    if (!matchUpParam(p_Parameters, tok.Lexeme, nOrdinal - 1))
                    {
                      p_Parameters.Add(new CacheParameter(tok.Lexeme, PARAM_MODE.UNKNOWN));  // param wasn't defined before use
                    }
                  }
                  else
                  {
                    p_Parameters.Add(new CacheParameter(tok.Lexeme, PARAM_MODE.UNKNOWN));  // param wasn't defined before use
                  }
                  break;
                case TOKEN.HEX:
                  nOrdinal++;
                  ePreviousToken = TOKEN.QUESTION_MARK;
                  CacheParameter p5 = new CacheParameter(HexStringToByteArray(tok.Lexeme), PARAM_MODE.REPLACED_LITERAL);
                  p5.DbType = DbType.Binary;
                  p_Parameters.Add(p5);
                  tok.TokenType = TOKEN.QUESTION_MARK;
                  break;
                case TOKEN.CONSTANT:
                case TOKEN.ID:
                  // In "p(?, -x)" the '-' after a comma is an OP token, so x becomes parameter
                  // "-x" and its token becomes '?'; an argument with no operator before it is
                  // replaced directly.
                  ITokenEnumerator opchance = tokEnum.Clone();
                  // A constant or identifier after an operator is replaced using its own lexeme,
                  // negated when the operator is "-".
                  if (opchance.MovePrevious() && opchance.Current.TokenType == TOKEN.OP)
                  {
                    DynamicVariable(bBoundParameters, new Token(TOKEN.CONSTANT, (opchance.Current.Lexeme == "-" ? "-" : "") + tok.Lexeme), ref nOrdinal, p_Parameters);
                    tok.TokenType = TOKEN.QUESTION_MARK;
                  }
                  else
                  {
                    DynamicVariable(bBoundParameters, tok, ref nOrdinal, p_Parameters);
                  }
                  ePreviousToken = TOKEN.QUESTION_MARK;
                  break;
                case TOKEN.NULL:
                  Null(bBoundParameters, tok, ref nOrdinal, p_Parameters);
                  break;
                case TOKEN.CLOSE_PAREN:
                case TOKEN.COMMA:
                  if (TOKEN.COMMA == ePreviousToken || TOKEN.OPEN_PAREN == ePreviousToken)
                  {
                    // Each default parameter is also counted in p_nUndefinedCount, which Resolve
                    // adds to its placeholder count.
                    CacheParameter dflt = new CacheParameter(PARAM_MODE.DEFAULT_PARAMETER);

                    nOrdinal++;
                    p_nUndefinedCount++;
                    if (bBoundParameters)
                    {
                      p_Parameters.Insert(nOrdinal - 1, dflt);
                    }
                    else
                    {
                      p_Parameters.Add(dflt);
                    }
                  }
                  ePreviousToken = tok.TokenType;
                  break;
                default:
                  ePreviousToken = tok.TokenType;
                  break;
              }
            } while (tokEnum.MoveNext());
          }

          // The type records whether the call had a '?' or '@name' return value.
          p_eStmtType = returnValue == null ? STMT_TYPE.CALL : STMT_TYPE.CALL_HAS_RETURN_VALUE;
          bRet = true;
        }//if (tokEnum.MoveNext())
      }//if (tokEnum.Current.UpperEquals("CALL") && tokEnum.MoveNext())
      return bRet;
    }
    /// <summary>
    /// Looks up paramName case-insensitively, with or without the '@', and puts the match at
    /// position numParam. It returns false when no named parameter has been seen, the name is empty
    /// or lacks '@', or nothing matches.
    /// </summary>
    private bool matchUpParam(ArrayList param, string paramName, int numParam)
    {
      bool matched = false;
      
      if (!hasNamedParameters || paramName == String.Empty ||  paramName[0] != '@')
        return false;

      for (int i = 0; i < param.Count; i++)
      {
        CacheParameter tempParam = (CacheParameter)param[i];
        if (tempParam.ParameterName.ToUpper() == paramName.ToUpper() || "@" + tempParam.ParameterName.ToUpper() == paramName.ToUpper())
        {
          matched = true;
          // found it but wrong spot;
          if (i != numParam)
          {
            CacheParameter realparam = (CacheParameter)param[i];
            CacheParameter testparam = realparam;
            if (testparam.m_parsermatched == false)
            {
              param.RemoveAt(i);
            }
            else
            {
              realparam = (CacheParameter)((ICloneable)testparam).Clone();
              realparam.ParameterName = (string)testparam.ParameterName + numParam.ToString();
              realparam.Mode = PARAM_MODE.UNKNOWN; // params in this state are considered to be possibly objects
              realparam.m_parseradded = true;

              // Can't re-add parameters once we've implied what type they may be or Flush doesn't know about original param
              // so we add it to the ArrayList of matched parameters
              if (testparam.matchedParamaterList == null)
              {
                testparam.matchedParamaterList = new ArrayList(5);
              }

              testparam.matchedParamaterList.Add(realparam);
            }
            realparam.m_parsermatched = true;
            // insert parameter in proper order for wire protocol
            param.Insert(numParam, realparam);
            break;
          }
          else
          {//if (i != numParam)
            ((CacheParameter)param[i]).m_parsermatched = true;
            break;
          }//else
        }
      }
      return matched;
    }

    private bool Exec(StringBuilder p_SB, ArrayList p_Parameters, out STMT_TYPE p_eStmtType)
    {
      bool bRet = false;
      p_eStmtType = STMT_TYPE.UPDATE;

      ITokenEnumerator tokEnum = m_Tokens.GetEnumerator();
      tokEnum.MoveNext();
      Token tok = tokEnum.Current;

      if (tok.UpperEquals("EXEC") || tok.UpperEquals("EXECUTE"))
      {
        tokEnum.MoveNext();
        tok = tokEnum.Current;

        bool bCallHasReturnValue = false;
        // "EXEC @r = proc ..." marks a return value and needs the '=' and a procedure name after
        // it.
        if ('@' == tok.Lexeme[0])
        {
          bCallHasReturnValue = true;
          // One advance steps over the "@name" token to the "=".
          if (!tokEnum.MoveNext())
            return bRet;

          tok = tokEnum.Current;
          if (tok.Lexeme != "=" || !tokEnum.MoveNext())
            return bRet;

          tok = tokEnum.Current;
        }
          
        // The procedure name is written before any arguments are checked.
        p_SB.Append(tok.Lexeme);
        if (tokEnum.MoveNext())
        {
          tok = tokEnum.Current;

          // Collect the members surrounded by punctuation
          bool bFail = false;
          while (tok.Lexeme[0] == '.')
          {
            p_SB.Append('.');
            if (!tokEnum.MoveNext())
            {
              bFail = true;
              break;
            }
            tok = tokEnum.Current;
            if (tok.TokenType == TOKEN.ID)
            {
              p_SB.Append(tok.Lexeme);
              if (!tokEnum.MoveNext())
              {
                bFail = true;
                break;
              }
              tok = tokEnum.Current;
            }//if (tok.TokenType == TOKEN.ID)
          }//while (tok.Lexeme[0] == '.')

          if (!bFail)
          {
            int nOrdinal = 0;
            do
            {
              tok = tokEnum.Current;

              // A comma separates arguments; a trailing comma simply ends the scan.
              if (TOKEN.COMMA == tok.TokenType)
              {
                if (!tokEnum.MoveNext())
                  break;

                tok = tokEnum.Current;
              }

              if (tok.UpperEquals("WITH RECOMPILE"))
                break;

              string szParamName = "";
              // For "@a = 5" the name "a" is kept without '@' and the enumerator moves to the
              // value after '='; a missing '=' fails the whole statement.
              if (tok.Lexeme[0] == '@')
              {
                if (tokEnum.MoveNext())
                {
                  szParamName = tok.Lexeme.Substring(1);
                  if (tokEnum.Current.Lexeme != "=")
                  {
                    bFail = true;
                    break;
                  }

                  tokEnum.MoveNext();
                }

                tok = tokEnum.Current;
              }
              

              if (tok != null)
              {
                // In "EXEC p -5" the '-' follows an identifier, so it arrives as its own token and
                // is joined to the next one as "-5".
                if (tok.Lexeme[0] == '-')
                {
                  if (!tokEnum.MoveNext())
                  {
                    bFail = true;
                    break;
                  }

                  tok = tokEnum.Current;

                  Token NegTok = new Token(TOKEN.CONSTANT, "-" + tok.Lexeme);
                  DynamicVariable(false, NegTok, ref nOrdinal, p_Parameters);
                }
                else
                {
                  DynamicVariable(false, tok, ref nOrdinal, p_Parameters);
                }
                // The last appended parameter gets the argument's name, or an empty name for
                // positional arguments.
                CacheParameter param = (CacheParameter) p_Parameters[p_Parameters.Count-1];
                param.ParameterName = szParamName;
              }
            } while (tokEnum.MoveNext());

            if (!bFail)
            {
              if (bCallHasReturnValue)
              {
                p_eStmtType = STMT_TYPE.CALL_HAS_RETURN_VALUE;
                // The return placeholder goes in front of all arguments as an UNKNOWN parameter.
                p_Parameters.Insert(0, new CacheParameter(PARAM_MODE.UNKNOWN));
              }
              else
              {
                p_eStmtType = STMT_TYPE.CALL;
              }
              bRet = true;
            }
          }//if (bFail == false)        
        }//if (tokEnum.MoveNext())
      }
      return bRet;
    }

    /// <summary>
    /// Normalizes a literal's lexeme into a string value, adds it as a parameter at the next
    /// ordinal (inserted when bound, appended otherwise) and turns the token into a replaced '?'.
    /// </summary>
    private void DynamicVariable(bool p_bBoundParameters, Token p_Token, ref int p_nOrdinal, ArrayList p_Parameters)
    {
      #region Transform to Object
      p_nOrdinal++;
      string str = p_Token.Lexeme;
      char delimiter = str[0];
      StringBuilder sb = new StringBuilder(p_Token.Lexeme);

      switch (delimiter)
      {
        case '\"':
        case '\'':
          #region String
          // The opening quote is dropped and, if anything remains, the closing one too; then each
          // doubled delimiter collapses, so 'it''s' becomes it's.
          sb.Remove(0, 1);
          if (sb.Length > 0)
          {
            // remove the terminal delimiter
            sb.Remove(sb.Length - 1, 1);
          }
          // replace any touching delimiters
          for (int i = 0; i < sb.Length - 1; ++i)
          {
            if (sb[i] == delimiter && sb[i + 1] == delimiter)
              sb.Remove(i, 1);
          }
          str = sb.ToString();
          #endregion
          break;
        default:
          // Exponent forms are parsed as double with the invariant culture and reformatted, so
          // "1.5E3" becomes "1500"; a value that fails to parse keeps its original lexeme.
          if (p_Token.Lexeme.IndexOf('e') != -1 || p_Token.Lexeme.IndexOf('E') != -1)
          {
            #region Scientific
            try
            {
              double dblVal = Double.Parse(p_Token.Lexeme.ToLower(), CultureInfo.InvariantCulture);
              str = dblVal.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
              // Leave this string as is
            }
            #endregion
          }
          else
          {
            #region Whitespace Trimmer
            // Remove Sign if Negative Number
            int idx = 0;
            // A leading '+' is removed and a '-' is kept by starting past it, so zero-stripping
            // never touches the sign.
            if (sb[idx] == '+')
              sb.Remove(0, 1);

            if (sb[idx] == '-')
              ++idx;

            // Remove leading zeros
            for (; idx < sb.Length && sb[idx] == '0'; sb.Remove(idx, 1))
              ;

            // Remove trailing zeros
            if (p_Token.Lexeme.IndexOf('.') != -1)
            {
              // Trailing zeros and a bare '.' are removed only when the lexeme has a decimal
              // point, so "10.0" becomes "10" while "100" stays "100", and "0.500" becomes ".5"
              // after the leading zero goes.
              while (sb[sb.Length - 1] == '0')
                sb.Remove(sb.Length - 1, 1);

              // Remove trailing decimal
              if (sb[sb.Length - 1] == '.')
                sb.Remove(sb.Length - 1, 1);
            }

            // Nothing left after the sign means the value was zero: "000", "-00" and "0.0" all
            // become "0".
            if (idx >= sb.Length)
              str = "0";
            else
              str = sb.ToString();
            #endregion
          }
          break;
      }//switch(delimiter)
      #endregion Transform Object

      // With bound parameters the literal is inserted at its ordinal position among them;
      // otherwise it is appended.
      if (p_bBoundParameters)
      {
        p_Parameters.Insert(p_nOrdinal - 1, new CacheParameter((object)str));
      }
      else
      {
        p_Parameters.Add(new CacheParameter((object)str));
      }

      p_Token.Lexeme = "?";
      p_Token.TokenType = TOKEN.QUESTION_MARK;
      p_Token.m_replaced = true;
    }
    #endregion

    #region Private Members
    /// <summary>
    /// Maps upper-cased identifiers to token kinds.
    /// </summary>
    private static Hashtable s_KeywordTable;
    private static Hashtable s_StatementTable;
    /// <summary>
    /// Maps the four first words that are always parameterized to their statement type.
    /// </summary>
    private static Hashtable s_ParsedStatements;
    /// <summary>
    /// Set when any '@' name is seen and never cleared; until then matchUpParam reports no match.
    /// </summary>
    internal bool hasNamedParameters = false;
    private static Hashtable s_TransactionStatements;
    /// <summary>
    /// Space-separated keywords searched with IndexOf; a constant alone in parentheses after one of
    /// them stays literal.
    /// </summary>
    static string s_replaceparm = "";
    private bool m_bCacheOnServer;
    private SysList m_Paraminfo;
    #endregion
  }
}
