namespace RobotStudio.Services.Rapid.Language
{
    public partial class RapidParser
    {
        /// <summary>
        /// Lexer token ids (RapidLexer) that the controller text updater looks for.
        /// </summary>
        public static class TokenIds
        {
            public const int WhiteSpace = RapidTokenId.Whitespace;
            public const int NewLine = RapidTokenId.LineTerminator;
            // The statement/declaration terminator ';'.
            public const int LList = RapidTokenId.SemiColon;
        }
    }
}
