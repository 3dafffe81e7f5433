/*
 * Checks how RapidUrl splits a slash-separated path into parts, derives task, module and parent
 * URLs from it, and compares, hashes and prefix-matches URLs. It also checks how
 * RapidLanguageUtils judges identifiers, characters and strings, and which identifier length limit
 * applies for a controller version. Each name case runs three ways: with no connection, with a
 * null connection, and with a connection that reports version 5.7. Under that connection the limit
 * drops from 32 to 16.
 */
using System;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using Xunit;

namespace Rapid.Tests
{
    // RAPID URLs and name rules.
    public class NamesTests
    {
        [Fact]
        public void RapidUrl_PartsLevelsAndEquality()
        {
            // Parts drops the leading slash, so this URL has four parts: the task is at index 1
            // and the module at index 2.
            var url = new RapidUrl("/RAPID/T_ROB1/Module1/reg1");
            Assert.Equal(new[] { "RAPID", "T_ROB1", "Module1", "reg1" }, url.Parts);
            Assert.True(url.IsValidRapidUrl);
            Assert.Equal("T_ROB1", url.TaskName);
            Assert.Equal("Module1", url.ModuleName);
            Assert.Equal("/RAPID/T_ROB1", url.GetTaskUrl());
            Assert.Equal("/RAPID/T_ROB1/Module1", url.GetModuleUrl());
            Assert.Equal("/RAPID/T_ROB1/Module1", url.GetParentUrl());
            // SubUrl keeps the first n parts, so 2 gives RAPID and T_ROB1. A count past the end,
            // such as 9 of 4, gives back a URL equal to the whole.
            Assert.Equal("/RAPID/T_ROB1", url.SubUrl(2).Url);
            Assert.Equal(url, url.SubUrl(9));
            Assert.Equal("/RAPID/T_ROB1/Module1/reg1/x", url.Append("x").Url);
            // The parts constructor joins its arguments with a leading slash before each one.
            Assert.Equal("/RAPID/T_ROB1/Module1", new RapidUrl("RAPID", "T_ROB1", "Module1").Url);

            // Task-level and top-level URLs, and a URL outside RAPID.
            var task = new RapidUrl("/RAPID/T_ROB1");
            Assert.Null(task.ModuleName);
            Assert.Null(task.GetModuleUrl());
            // A task URL's parent is /RAPID, and /RAPID is its own parent rather than null.
            Assert.Equal("/RAPID", task.GetParentUrl());
            Assert.Equal("/RAPID", new RapidUrl("/RAPID").GetParentUrl());
            Assert.Null(new RapidUrl("/RAPID").GetTaskUrl());
            // A path under CFG is not a valid RAPID URL, so no task or module URL is derived from
            // it.
            var other = new RapidUrl("/CFG/T_ROB1/M");
            Assert.False(other.IsValidRapidUrl);
            Assert.Null(other.GetTaskUrl());
            Assert.Null(other.GetModuleUrl());

            // Equality, hashing and ordering ignore case; the raw strings are compared.
            var lower = new RapidUrl("/rapid/t_rob1/MODULE1/REG1");
            Assert.True(url.Equals(lower));
            Assert.True(url.Equals((object)lower));
            Assert.Equal(url.GetHashCode(), lower.GetHashCode());
            Assert.Equal(0, url.CompareTo(lower));
            Assert.False(url.Equals(new RapidUrl("RAPID/T_ROB1/Module1/reg1")));
            // Ordering is by string: Module1/reg1 sorts before Module2 because the two first
            // differ at '1' against '2'.
            Assert.True(url.CompareTo(new RapidUrl("/RAPID/T_ROB1/Module2")) < 0);

            // A prefix is a whole number of parts, compared ignoring case.
            Assert.True(url.StartsWith("/rapid/T_ROB1"));
            // /RAPID/T_ROB is a string prefix but ends inside the part T_ROB1, so it fails. The
            // task URL does not start with its longer child either.
            Assert.False(url.StartsWith("/RAPID/T_ROB"));
            Assert.False(task.StartsWith(url));
        }

        /// <summary>
        /// Lengths 16, 17, 32 and 33 bracket both limits. A leading digit, the empty string and a
        /// lower-case reserved word fail under either limit.
        /// </summary>
        [Theory]
        [InlineData("abcdefghijklmnop", true, true)]        // 16
        [InlineData("abcdefghijklmnopq", true, false)]      // 17
        [InlineData("abcdefghijklmnopqrstuvwxyzabcdef", true, false)]   // 32
        [InlineData("abcdefghijklmnopqrstuvwxyzabcdefg", false, false)] // 33
        [InlineData("1reg", false, false)]
        [InlineData("", false, false)]
        [InlineData("endproc", false, false)]
        public void ValidRapidName_LengthCharactersAndReservedWords(string name, bool valid32, bool valid16)
        {
            Assert.Equal(valid32, RapidLanguageUtils.IsValidRapidName(name));
            Assert.Equal(valid32, RapidLanguageUtils.IsValidRapidName((RobControllerConnection)null, name));
            // A new Guid gives each connection its own system name.
            using (var rw5 = new RobControllerConnection("sys-" + Guid.NewGuid(), new Version(5, 7)))
                Assert.Equal(valid16, RapidLanguageUtils.IsValidRapidName(rw5, name));
        }

        [Fact]
        public void LanguageUtils_WordsCharactersStringsAndVersions()
        {
            Assert.True(RapidLanguageUtils.IsReservedWord("ENDMODULE"));
            Assert.True(RapidLanguageUtils.IsReservedWord("xor"));
            Assert.False(RapidLanguageUtils.IsReservedWord("MoveL"));

            Assert.True(RapidLanguageUtils.IsValidRapidCharacter('_'));
            Assert.True(RapidLanguageUtils.IsValidRapidCharacter('é'));
            Assert.False(RapidLanguageUtils.IsValidRapidCharacter('-'));
            // The string overload is true when some character is valid: "-a" passes through 'a',
            // while "-+" has no valid character.
            Assert.False(RapidLanguageUtils.IsValidRapidCharacter("-+"));
            Assert.True(RapidLanguageUtils.IsValidRapidCharacter("-a"));

            // Latin-1 letters such as ü, ß and ÿ pass, while € and the Japanese characters fail.
            Assert.True(RapidLanguageUtils.IsValidRapidString("Grüße, \"x\" ÿ!"));
            Assert.False(RapidLanguageUtils.IsValidRapidString("5 €"));
            Assert.False(RapidLanguageUtils.IsValidRapidString("日本"));

            // The limit is 16 for 5.7 and 32 from 5.8 on, including 6.0 and 6.14. A null
            // connection also gets 32.
            Assert.Equal(16, RapidLanguageUtils.GetMaxRapidIdentifierLength(5, 7));
            Assert.Equal(32, RapidLanguageUtils.GetMaxRapidIdentifierLength(5, 8));
            Assert.Equal(32, RapidLanguageUtils.GetMaxRapidIdentifierLength(6, 0));
            Assert.Equal(32, RapidLanguageUtils.GetMaxRapidIdentifierLength((RobControllerConnection)null));
            using (var rw6 = new RobControllerConnection("sys-" + Guid.NewGuid(), new Version(6, 14)))
                Assert.Equal(32, RapidLanguageUtils.GetMaxRapidIdentifierLength(rw6));
        }
    }
}
