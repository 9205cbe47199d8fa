/*
 * Reads a source string one character at a time and classifies each character as a ParseToken.
 * Characters 0 to 127 are classified through a lookup table, and every higher character is classed
 * as a letter. Every method shares one cursor (m_nIndex) and one lexeme start (m_nLexemeBegin). A
 * caller marks a start with BeginLexeme, moves forward with NextToken, Skip or a recogniser such
 * as Keyword, Number, String or Identifier, and then takes the text between the mark and the
 * cursor with EndLexeme. CurrentToken describes the character under the cursor, or is tokEOS at
 * the end. A CheckPoint saves both positions so that a caller can back up after a trial scan.
 */
using System;

namespace InterSystems.Data.IRISClient.PreParser
{
	/// <summary>
	/// Holds the cursor position and lexeme start captured by Scanner.CreateCheckPoint, so that
	/// RestoreCheckPoint can return to both together.
	/// </summary>
	internal sealed class CheckPoint
	{
		internal int m_nIndex;
		internal int m_nLexemeBegin;

		internal CheckPoint(int p_nIndex, int p_nLexemeBegin)
		{
			this.m_nIndex = p_nIndex;
			this.m_nLexemeBegin = p_nLexemeBegin;
		}
	}
	

	internal sealed class Scanner
	{
		private string m_strSource;
		/// <summary>
		/// m_nIndex runs from -1, which it holds only briefly during initialisation or a restore,
		/// up to m_nSourceLen, where it stops and the token becomes tokEOS.
		/// </summary>
		private int m_nIndex, m_nSourceLen;
		private int m_nLexemeBegin;

		internal Scanner()
		{
			this.Initialize("");
		}

		internal Scanner(string p_strSource)
		{
			this.Initialize(p_strSource);
		}

