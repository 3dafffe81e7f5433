using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Collections;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Lexing.Implementation;
using ActiproSoftware.Text.RegularExpressions;

namespace RobotStudio.Services.Rapid.Language
{
	/// <summary>
	/// A lexer for Rapid
	/// </summary>
	public class RapidLexer : MergableLexerBase
	{
		#region Constructors
		/// <summary>
		/// Holds a single programmatic state; every token is produced from it, and
		/// GetNextToken(reader) always lexes in state 0.
		/// </summary>
		private LexicalStateCollection _lexicalStates;
		/// <summary>
		/// Keys are stored upper case and lookups upper-case the word first, so keyword matching
		/// ignores case.
		/// </summary>
		private Dictionary<string, int> _keywords = new Dictionary<string,int>();

		/// <summary>
		/// Initializes a new instance of the RapidLexer class.
		/// </summary>
		public RapidLexer() : base()
		{
			this._lexicalStates = new LexicalStateCollection(this);
			this._lexicalStates.Add(new ProgrammaticLexicalState(1, "Default"));
			this.DefaultLexicalStateCore = _lexicalStates[0];

			// Several keywords deliberately share an id (53 for the module attributes, 72 for TRUE
			// and FALSE), so the parser sees each group as one token kind; ids are not unique per
			// word.
			_keywords.Add("MODULE",    20);
			_keywords.Add("ENDMODULE", 21);
			_keywords.Add("FUNC",      22);
			_keywords.Add("ENDFUNC",   23);
			_keywords.Add("PROC",      24);
			_keywords.Add("ENDPROC",   25);
			_keywords.Add("TRAP",      26);
			_keywords.Add("ENDTRAP",   27);
			_keywords.Add("CASE",      28);
			_keywords.Add("CONNECT",   29);
			_keywords.Add("DEFAULT",   30);
			_keywords.Add("DO",        31);
			_keywords.Add("ELSE",      32);
			_keywords.Add("ELSEIF",    33);
			_keywords.Add("ENDIF",     35);
			_keywords.Add("ENDFOR",    34);
			_keywords.Add("ENDTEST",   36);
			_keywords.Add("ENDWHILE",  37);
			_keywords.Add("EXIT",      38);
			_keywords.Add("FOR",       39);
			_keywords.Add("FROM",      40);
			_keywords.Add("IF",        41);
			_keywords.Add("RETRY",     42);
			_keywords.Add("STEP",      43);
			_keywords.Add("TEST",      44);
			_keywords.Add("THEN",      45);
			_keywords.Add("TO",        46);
			_keywords.Add("TRYNEXT",   47);
			_keywords.Add("WHILE",     48);
			_keywords.Add("WITH",      49);
			_keywords.Add("GOTO",      50);
			_keywords.Add("RETURN",    51);
			_keywords.Add("RAISE",     52);
			_keywords.Add("ALIAS",     54);
			_keywords.Add("RECORD",    55);
			_keywords.Add("ENDRECORD", 56);
			_keywords.Add("LOCAL",     57);
			_keywords.Add("TASK",      58);
			_keywords.Add("PERS",      59);
			_keywords.Add("VAR",       60);
			_keywords.Add("CONST",     61);
			_keywords.Add("BACKWARD",  62);
			_keywords.Add("ERROR",     63);
			_keywords.Add("INOUT",     64);
			_keywords.Add("UNDO",      65);
			_keywords.Add("NOSTEPIN",  53);
			_keywords.Add("NOVIEW",    53);
			_keywords.Add("READONLY",  53);
			_keywords.Add("SYSMODULE", 53);
			_keywords.Add("VIEWONLY",  53);
			_keywords.Add("DIV", 66);
			_keywords.Add("MOD", 67);
			_keywords.Add("AND", 68);
			_keywords.Add("OR",  70);
			_keywords.Add("XOR", 69);
			_keywords.Add("NOT", 71);
			_keywords.Add("TRUE",  72);
			_keywords.Add("FALSE", 72);
		}
		#endregion


		#region GetAllLexicalStateTransitions
		/// <summary>
		/// Returns the lexical state transitions.
		/// </summary>
		/// <returns>An IEnumerable.</returns>
		public override System.Collections.Generic.IEnumerable<ILexicalStateTransition> GetAllLexicalStateTransitions()
		{
			return this._lexicalStates.GetAllLexicalStateTransitions();
		}
		#endregion

