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
			_keywords.Add("MODULE",    RapidTokenId.KeywordModuleStart);
			_keywords.Add("ENDMODULE", RapidTokenId.KeywordModuleEnd);
			_keywords.Add("FUNC",      RapidTokenId.KeywordFunctionStart);
			_keywords.Add("ENDFUNC",   RapidTokenId.KeywordFunctionEnd);
			_keywords.Add("PROC",      RapidTokenId.KeywordProcedureStart);
			_keywords.Add("ENDPROC",   RapidTokenId.KeywordProcedureEnd);
			_keywords.Add("TRAP",      RapidTokenId.KeywordTrapStart);
			_keywords.Add("ENDTRAP",   RapidTokenId.KeywordTrapEnd);
			_keywords.Add("CASE",      RapidTokenId.KeywordCase);
			_keywords.Add("CONNECT",   RapidTokenId.KeywordConnect);
			_keywords.Add("DEFAULT",   RapidTokenId.KeywordDefault);
			_keywords.Add("DO",        RapidTokenId.KeywordDo);
			_keywords.Add("ELSE",      RapidTokenId.KeywordElse);
			_keywords.Add("ELSEIF",    RapidTokenId.KeywordElseIf);
			_keywords.Add("ENDIF",     RapidTokenId.KeywordEndIf);
			_keywords.Add("ENDFOR",    RapidTokenId.KeywordEndFor);
			_keywords.Add("ENDTEST",   RapidTokenId.KeywordEndTest);
			_keywords.Add("ENDWHILE",  RapidTokenId.KeywordEndWhile);
			_keywords.Add("EXIT",      RapidTokenId.KeywordExit);
			_keywords.Add("FOR",       RapidTokenId.KeywordFor);
			_keywords.Add("FROM",      RapidTokenId.KeywordFrom);
			_keywords.Add("IF",        RapidTokenId.KeywordIf);
			_keywords.Add("RETRY",     RapidTokenId.KeywordRetry);
			_keywords.Add("STEP",      RapidTokenId.KeywordStep);
			_keywords.Add("TEST",      RapidTokenId.KeywordTest);
			_keywords.Add("THEN",      RapidTokenId.KeywordThen);
			_keywords.Add("TO",        RapidTokenId.KeywordTo);
			_keywords.Add("TRYNEXT",   RapidTokenId.KeywordTryNext);
			_keywords.Add("WHILE",     RapidTokenId.KeywordWhile);
			_keywords.Add("WITH",      RapidTokenId.KeywordWith);
			_keywords.Add("GOTO",      RapidTokenId.KeywordGoto);
			_keywords.Add("RETURN",    RapidTokenId.KeywordReturn);
			_keywords.Add("RAISE",     RapidTokenId.KeywordRaise);
			_keywords.Add("ALIAS",     RapidTokenId.KeywordAlias);
			_keywords.Add("RECORD",    RapidTokenId.KeywordRecordStart);
			_keywords.Add("ENDRECORD", RapidTokenId.KeywordRecordEnd);
			_keywords.Add("LOCAL",     RapidTokenId.KeywordLocal);
			_keywords.Add("TASK",      RapidTokenId.KeywordTask);
			_keywords.Add("PERS",      RapidTokenId.KeywordPers);
			_keywords.Add("VAR",       RapidTokenId.KeywordVar);
			_keywords.Add("CONST",     RapidTokenId.KeywordConst);
			_keywords.Add("BACKWARD",  RapidTokenId.KeywordBackward);
			_keywords.Add("ERROR",     RapidTokenId.KeywordError);
			_keywords.Add("INOUT",     RapidTokenId.KeywordInOut);
			_keywords.Add("UNDO",      RapidTokenId.KeywordUndo);
			_keywords.Add("NOSTEPIN",  RapidTokenId.KeywordModuleAttribute);
			_keywords.Add("NOVIEW",    RapidTokenId.KeywordModuleAttribute);
			_keywords.Add("READONLY",  RapidTokenId.KeywordModuleAttribute);
			_keywords.Add("SYSMODULE", RapidTokenId.KeywordModuleAttribute);
			_keywords.Add("VIEWONLY",  RapidTokenId.KeywordModuleAttribute);
			_keywords.Add("DIV", RapidTokenId.OperatorDiv);
			_keywords.Add("MOD", RapidTokenId.OperatorMod);
			_keywords.Add("AND", RapidTokenId.OperatorAnd);
			_keywords.Add("OR",  RapidTokenId.OperatorOr);
			_keywords.Add("XOR", RapidTokenId.OperatorXor);
			_keywords.Add("NOT", RapidTokenId.OperatorNot);
			_keywords.Add("TRUE",  RapidTokenId.BoolLiteral);
			_keywords.Add("FALSE", RapidTokenId.BoolLiteral);
		}
		#endregion


		#region GetAllLexicalStateTransitions
		/// <summary>
		/// Returns the lexical state transitions.
		/// </summary>
		/// <returns>An IEnumerable.</returns>
		public override IEnumerable<ILexicalStateTransition> GetAllLexicalStateTransitions()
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
            int nextToken = RapidTokenId.Invalid;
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
                nextToken = RapidTokenId.Whitespace;
            }
            else
            {
                switch (ch)
                {
                    case ',':
                        nextToken = RapidTokenId.Comma;
                        break;
                    case '(':
                        nextToken = RapidTokenId.OpenParenthesis;
                        break;
                    case ')':
                        nextToken = RapidTokenId.CloseParenthesis;
                        break;
                    case '[':
                        nextToken = RapidTokenId.OpenSquareBrace;
                        break;
                    case ']':
                        nextToken = RapidTokenId.CloseSquareBrace;
                        break;
                    case ';':
                        nextToken = RapidTokenId.SemiColon;
                        break;
                    case '\n':
                        nextToken = RapidTokenId.LineTerminator;
                        break;
                    case ':':
                        nextToken = RapidTokenId.Colon;
                        // ":=" is folded into one assignment token; a lone ':' keeps id 6.
                        if (reader.Peek() == '=')
                        {
                            reader.Read();
                            nextToken = RapidTokenId.Assignment;
                        }
                        break;
                    case '{':
                        nextToken = RapidTokenId.OpenCurlyBrace;
                        break;
                    case '}':
                        nextToken = RapidTokenId.CloseCurlyBrace;
                        break;
                    case '/':
                        nextToken = RapidTokenId.OperatorSlash;
                        break;
                    case '!':
                        ParseComment(reader);
                        nextToken = RapidTokenId.Comment;
                        break;
                    case '=':
                        nextToken = RapidTokenId.OperatorRelop;
                        break;
                    case '<':
                        // Placeholders such as "<EXP>" are tried first; only when that fails is
                        // '<' taken as a comparison, optionally extended by '>' or '='.
                        if (TryParsePlaceHolder(reader, out nextToken))
                        {
                            break;
                        }
                        nextToken = RapidTokenId.OperatorRelop;
                        if (reader.Peek() == '>' || reader.Peek() == '=')
                        {
                            reader.Read();
                        }
                        break;
                    case '>':
                        nextToken = RapidTokenId.OperatorRelop;
                        if (reader.Peek() == '=')
                        {
                            reader.Read();
                        }
                        break;
                    case '?':
                        nextToken = RapidTokenId.QuestionMark;
                        break;
                    case '\\':
                        nextToken = RapidTokenId.BackSlash;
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
                            nextToken = RapidTokenId.Dot;
                            break;
                        }
                    case '|':
                        nextToken = RapidTokenId.Pipe;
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
                            nextToken = RapidTokenId.LateBinding;
                        }
                        break;
                    case '+':
                    case '-':
                        nextToken = RapidTokenId.OperatorAddop;
                        break;
                    case '*':
                        nextToken = RapidTokenId.Asterisk;
                        break;
                    case '"':
                        ParseString(reader);
                        nextToken = RapidTokenId.StringLiteral;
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
            if (nextToken != RapidTokenId.Invalid)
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
            return RapidTokenId.Header;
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
			tokenId = RapidTokenId.Invalid;
            const int checkLen = 4;

            // If '>' sits three positions ahead, only a two-letter body fits, and "ID" is the only
            // two-letter placeholder.
            if (reader.Peek(checkLen - 1) == '>')
            {
                if (reader.Peek(1) == 'I' && reader.Peek(2) == 'D') // Must be "<ID>"
                {
                    tokenId = RapidTokenId.PlaceholderId;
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
                    tokenId = RapidTokenId.PlaceholderAlt;
                    break;
                case "ARG":
					tokenId = RapidTokenId.PlaceholderArg;
					break;
				case "CSE":
					tokenId = RapidTokenId.PlaceholderCse;
					break;
				case "DDN":
					tokenId = RapidTokenId.PlaceholderDdn;
					break;
                case "DIM":
                    tokenId = RapidTokenId.PlaceholderDim;
                    break;
				case "EIT":
					tokenId = RapidTokenId.PlaceholderEit;
					break;
				case "EXP":
					tokenId = RapidTokenId.PlaceholderExp;
					break;
				case "PAR":
					tokenId = RapidTokenId.PlaceholderPar;
					break;
				case "RDN":
					tokenId = RapidTokenId.PlaceholderRdn;
					break;
				case "SMT":
					tokenId = RapidTokenId.PlaceholderSmt;
					break;
				case "TDN":
					tokenId = RapidTokenId.PlaceholderTdn;
					break;
				case "VAR":
					tokenId = RapidTokenId.PlaceholderVar;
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
					return RapidTokenId.NumLiteral;
				}
				else if (next == 'b' || next == 'B')
				{
					reader.Read();
					while (IsBinaryNumberChar(reader.Peek()))
					{
						reader.Read();
					}
					return RapidTokenId.NumLiteral;
				}
				else if (next == 'o' || next == 'O')
				{	
					reader.Read();
					while (IsOctalNumberChar(reader.Peek()))
					{
						reader.Read();
					}
					return RapidTokenId.NumLiteral;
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
			return RapidTokenId.NumLiteral;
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
                    return RapidTokenId.Identifier;

                return id;
			}
			else // variable
            {
                return RapidTokenId.Identifier;
            }
		}
		#endregion

        #region IsRapidIdentifierChar
        /// <summary>
        /// Indicates whether the character can be part of an identifier.
        /// </summary>
        /// <param name="c">The char to test.</param>
		private bool IsRapidIdentifierChar(char c)
		{
			return (char.IsLetterOrDigit(c) || c == '_');
        }
		#endregion
	}
}