		/// <summary>
		/// The table is indexed by character code 0 to 127, and Classify never consults it for
		/// codes of 128 or more. Changing an entry changes how every recogniser below treats that
		/// character.
		/// </summary>
		private static ParseToken[] s_tokenTab = 
			{
				// 00-08						
				ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,
				ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,

				// 09				
				ParseToken.tokTAB,
				
				// 10				
				ParseToken.tokNEWLN,
					
				// 11-12					
				ParseToken.tokUNKN,	ParseToken.tokUNKN,
				
				// 13				
				ParseToken.tokRETURN,
				
				// 14-31					
				ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	
				ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	
				ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN, ParseToken.tokUNKN,		
				ParseToken.tokUNKN,	ParseToken.tokUNKN,	ParseToken.tokUNKN,	

				// 32				
				ParseToken.tokSPACE,	
				
				// 33 !				
				ParseToken.tokEXCLA,	
				
				// 34 "				
				ParseToken.tokDQUOTE,	
				
				// 35 #				
				ParseToken.tokPOUND,	
				
				// 36 $				
				ParseToken.tokDOLLAR,	
				
				// 37 %				
				ParseToken.tokPERCENT,	
				
				// 38 &				
				ParseToken.tokAMPER,	
				
				// 39 '				
				ParseToken.tokSQUOTE,	
				
				// 40 (				
				ParseToken.tokLPARN,	
				
				// 41 )				
				ParseToken.tokRPARN,	
				
				// 42 *				
				ParseToken.tokASTER,	
				
				// 43 +				
				ParseToken.tokPLUS,	
				
				// 44 ,				
				ParseToken.tokCOMMA,	
				
				// 45 -				
				ParseToken.tokMINUS,	
				
				// 46 .				
				ParseToken.tokDOT,	
				
				// 47 /				
				ParseToken.tokSLASH,	
				
				// 48 0				
				ParseToken.tokDIGIT,	
				
				// 49 1				
				ParseToken.tokDIGIT,	

				// 50 2				
				ParseToken.tokDIGIT,	

				// 51 3				
				ParseToken.tokDIGIT,	

				// 52 4				
				ParseToken.tokDIGIT,	
				
				// 53 5				
				ParseToken.tokDIGIT,	

				// 54 6				
				ParseToken.tokDIGIT,	

				// 55 7				
				ParseToken.tokDIGIT,	

				// 56 8				
				ParseToken.tokDIGIT,	

				// 57 9				
				ParseToken.tokDIGIT,	

				// 58 :				
				ParseToken.tokCOLON,	
				
				// 59 ;				
				ParseToken.tokSEMI,	
				
				// 60 <				
				ParseToken.tokLESS,	
				
				// 61 =				
				ParseToken.tokEQUAL,	
				
				// 62 >				
				ParseToken.tokGREAT,	
				
				// 63 ?				
				ParseToken.tokQUEST,	
				
				// 64 @				
				ParseToken.tokATSIGN,	

				// 65 A				
				ParseToken.tokLETTER,	

				// 66 B				
				ParseToken.tokLETTER,	

				// 67 C				
				ParseToken.tokLETTER,	

				// 68 D				
				ParseToken.tokLETTER,	

				// 69 E				
				ParseToken.tokLETTER,	

				// 70 F				
				ParseToken.tokLETTER,	

				// 71 G				
				ParseToken.tokLETTER,	

				// 72 H				
				ParseToken.tokLETTER,	

				// 73 I				
				ParseToken.tokLETTER,	

				// 74 J				
				ParseToken.tokLETTER,	

				// 75 K				
				ParseToken.tokLETTER,	

				// 76 L				
				ParseToken.tokLETTER,	

				// 77 M				
				ParseToken.tokLETTER,	

				// 78 N				
				ParseToken.tokLETTER,	

				// 79 O				
				ParseToken.tokLETTER,	

				// 80 P				
				ParseToken.tokLETTER,	

				// 81 Q				
				ParseToken.tokLETTER,	
				
				// 82 R				
				ParseToken.tokLETTER,	

				// 83 S				
				ParseToken.tokLETTER,	

				// 84 T				
				ParseToken.tokLETTER,	

				// 85 U				
				ParseToken.tokLETTER,	

				// 86 V				
				ParseToken.tokLETTER,	

				// 87 W				
				ParseToken.tokLETTER,	

				// 88 X				
				ParseToken.tokLETTER,	

				// 89 Y				
				ParseToken.tokLETTER,	

				// 90 Z				
				ParseToken.tokLETTER,	
				
				// 91 [				
				ParseToken.tokLBRACK,	
				
				// 92 \				
				ParseToken.tokBSLASH,	
				
				// 93 ]				
				ParseToken.tokRBRACK,	
				
				// 94 ^				
				ParseToken.tokARROW,	
				
				// 95 _				
				ParseToken.tokUSCORE,	
				
				// 96 `				
				ParseToken.tokBQUOTE,	

				// 97 a				
				ParseToken.tokLETTER,	

				// 98 b				
				ParseToken.tokLETTER,	

				// 99 c				
				ParseToken.tokLETTER,	

				// 100 d				
				ParseToken.tokLETTER,	

				// 101 e				
				ParseToken.tokLETTER,	

				// 102 f				
				ParseToken.tokLETTER,	

				// 103 g				
				ParseToken.tokLETTER,	

				// 104 h				
				ParseToken.tokLETTER,	

				// 105 i				
				ParseToken.tokLETTER,	

				// 106 j				
				ParseToken.tokLETTER,	

				// 107 k				
				ParseToken.tokLETTER,	

				// 108 l				
				ParseToken.tokLETTER,	

				// 109 m				
				ParseToken.tokLETTER,	

				// 110 n				
				ParseToken.tokLETTER,	

				// 111 o				
				ParseToken.tokLETTER,	

				// 112 p				
				ParseToken.tokLETTER,	

				// 113 q				
				ParseToken.tokLETTER,	

				// 114 r				
				ParseToken.tokLETTER,	

				// 115 s				
				ParseToken.tokLETTER,	

				// 116 t				
				ParseToken.tokLETTER,	

				// 117 u				
				ParseToken.tokLETTER,	

				// 118 v				
				ParseToken.tokLETTER,	

				// 119 w				
				ParseToken.tokLETTER,	

				// 120 x				
				ParseToken.tokLETTER,	

				// 121 y				
				ParseToken.tokLETTER,	

				// 122 z				
				ParseToken.tokLETTER,	
				
				// 123 {				
				ParseToken.tokLBRACE,	
				
				// 124 |				
				ParseToken.tokVBAR,	
				
				// 125 }				
				ParseToken.tokRBRACE,	
				
				// 126 ~				
				ParseToken.tokTILDE, 
				
				// 127
				ParseToken.tokUNKN
			};

		internal CheckPoint CreateCheckPoint()
		{
			return new CheckPoint(m_nIndex, m_nLexemeBegin);
		}