        /// <summary>
        /// Convenience overload that lexes in the default state and returns only the token id.
        /// </summary>
        public int GetNextToken(ITextBufferReader reader)
        {
            return GetNextToken(reader, this._lexicalStates[0]).LexerData.TokenId;
        }

        #region GetNextToken
        /// <summary>
        /// Reads the next token from the specified text reader.
        /// </summary>
        /// <param name="reader">The ITextBufferReader to read from.</param>
        /// <param name="lexicalState">The current lexical state.</param>
        /// <returns>A LexerResult.</returns>
        public override MergableLexerResult GetNextToken(ITextBufferReader reader, ILexicalState lexicalState)
        {
            int nextToken = 0;
            // A '\r' is consumed and the following character is lexed instead, so a CRLF pair
            // yields a single newline token.
            char ch = reader.Read();
            if (ch == '\r')
            {
                ch = reader.Read();
            }
            if (char.IsLetter(ch))
            {
                nextToken = ParseIdentifierOrKeyword(reader, ch);
            }
            else if ((ch != '\n') && (char.IsWhiteSpace(ch)))
            {
                // Peeks rather than reads so a run of blanks stops before a '\n'; newlines stay
                // separate tokens with id 3.
                while (reader.Peek() != '\n' && char.IsWhiteSpace(reader.Peek()))
                {
                    reader.Read();
                }
                nextToken = 2;
            }
            else
            {
                switch (ch)
                {
                    case ',':
                        nextToken = 9;
                        break;
                    case '(':
                        nextToken = 13;
                        break;
                    case ')':
                        nextToken = 14;
                        break;
                    case '[':
                        nextToken = 17;
                        break;
                    case ']':
                        nextToken = 18;
                        break;
                    case ';':
                        nextToken = 10;
                        break;
                    case '\n':
                        nextToken = 3;
                        break;
                    case ':':
                        nextToken = 6;
                        // ":=" is folded into one assignment token; a lone ':' keeps id 6.
                        if (reader.Peek() == '=')
                        {
                            reader.Read();
                            nextToken = 4;
                        }
                        break;
                    case '{':
                        nextToken = 15;
                        break;
                    case '}':
                        nextToken = 16;
                        break;
                    case '/':
                        nextToken = 122;
                        break;
                    case '!':
                        ParseComment(reader);
                        nextToken = 150;
                        break;
                    case '=':
                        nextToken = 124;
                        break;
                    case '<':
                        // Placeholders such as "<EXP>" are tried first; only when that fails is
                        // '<' taken as a comparison, optionally extended by '>' or '='.
                        if (TryParsePlaceHolder(reader, out nextToken))
                        {
                            break;
                        }
                        nextToken = 124;
                        if (reader.Peek() == '>' || reader.Peek() == '=')
                        {
                            reader.Read();
                        }
                        break;
                    case '>':
                        nextToken = 124;
                        if (reader.Peek() == '=')
                        {
                            reader.Read();
                        }
                        break;
                    case '?':
                        nextToken = 7;
                        break;
                    case '\\':
                        nextToken = 8;
                        break;
                    // The dot is a number only when a digit follows, so ".5" is a number and "a.b"
                    // gives a dot token.
                    case '.':	// A real number is allowed to start with a '.' !!
                        char dotNext = reader.Peek();
                        if ((dotNext >= '0') && (dotNext <= '9'))
                        {
                            nextToken = ParseNumber(reader, ch);
                            break;
                        }
                        else
                        {
                            nextToken = 11;
                            break;
                        }
                    case '|':
                        nextToken = 12;
                        break;
                    case '%':
                        // Peek(1) and Peek(2) are checked, not Peek(), so this tests the two
                        // characters after the next one; ParseHeader relies on that same offset
                        // convention.
                        if (reader.Peek(1) == '%' && reader.Peek(2) == '%')
                        {
                            nextToken = ParseHeader(reader);
                        }
                        else
                        {
                            nextToken = 19;
                        }
                        break;
                    case '+':
                    case '-':
                        nextToken = 121;
                        break;
                    case '*':
                        nextToken = 123;
                        break;
                    case '"':
                        ParseString(reader);
                        nextToken = 160;
                        break;
                    // Characters with no rule leave nextToken at 0, which produces NoMatch below.
                    default:
                        if ((ch >= '0') && (ch <= '9'))
                        {
                            nextToken = ParseNumber(reader, ch);
                            break;
                        }
                        break;
                }
            }
            // Id 0 means nothing was recognised; the character read is pushed back so the
            // framework can deal with it.
            if (nextToken != 0)
                return new MergableLexerResult(MatchType.ExactMatch, new LexicalStateTokenData(lexicalState, nextToken));
            else
            {
                reader.ReadReverse();
                return MergableLexerResult.NoMatch;
            }
        }
        #endregion

