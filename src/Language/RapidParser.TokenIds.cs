namespace RobotStudio.Services.Rapid.Language
{
    public partial class RapidParser
    {
        /// <summary>
        /// Lexer token ids (RapidLexer) that the controller text updater looks for.
        /// </summary>
        public static class TokenIds
        {
            public const int WhiteSpace = 2;
            public const int NewLine = 3;
            // The statement/declaration terminator ';'.
            public const int LList = 10;
        }
    }
}
