using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>
    /// Semantic errors and warnings are stored as this type in RapidParseData, next to the parser's
    /// own syntax errors.
    /// </summary>
    internal class SemanticError : IParseError
    {
        #region Constructors
        public SemanticError()
        {
        }
        #endregion

        #region ClassificationType
        /// <summary>
        /// Gets/sets the classification type of this parse error.
        /// </summary>
        /// <value>An IClassificationType.</value>
        public IClassificationType ClassificationType { get; internal set; }
        #endregion

        #region Description
        /// <summary>
        /// Gets/sets the description for this parse error.
        /// </summary>
        /// <value>A string.</value>
        public string Description { get; internal set; }
        #endregion

        #region Level
        /// <summary>
        /// Gets/sets the error level.
        /// </summary>
        /// <value>A ParseErrorLevel enumeration value.</value>
        public ParseErrorLevel Level { get; internal set; }
        #endregion

        #region PositionRange
        /// <summary>
        /// Gets/sets the position range for this error.
        /// </summary>
        /// <value>A TextPositionRange.</value>
        public TextPositionRange PositionRange { get; internal set; }
        #endregion

        #region ToString
        /// <summary>
        /// Returns a string representing this parse error.
        /// </summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            return Description;
        }
        #endregion
    }
}