        #region ParseHeader
        /// <summary>
        /// Parses special RobotStudio header
		/// Buffer is situated after a % character, which has been determined to be start of header
		/// Eats input until a %%% or EOF is detected
        /// </summary>
        /// <param name="reader">The ITextBufferReader to read from.</param>
        /// <returns>the token id for a header</returns>
        private int ParseHeader(ITextBufferReader reader)
        {
			reader.Read();
			reader.Read();

            // Loops until the three characters after the current position are all '%' or the input
            // ends; the three reads below then consume that closing run.
            while (!reader.IsAtEnd && (reader.Peek(1) != '%' || reader.Peek(2) != '%' || reader.Peek(3) != '%'))
            {
                reader.Read();   
            }
			reader.Read();
			reader.Read();
			reader.Read();
            return 141;
        }
        #endregion

		#region ParseString
		/// <summary>
		/// Parses a string.
		/// </summary>
		/// <param name="reader">The ITextBufferReader to read from.</param>
		private void ParseString(ITextBufferReader reader)
		{
			while (!reader.IsAtEnd)
			{
				char ch = reader.Read();
				if (ch == '\n')
				{
					// An unclosed string ends before the line break.
					reader.ReadReverse();
					break;
				}
				if (ch == '"')
				{
					// A quote followed by another '"' is not the end: that quote is consumed
					// and the scan goes on.
					if (reader.Peek() != '"')
						break;
					reader.Read();
				}
			}
		}
		#endregion

		#region ParsePlaceHolder
		/// <summary>
		/// Parses a placeholder
		/// </summary>
		/// <param name="reader">The ITextBufferReader to read from.</param>
		/// <param name="tokenId">Output token type</param>
		/// <returns>If parsing was succesfull</returns>
		private bool TryParsePlaceHolder(ITextBufferReader reader, out int tokenId)
		{
			tokenId = 0;
            const int checkLen = 4;

            // If '>' sits three positions ahead, only a two-letter body fits, and "ID" is the only
            // two-letter placeholder.
            if (reader.Peek(checkLen - 1) == '>')
            {
                if (reader.Peek(1) == 'I' && reader.Peek(2) == 'D') // Must be "<ID>"
                {
                    tokenId = 108;
                    reader.ReadThrough('>');
                    return true;
                }
                else
                {
                    return false;
                }
			}

            if (reader.Peek(checkLen) != '>')
                return false;

			// Reads the three characters after '<' without moving the reader, so a failed match
			// leaves the input untouched.
			switch (reader.GetSubstring(reader.Offset, checkLen - 1).ToUpperInvariant())
			{
                case "ALT":
                    tokenId = 101;
                    break;
                case "ARG":
					tokenId = 102;
					break;
				case "CSE":
					tokenId = 103;
					break;
				case "DDN":
					tokenId = 104;
					break;
                case "DIM":
                    tokenId = 105;
                    break;
				case "EIT":
					tokenId = 106;
					break;
				case "EXP":
					tokenId = 107;
					break;
				case "PAR":
					tokenId = 109;
					break;
				case "RDN":
					tokenId = 110;
					break;
				case "SMT":
					tokenId = 111;
					break;
				case "TDN":
					tokenId = 112;
					break;
				case "VAR":
					tokenId = 113;
					break;
				default:
					return false;
			}
			
			reader.ReadThrough('>');

			return true;
		}
		#endregion
        
        #region ParseNumber
        /// <summary>
        /// Parses a number.
        /// </summary>
        /// <param name="reader">The ITextBufferReader to read from.</param>
        /// <param name="ch">The first numeric character already read.</param>
        private int ParseNumber(ITextBufferReader reader, char ch)
        {
			// A leading '0' followed by x, b or o (either case) starts a based literal, which then
			// takes only digits valid for that base, e.g. "0x1F" or "0b101".
			if (ch == '0')
			{
				char next = reader.Peek();
				if (next == 'x' || next == 'X')
				{
					reader.Read();
					while (IsHexNumberChar(reader.Peek()))
					{
						reader.Read();
					}
					return 1;
				}
				else if (next == 'b' || next == 'B')
				{
					reader.Read();
					while (IsBinaryNumberChar(reader.Peek()))
					{
						reader.Read();
					}
					return 1;
				}
				else if (next == 'o' || next == 'O')
				{	
					reader.Read();
					while (IsOctalNumberChar(reader.Peek()))
					{
						reader.Read();
					}
					return 1;
				}
			}

			// Decimal numbers absorb digits, dots and exponent letters with no check on their
			// order, so "1.2.3" lexes as one number.
			while (IsNumberChar(reader.Peek()))
			{
				char c = reader.Read();

				// A sign is accepted only right after an exponent letter, e.g. "1E-3"; anywhere
				// else '+' or '-' ends the number.
				if (c == 'E' || c == 'e')
				{
					if (reader.Peek() == '-' || reader.Peek() == '+')
					{
						reader.Read();
					}
				}
			}
			return 1;
        }
		#endregion
        
