/*
 * Checks whether text is acceptable as a RAPID identifier or string. An identifier must not be a
 * reserved word and must match a pattern of a letter followed by letters, digits or underscores,
 * with a length limit of 16 or 32 taken from the controller's RobotWare version. A string is valid
 * when it survives a round trip through ISO-8859-1. Identifier matching ignores case and is
 * culture-invariant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace RobotStudio.Services.Rapid.Language
{
    public static class RapidLanguageUtils
    {
        /// <summary>
        /// Anchored at both ends, so the total length is 1 leading character plus up to 15 more, 16
        /// in all. The pattern below differs only in its bound of 31.
        /// </summary>
        static Regex _regexRAPIDSymbol16 = new Regex("^[A-Z\u00c0-\u00d6\u00d8-\u00de\u00df\u00ff][A-Z\u00c0-\u00d6\u00d8-\u00de\u00df\u00ff0-9_]{0,15}$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static Regex _regexRAPIDSymbol32 = new Regex("^[A-Z\u00c0-\u00d6\u00d8-\u00de\u00df\u00ff][A-Z\u00c0-\u00d6\u00d8-\u00de\u00df\u00ff0-9_]{0,31}$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Not anchored: a match succeeds when any single character of the input is in the class,
        /// so "#a" matches because of the a.
        /// </summary>
        static Regex _regexRAPIDSymbolAllChars = new Regex("[A-Z\u00c0-\u00d6\u00d8-\u00de\u00df\u00ff0-9_]", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static bool IsValidRapidName(string name)
        {
            // With no controller given, the 32-character limit applies.
            return IsValidRapidName(name, true);
        }

        public static bool IsValidRapidName(RobotStudio.Services.RobApi.RobControllerConnection conn, string name)
        {
            // Any controller limit above 16 selects the 32-character pattern.
            return IsValidRapidName(name, GetMaxRapidIdentifierLength(conn) > 16);
        }

        private static bool IsValidRapidName(string name, bool allowLongIdentifiers)
        {
            if (String.IsNullOrEmpty(name)) return false;

            // Runs before the pattern and ignores case, so "If" or "while" are rejected even
            // though they fit the pattern.
            if (_reservedWords.Contains(name)) return false;

            var regexToUse = allowLongIdentifiers ? _regexRAPIDSymbol32 : _regexRAPIDSymbol16;
            return regexToUse.Match(name).Success;
        }

        public static bool IsValidRapidCharacter(char character)
        {
            return _regexRAPIDSymbolAllChars.Match(character.ToString()).Success;
        }
        public static bool IsValidRapidCharacter(string characterStr)
        {
            return _regexRAPIDSymbolAllChars.Match(characterStr).Success;
        }

        public static int GetMaxRapidIdentifierLength(int majorRWVersion, int minorRWVersion)
        {
            // Traced: 6.0 gives 32, 5.8 gives 32 and 5.7 gives 16; the minor test does not depend
            // on the major, so 4.9 also gives 32.
            if (majorRWVersion > 5 || minorRWVersion >= 8)
            {
                return 32;
            }
            return 16;
        }

        public static int GetMaxRapidIdentifierLength(RobotStudio.Services.RobApi.RobControllerConnection conn)
        {
            // A null connection gets the longer limit, as the parameterless IsValidRapidName does.
            if (conn == null) return 32;
            var ver = conn.ControllerInfo.RobotWareVersion;

            return GetMaxRapidIdentifierLength(ver.Major, ver.Minor);
        }

        /// <summary>
        /// Uses OrdinalIgnoreCase, so lookups match any casing; TRUE and FALSE are listed twice and
        /// the set keeps one copy of each.
        /// </summary>
        static HashSet<string> _reservedWords = new HashSet<string>(new string[] {
            "ALIAS",
            "AND",
            "BACKWARD",
            "CASE",
            "CONNECT",
            "CONST",
            "DEFAULT",
            "DIV",
            "DO",
            "ELSE",
            "ELSEIF",
            "ENDFOR",
            "ENDFUNC",
            "ENDIF",
            "ENDMODULE",
            "ENDPROC",
            "ENDRECORD",
            "ENDTEST",
            "ENDTRAP",
            "ENDWHILE",
            "ERROR",
            "EXIT",
            "FALSE",
            "FOR",
            "FROM",
            "FUNC",
            "GOTO",
            "IF",
            "INOUT",
            "LOCAL",
            "MOD",
            "MODULE",
            "NOSTEPIN",
            "NOT",
            "NOVIEW",
            "OR",
            "PERS",
            "PROC",
            "RAISE",
            "READONLY",
            "RECORD",
            "RETRY",
            "RETURN",
            "STEP",
            "SYSMODULE",
            "TEST",
            "THEN",
            "TO",
            "TRAP",
            "TRUE",
            "TRYNEXT",
            "VAR",
            "VIEWONLY",
            "WHILE",
            "WITH",
            "XOR",
            "TRUE",
            "FALSE"
        }, StringComparer.OrdinalIgnoreCase);

        public static System.Text.Encoding IsoLatin1Encoding { get; private set; }

        static RapidLanguageUtils()
        {
            IsoLatin1Encoding = System.Text.Encoding.GetEncoding("iso-8859-1");
        }

        public static bool IsReservedWord(string text)
        {
            return _reservedWords.Contains(text);
        }

        /// <summary>
        /// Characters outside ISO-8859-1 are replaced when encoding, so the decoded text differs
        /// and the result is false: "é" passes, "€" fails.
        /// </summary>
        public static bool IsValidRapidString(string rapidSentence)
        {
            var bytes = IsoLatin1Encoding.GetBytes(rapidSentence);
            var roundTrip = IsoLatin1Encoding.GetString(bytes);
            return rapidSentence.Equals(roundTrip);
        }
    }
}
