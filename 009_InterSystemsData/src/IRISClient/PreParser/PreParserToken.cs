namespace InterSystems.Data.IRISClient.PreParser
{
	/// <summary>
	/// Class of one source character, as the scanner's table gives it.
	/// </summary>
	internal enum ParseToken
	{
		tokUNKN,
		tokTAB,
		tokNEWLN,
		tokRETURN,
		tokCRLF,
		tokSPACE,
		tokEXCLA,
		tokDQUOTE,
		tokPOUND,
		tokDOLLAR,
		tokPERCENT,
		tokAMPER,
		tokSQUOTE,
		tokLPARN,
		tokRPARN,
		tokASTER,
		tokPLUS,
		tokCOMMA,
		tokMINUS,
		tokDOT,
		tokSLASH,
		tokDIGIT,
		tokCOLON,
		tokSEMI,
		tokLESS,
		tokEQUAL,
		tokGREAT,
		tokQUEST,
		tokATSIGN,
		tokLETTER,
		tokLBRACK,
		tokBSLASH,
		tokRBRACK,
		tokARROW,
		tokUSCORE,
		tokBQUOTE,
		tokLBRACE,
		tokVBAR,
		tokRBRACE,
		tokTILDE,
		tokEOS,
	}

	/// <summary>
	/// Kind of a token in the token list.
	/// </summary>
	internal enum TOKEN
	{
		UNKNOWN,
		ID,
		CONSTANT,
		HEX,
		OP,
		OPEN_PAREN,
		CLOSE_PAREN,
		COMMA,
		QUESTION_MARK,
		ATSIGN,
		VAR,
		DTS,
		DATATYPE,
		STRFUNCTION,
		IS,
		NOT,
		NULL,
		THEN,
		ELSE,
	}

	/// <summary>
	/// Cast class of a replaced literal, sent to the server after each marker in ParamInfo.
	/// 0 means no cast.
	/// </summary>
	internal enum TOKENFMT
	{
		CAST_INT = 1,
		CAST_NUM = 2,
		CAST_CHAR32 = 3,
		CAST_CHAR128 = 4,
		CAST_CHAR512 = 5,
		CAST_CHAR = 6,
	}

	/// <summary>
	/// One token of the statement: its kind and its text.
	/// </summary>
	internal sealed class Token
	{
		internal TOKENFMT m_format;
		internal bool m_replaced;

		internal Token(TOKEN p_eToken, string p_strLexeme)
		{
			TokenType = p_eToken;
			Lexeme = p_strLexeme;
		}

		internal TOKEN TokenType { get; set; }

		internal string Lexeme { get; set; }

		/// <summary>p_str is given in upper case.</summary>
		internal bool UpperEquals(string p_str)
		{
			return Lexeme.ToUpper() == p_str;
		}

		/// <summary>p_str is given in upper case.</summary>
		internal bool UpperContains(string p_str)
		{
			return Lexeme.ToUpper().Contains(p_str);
		}
	}

	/// <summary>
	/// Cursor over a TokenList that moves both ways and can be copied.
	/// </summary>
	internal interface ITokenEnumerator
	{
		ITokenEnumerator Clone();
		int Count { get; }
		Token Current { get; }
		bool MoveNext();
		bool MovePrevious();
		void Reset();
	}
}