        #region IsNumberChar


        /// <summary>
		/// Indicates whether the character can be part of a number.
		/// </summary>
		/// <param name="c">The char to test.</param>
		/// <returns>true if the char is part of a number; otherwise, false.</returns>
		private bool IsNumberChar(char c)
		{
			return (((c >= '0') && (c <= '9')) || c == '.' || c == 'E' || c == 'e');
		}
        #endregion
        
		#region IsHexNumberChar
		/// <summary>
		/// Indicates whether the character can be part of a number.
		/// </summary>
		/// <param name="c">The char to test.</param>
		/// <returns>true if the char is part of a number; otherwise, false.</returns>
		private bool IsHexNumberChar(char c)
		{
			return (((c >= '0') && (c <= '9')) || 
				    ((c >= 'A') && (c <= 'F')) ||  
				    ((c >= 'a') && (c <= 'f')));
		}
		#endregion

		#region IsBinaryNumberChar
		/// <summary>
		/// Indicates whether the character can be part of a number.
		/// </summary>
		/// <param name="c">The char to test.</param>
		/// <returns>true if the char is part of a number; otherwise, false.</returns>
		private bool IsBinaryNumberChar(char c)
		{
			return (c == '1' || c == '0');
		}
		#endregion

		#region IsOctalNumberChar
		/// <summary>
		/// Indicates whether the character can be part of a number.
		/// </summary>
		/// <param name="c">The char to test.</param>
		/// <returns>true if the char is part of a number; otherwise, false.</returns>
		private bool IsOctalNumberChar(char c)
		{
			return (c >= '0' && c <= '7');
		}
		#endregion
        
        #region ParseComment
        /// <summary>
        /// Parses a comment.
        /// </summary>
        /// <param name="reader">The ITextBufferReader to read from.</param>
        private void ParseComment(ITextBufferReader reader)
        {
            // Stops before '\n' so the line end is still returned as its own newline token after
            // the comment.
            while (!reader.IsAtEnd && reader.Peek() != '\n')
            {
                reader.Read();   
            }
        }
        #endregion
        
		#region ParseIdentifierOrKeyword
		/// <summary>
		/// Parses an identifier or keyword.
		/// </summary>
		/// <param name="reader">The ITextBufferReader to read from.</param>
		/// <param name="ch">The first letter of the word already read.</param>
		private int ParseIdentifierOrKeyword(ITextBufferReader reader, char ch)
		{
			// The first letter was already read by the caller, so the word starts one position
			// back.
			int startOffset = reader.Offset - 1;

			while (!reader.IsAtEnd)
			{
				char c = reader.Read();
                if (!IsRapidIdentifierChar(c))
				{
					// The non-identifier character that ended the scan is pushed back so it is
					// lexed as the next token.
					reader.ReadReverse();
                    break;
                }
			}

			// Always true here, because the caller only calls this after char.IsLetter.
			if (char.IsLetter(ch))
			{
				// Check to see if it's a keyword...
				int id;
				string word = reader.GetSubstring(startOffset, reader.Offset - startOffset);
				word = word.ToUpperInvariant();
				// Any word that is not a keyword is given the identifier id 130.
				if (!_keywords.TryGetValue(word, out id))
                    return 130;

                return id;
			}
			else // variable
            {
                return 130;
            }
		}
		#endregion

        #region IsVariableChar
        /// <summary>
        /// Indicates whether the character can be part of an identifier.
        /// </summary>
        /// <param name="ch2">The char to test.</param>
		private bool IsRapidIdentifierChar(char ch2)
		{
			return (char.IsLetterOrDigit(ch2) || ch2 == '_');
        }
		#endregion
	}
}