		internal void RestoreCheckPoint(CheckPoint p_CP)
		{
			m_nIndex = p_CP.m_nIndex - 1;	// -1 because NextToken increments index at first
			m_nLexemeBegin = p_CP.m_nLexemeBegin;

			// The checkpoint does not store CurrentToken, so the character at the restored
			// position is classified again. For a checkpoint taken at end of input, the index
			// returns to m_nSourceLen and the token is tokEOS.
			NextToken();
		}

		internal void BeginLexeme()
		{
			m_nLexemeBegin = m_nIndex;
		}

		// Note that the caller calls this function after NextToken
		internal string EndLexeme()
		{
			// The lexeme stops just before the current character. With source "SELECT x", a lexeme
			// begun at 0 and a cursor on the space at 6 give length 6 and the text "SELECT".
			int nLexemeLen = m_nIndex - m_nLexemeBegin;
			if (nLexemeLen < 0)
			{
				return "";
			}
			return this.m_strSource.Substring(m_nLexemeBegin, nLexemeLen);
		}

		private void Initialize(string p_strSource)
		{
			this.m_strSource = p_strSource;
			this.m_nSourceLen = p_strSource.Length;
			// Starting at -1 lets the NextToken call below land on index 0 and classify the first
			// character. With an empty source it goes straight to tokEOS.
			this.m_nIndex = -1;
			this.m_nLexemeBegin = 0;

			this.NextToken();
		}

		internal ParseToken NextToken()
		{
			// Once the cursor equals the length it is not advanced again, so repeated calls at the
			// end keep returning tokEOS. This means loops that call NextToken cannot index past
			// the string.
			if (this.m_nIndex != this.m_nSourceLen)
			{
				this.m_nIndex++;
				if (this.m_nIndex >= this.m_nSourceLen)
				{
					this.CurrentToken = ParseToken.tokEOS;
				}
				else
				{
					this.CurrentToken = this.Classify(this.m_strSource[this.m_nIndex]);
				}
			}

			return this.CurrentToken;
		}

		internal ParseToken PeekNextToken()
		{
			return this.PeekAhead(1);
		}

		internal ParseToken PeekNextNextToken()
		{
			return this.PeekAhead(2);
		}


		internal char PeekNextChar()
		{
			return this.PeekAheadChar(1);
		}

		internal char PeekNextNextChar()
		{
			return this.PeekAheadChar(2);
		}

		/// <summary>
		/// Looks ahead without moving the cursor or changing CurrentToken. Any position past the
		/// end reads as tokEOS, while PeekAheadChar returns char 0 in the same case.
		/// </summary>
		private ParseToken PeekAhead(int p_nChars)
		{
			int nPeek = this.m_nIndex + p_nChars;

			if (nPeek >= this.m_nSourceLen)
			{
				return ParseToken.tokEOS;
			}

			return this.Classify(this.m_strSource[nPeek]);
		}

		private char PeekAheadChar(int p_nChars)
		{
			int nPeek = this.m_nIndex + p_nChars;

			if (nPeek >= this.m_nSourceLen)
			{
				return (char)0;
			}

			return this.m_strSource[nPeek];
		}

		internal char CurrentChar
		{
			get
			{
				// At end of input the character reads as char 0, which never matches the 'E', 'e',
				// '0', 'x' or 'X' checks below.
				if (this.m_nIndex >= this.m_nSourceLen)
				{
					return (char)0;
				}

				return this.m_strSource[this.m_nIndex];
			}
		}

		internal ParseToken CurrentToken
		{
			get;
			private set;
		}

		private ParseToken Classify(char p_ch)
		{
			// Every character above the ASCII range counts as a letter, so accented and other
			// non-ASCII letters are accepted inside keywords, variables and identifiers.
			if (p_ch >= 128)
			{
				return ParseToken.tokLETTER;
			}

			return s_tokenTab[(int)p_ch];
		}

		

		internal void SkipToEndOfLine()
		{
			// Stops on the newline character without consuming it, or at end of input.
			while (!this.IsNewLine(this.CurrentToken))
			{
				this.NextToken();

				if (this.CurrentToken == ParseToken.tokEOS)
				{
					break;
				}
			}
		}

		internal bool IsNewLine( ParseToken p_eToken )
		{
			switch ( p_eToken )
			{
			case ParseToken.tokNEWLN:
			case ParseToken.tokRETURN:
			case ParseToken.tokCRLF:
				return true;
			}

			return false;
		}

