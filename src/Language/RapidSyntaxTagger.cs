/*
 * Classifies RAPID lexer tokens for syntax colouring. RapidTokenId fixes the integer id of each
 * token kind and groups keywords and placeholders into contiguous id ranges,
 * RapidClassificationTypeProvider creates one shared classification per colour category, and
 * RapidTokenTagger maps each token's id to one of them. Ids outside every tested group fall back
 * to Default, so punctuation, symbol operators, whitespace and headers share it. Because the range
 * checks use private bounds, a new keyword or placeholder id only gets its colour if it lies
 * within those bounds.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Tagging.Implementation;

namespace RobotStudio.Services.Rapid.Language
{
  /// <summary>
  /// Defines the constant values for RAPID lexer token descriptors.
  /// </summary>
  public class RapidTokenId
  {
    /// <summary>
    /// Zero falls into no group and classifies as Default.
    /// </summary>
    public const int Invalid = 0;
    public const int NumLiteral = 1;
    public const int Whitespace = 2;
    public const int LineTerminator = 3;
    public const int Assignment = 4;
    public const int Colon = 6;
    public const int QuestionMark = 7;
    public const int BackSlash = 8;
    public const int Comma = 9;
    public const int SemiColon = 10;
    public const int Dot = 11;
    public const int Pipe = 12;
    public const int OpenParenthesis = 13;
    public const int CloseParenthesis = 14;
    public const int OpenCurlyBrace = 15;
    public const int CloseCurlyBrace = 16;
    public const int OpenSquareBrace = 17;
    public const int CloseSquareBrace = 18;
    public const int LateBinding = 19;
    /// <summary>
    /// Lower bound of the reserved-word range; with _lastKeyword it covers ids 20 through 72, which
    /// takes in the word operators and BoolLiteral as well as keywords.
    /// </summary>
    private const int _firstKeyword = 20;
    public const int KeywordModuleStart = 20;
    public const int KeywordModuleEnd = 21;
    public const int KeywordFunctionStart = 22;
    public const int KeywordFunctionEnd = 23;
    public const int KeywordProcedureStart = 24;
    public const int KeywordProcedureEnd = 25;
    public const int KeywordTrapStart = 26;
    public const int KeywordTrapEnd = 27;
    public const int KeywordCase = 28;
    public const int KeywordConnect = 29;
    public const int KeywordDefault = 30;
    public const int KeywordDo = 31;
    public const int KeywordElse = 32;
    public const int KeywordElseIf = 33;
    public const int KeywordEndFor = 34;
    public const int KeywordEndIf = 35;
    public const int KeywordEndTest = 36;
    public const int KeywordEndWhile = 37;
    public const int KeywordExit = 38;
    public const int KeywordFor = 39;
    public const int KeywordFrom = 40;
    public const int KeywordIf = 41;
    public const int KeywordRetry = 42;
    public const int KeywordStep = 43;
    public const int KeywordTest = 44;
    public const int KeywordThen = 45;
    public const int KeywordTo = 46;
    public const int KeywordTryNext = 47;
    public const int KeywordWhile = 48;
    public const int KeywordWith = 49;
    public const int KeywordGoto = 50;
    public const int KeywordReturn = 51;
    public const int KeywordRaise = 52;
    public const int KeywordModuleAttribute = 53;
    public const int KeywordAlias = 54;
    public const int KeywordRecordStart = 55;
    public const int KeywordRecordEnd = 56;
    public const int KeywordLocal = 57;
    public const int KeywordTask = 58;
    public const int KeywordPers = 59;
    public const int KeywordVar = 60;
    public const int KeywordConst = 61;
    public const int KeywordBackward = 62;
    public const int KeywordError = 63;
    public const int KeywordInOut = 64;
    public const int KeywordUndo = 65;
    /// <summary>
    /// Word operators sit inside the keyword range, so they colour as reserved words, unlike the
    /// symbol operators from 121 up.
    /// </summary>
    public const int OperatorDiv = 66;
    public const int OperatorMod = 67;
    public const int OperatorAnd = 68;
    public const int OperatorXor = 69;
    public const int OperatorOr = 70;
    public const int OperatorNot = 71;
    /// <summary>
    /// BoolLiteral is the last id in the keyword range and so colours as a reserved word, not as a
    /// number.
    /// </summary>
    public const int BoolLiteral = 72;
    /// <summary>
    /// Must equal the highest id meant to colour as a reserved word; an id added above it without
    /// moving this bound falls to Default.
    /// </summary>
    private const int _lastKeyword = 72;
    /// <summary>
    /// Placeholder ids run from 101 to 113; the gap after 72 keeps them clear of the keyword range.
    /// </summary>
    private const int _firstPlaceholder = 101;
    public const int PlaceholderAlt = 101;
    public const int PlaceholderArg = 102;
    public const int PlaceholderCse = 103;
    public const int PlaceholderDdn = 104;
    public const int PlaceholderDim = 105;
    public const int PlaceholderEit = 106;
    public const int PlaceholderExp = 107;
    public const int PlaceholderId = 108;
    public const int PlaceholderPar = 109;
    public const int PlaceholderRdn = 110;
    public const int PlaceholderSmt = 111;
    public const int PlaceholderTdn = 112;
    public const int PlaceholderVar = 113;
    private const int _lastPlaceholder = 113;
    /// <summary>
    /// Ids 121 to 124 and Header lie outside every tested group and classify as Default;
    /// Identifier, Comment and StringLiteral have their own single-id tests.
    /// </summary>
    public const int OperatorAddop = 121;
    public const int OperatorSlash = 122;
    public const int Asterisk = 123;
    public const int OperatorRelop = 124;
    public const int Identifier = 130;
    public const int Header = 141;
    public const int Comment = 150;
    public const int StringLiteral = 160;

    public static bool IsCommentClassificationType(int id)
    {
      return id == RapidTokenId.Comment;
    }

    public static bool IsIdentifierClassificationType(int id)
    {
      return id == RapidTokenId.Identifier;
    }

    public static bool IsLateBindingClassificationType(int id)
    {
      return id == RapidTokenId.LateBinding;
    }

    public static bool IsNumberClassificationType(int id)
    {
      return id == RapidTokenId.NumLiteral;
    }

    /// <summary>
    /// Inclusive range test, e.g. 101 and 113 are placeholders, while 100 and 114 are not.
    /// </summary>
    public static bool IsPlaceholderClassificationType(int id)
    {
      return (id >= RapidTokenId._firstPlaceholder) && (id <= RapidTokenId._lastPlaceholder);
    }

    /// <summary>
    /// Inclusive test over 20 to 72, e.g. KeywordModuleStart and BoolLiteral pass, while
    /// LateBinding at 19 does not.
    /// </summary>
    public static bool IsReservedWordClassificationType(int id)
    {
      return (id >= RapidTokenId._firstKeyword) && (id <= RapidTokenId._lastKeyword);
    }

    public static bool IsStringClassificationType(int id)
    {
      return id == RapidTokenId.StringLiteral;
    }
  }

  /// <summary>
  /// Holds one classification instance per category, created once in the static constructor so
  /// every caller gets the same objects.
  /// </summary>
  public static class RapidClassificationTypeProvider
  {
    static RapidClassificationTypeProvider()
    {
      RapidClassificationTypeProvider.Default = new ClassificationType("Default");
      RapidClassificationTypeProvider.Comment = new ClassificationType("Comment");
      RapidClassificationTypeProvider.InstalledIdentifier = new ClassificationType("InstalledIdentifier");
      // The string passed in is the classification key, which differs here from the property name
      // OtherIdentifier.
      RapidClassificationTypeProvider.OtherIdentifier = new ClassificationType("Identifier");
      RapidClassificationTypeProvider.LateBinding = new ClassificationType("LateBinding");
      RapidClassificationTypeProvider.Number = new ClassificationType("Number");
      RapidClassificationTypeProvider.Placeholder = new ClassificationType("Placeholder");
      RapidClassificationTypeProvider.ReservedWord = new ClassificationType("ReservedWord");
      RapidClassificationTypeProvider.StringLiteral = new ClassificationType("StringLiteral");
      RapidClassificationTypeProvider.Warning = new ClassificationType("Warning");
    }

    public static IClassificationType Default { get; private set; }
    public static IClassificationType Comment { get; private set; }
    public static IClassificationType InstalledIdentifier { get; private set; }
    public static IClassificationType OtherIdentifier { get; private set; }
    public static IClassificationType LateBinding { get; private set; }
    public static IClassificationType Number { get; private set; }
    public static IClassificationType Placeholder { get; private set; }
    public static IClassificationType ReservedWord { get; private set; }
    public static IClassificationType StringLiteral { get; private set; }
    public static IClassificationType Warning { get; private set; }
  }

  /// <summary>
  /// Supplies a classification for each token of the document through the TokenTagger base.
  /// </summary>
  public class RapidTokenTagger : TokenTagger
  {
    public RapidTokenTagger(ICodeDocument document) : base(document) { }

    /// <summary>
    /// The first matching test wins, but the groups share no ids, so the order changes no result;
    /// e.g. id 41, KeywordIf, fails the first five tests and returns ReservedWord.
    /// </summary>
    public override IClassificationType ClassifyToken(IToken token)
    {
      int tokenId = token.Id;

      if (RapidTokenId.IsNumberClassificationType(tokenId))
        return RapidClassificationTypeProvider.Number;
      else if (RapidTokenId.IsCommentClassificationType(tokenId))
        return RapidClassificationTypeProvider.Comment;
      else if (RapidTokenId.IsIdentifierClassificationType(tokenId))
        return RapidClassificationTypeProvider.OtherIdentifier;
      else if (RapidTokenId.IsLateBindingClassificationType(tokenId))
        return RapidClassificationTypeProvider.LateBinding;
      else if (RapidTokenId.IsPlaceholderClassificationType(tokenId))
        return RapidClassificationTypeProvider.Placeholder;
      else if (RapidTokenId.IsReservedWordClassificationType(tokenId))
        return RapidClassificationTypeProvider.ReservedWord;
      else if (RapidTokenId.IsStringClassificationType(tokenId))
        return RapidClassificationTypeProvider.StringLiteral;

      // Anything unmatched, such as Whitespace, Comma or Header, gets Default.
      return RapidClassificationTypeProvider.Default;
    }
  }
}