		internal bool IsWhitespace( ParseToken p_eToken )
		{
			switch ( p_eToken )
			{
			case ParseToken.tokNEWLN:
			case ParseToken.tokTAB:
			case ParseToken.tokRETURN:
			case ParseToken.tokSPACE:
			case ParseToken.tokCRLF:
				return true;
			}

			return false;
		}

		internal void SkipWhitespace()
		{
			while (this.IsWhitespace(CurrentToken))
			{
				this.NextToken();

				if (this.CurrentToken == ParseToken.tokEOS)
				{
					break;
				}
			}
		}

		internal void Skip(int t_nTokens)
		{
			// Calls made past the end do nothing, because NextToken stays on tokEOS.
			for (int i = 0; i < t_nTokens; i++)
			{
				this.NextToken();
			}
		}

		internal string Keyword()
		{
			// Only letters are taken, so a digit or underscore ends the keyword. If the cursor is
			// not on a letter, the result is an empty string and the cursor does not move.
			BeginLexeme();

			while( CurrentToken == ParseToken.tokLETTER )
			{
				NextToken();
			}
			
			return EndLexeme();
		}

		/// <returns>Returns true if comment is correctly closed, false - on EOF</returns>
		internal bool Comment()
		{
			bool bResult = false;
			while (CurrentToken != ParseToken.tokEOS)
			{
				if ( ParseToken.tokASTER == CurrentToken && ParseToken.tokSLASH == PeekNextToken() )
				{
					Skip(2);
					bResult = true;
					break;
				}

				NextToken();
			}
			
			return bResult;
		}


		/// <summary>
		/// Accepts an optional sign, then digits, an optional fraction and an optional exponent.
		/// For "1.5e+3" the whole text is returned with true. For "2e" the text "2e" is returned
		/// with false, because the exponent has no digits. For "12abc" the letter a is not an
		/// exponent, so "12" is returned with true and the cursor rests on the a.
		/// </summary>
		internal bool Number( out string p_strNumber )
		{
			bool nResult = true;

			BeginLexeme();

			if( ParseToken.tokMINUS == CurrentToken || ParseToken.tokPLUS == CurrentToken )
			{
				NextToken();
			}
			
			while( ParseToken.tokDIGIT == CurrentToken )
			{
				NextToken();
			}

			if( ParseToken.tokDOT == CurrentToken )
			{
				NextToken();
			
				while( ParseToken.tokDIGIT == CurrentToken )
				{
					NextToken();
				}
		
			}
			if( ParseToken.tokLETTER == CurrentToken )
			{
				// A letter other than E or e ends the number and is not consumed.
				if( 'E' == CurrentChar || 'e' ==CurrentChar )
				{
					NextToken();
					if( ParseToken.tokPLUS == CurrentToken || ParseToken.tokMINUS == CurrentToken )
						NextToken();
					if( ParseToken.tokDIGIT == CurrentToken )
					{

						do
							NextToken();
						while( ParseToken.tokDIGIT == CurrentToken );
					}
					else
					{
						nResult = false;					
					}
				}
			}
			p_strNumber = EndLexeme();

			return nResult;
		}
		
		internal bool Hex( out string p_strNumber )
		{
			// The prefix is recognised only when the cursor is on 0 and the next character is x or
			// X. The scan then takes the whole run of letters and digits, so "0x1F" yields "0x1F".
			// Without the prefix the cursor does not move and the result is false.
			if( CurrentChar == '0' )
			{
				char tChar = PeekAheadChar(1);
				if( tChar=='X'||tChar=='x')
				{
					BeginLexeme();
					do
						NextToken();
					while( CurrentToken == ParseToken.tokDIGIT || CurrentToken==ParseToken.tokLETTER );

					p_strNumber = EndLexeme();
					return true;
				}
			}

			p_strNumber = EndLexeme();
			return false;
		}

		internal string String( bool p_bDelimitedIdentifiers, out TOKEN p_eToken )
		{
			BeginLexeme();
			// Whatever quote character opens the text becomes its terminator, so single quotes,
			// double quotes and any other opener the caller starts on share this loop.
			ParseToken eTermToken = CurrentToken;
			NextToken();

			while( true )
			{
				// An unterminated string stops at end of input and returns the text read so far.
				if ( ParseToken.tokEOS == CurrentToken )
				{
					break;
				}

				if( eTermToken == CurrentToken )
				{
					// eTermToken == PeekNextToken()
					if ( eTermToken == PeekNextToken() )
					{
						Skip(2);

						continue;
					}
					else if( eTermToken != PeekNextToken() )
					{
						NextToken();	//skip past terminating token
						break;
					}
				// eTermToken != CurrentToken	
				} 
				NextToken();
			}

			// The returned text keeps its quotes. An empty pair is a constant. Single-quoted text
			// is a constant, and so is any text when delimited identifiers are off. Otherwise the
			// text becomes an ID, for example "Name" with delimited identifiers on.
			string strString = this.EndLexeme();
			if ( "\"\"" == strString || "''" == strString )
			{
				p_eToken = TOKEN.CONSTANT;
			}
			else if ( strString.StartsWith( "'" ) || !p_bDelimitedIdentifiers )
			{
				p_eToken = TOKEN.CONSTANT;
			}
			else
			{
				p_eToken = TOKEN.ID;
			}
			return strString;
		}

		/// <summary>
		/// Rewrites a bracketed name as a double-quoted one, so [my col] comes back as "my col"
		/// with the quotes, typed as ID. The closing ] is consumed. If input ends first, the text
		/// read so far is wrapped in quotes.
		/// </summary>
		internal string ParseBrackets( bool p_bDelimitedIdentifiers, out TOKEN p_eToken )
		{
			// We ignore "p_bDelimitedIdentifiers" because we know 
			// that brackets is just delimited ID's not constants
			NextToken();//skip past [
			BeginLexeme();
			string strString = null;
			while( true )
			{
				if ( ParseToken.tokEOS == CurrentToken || ParseToken.tokRBRACK == CurrentToken )
				{	
					strString="\"" + EndLexeme() + "\"";
					NextToken();//skip past ]
					break;
				}
				NextToken();
			}			
			p_eToken = TOKEN.ID;
			return strString;
		}
		
		/// <summary>
		/// Takes a letter followed by letters, digits or underscores. Input that does not start
		/// with a letter gives an empty string and the cursor does not move.
		/// </summary>
		internal string Variable()
		{
			BeginLexeme();
			if( ParseToken.tokLETTER == CurrentToken )
			{	//Ending on CurrentToken is never ~LETTER, ~DIGIT, ~USCORE
				do
				{
					NextToken();
				} while ( CurrentToken==ParseToken.tokLETTER||CurrentToken==ParseToken.tokDIGIT||CurrentToken==ParseToken.tokUSCORE);				
			}

			return EndLexeme();
		}
		
		internal string Identifier()
		{
			BeginLexeme();
			ParseToken eToken = CurrentToken;
			// The first character may be a letter, %, $, # or _, while later characters may be
			// letters, digits, @, $, #, _ or &. So "%ID" is read whole, but "a%b" stops after "a".
			// Any other first character gives an empty string.
			if(ParseToken.tokLETTER == eToken || ParseToken.tokPERCENT == eToken || ParseToken.tokDOLLAR == eToken || ParseToken.tokPOUND == eToken || ParseToken.tokUSCORE == eToken )
			{
				bool bDone = false;
				do
				{
					switch( NextToken() )
					{
					
					case ParseToken.tokLETTER:
					case ParseToken.tokDIGIT:		
					case ParseToken.tokATSIGN:
					case ParseToken.tokDOLLAR:			
					case ParseToken.tokPOUND:
					case ParseToken.tokUSCORE:
					case ParseToken.tokAMPER:
						break;
					default:
						bDone = true;
						break;
					}
				} while ( !bDone );
				
				return EndLexeme();
			}
			return EndLexeme();
		}
		internal string checkForNotPredicates()
		{
			// The result runs from the lexeme start set by an earlier call to the cursor, extended
			// by one character when that character is =, <, >, [, ] or !. For example, with the
			// lexeme begun at ! in "!=" and the cursor on =, the result is "!=".
			if( !IsWhitespace(CurrentToken) )
			{
				switch( CurrentToken )
				{
					case ParseToken.tokEQUAL:
					case ParseToken.tokLESS:
					case ParseToken.tokGREAT:
					case ParseToken.tokLBRACK:
					case ParseToken.tokRBRACK:
					case ParseToken.tokEXCLA:
					{
						NextToken();
						return EndLexeme();
					}
				}
			}
			return EndLexeme();
		}



	}
}
