/*
 * Checks that regular expressions declared in XML load with their attributes. Hint and Hint2 are
 * substrings, and one of them must appear in the line before the expression is tried at all. The
 * plain type stays case sensitive, while the Nocase type ignores case and keeps the PrimaryIndex
 * it was given.
 */
using BSPEngine;
using MeldeTia;
using Xunit;

namespace Core.Tests.Tools
{
    public class SerializableRegexTests
    {
        public class Rules
        {
            public SerializableRegex Message;
            public SerializableRegexNocaseWithIndex Location;
        }

        /// <summary>
        /// Attributes supply each rule's hints, engine choice and primary group index, and the
        /// element text is the expression itself.
        /// </summary>
        const string Xml = @"<Rules>
  <Message Hint='error' Hint2='warning' UseNativeEngine='1'>^(\w+): (error|warning): (.*)$</Message>
  <Location PrimaryIndex='2'>^file (\w+) line (\d+)$</Location>
</Rules>";

        [Fact]
        public void RulesLoadedFromXmlMatchLinesAndGiveTheirGroups()
        {
            var rules = XmlTools.LoadObjectFromString<Rules>(Xml);

            var m = rules.Message.Match("main: warning: unused x");
            Assert.True(m.Success);
            Assert.Equal("main", m.Groups[1].Value);
            Assert.Equal("unused x", m.Groups[3].Value);
            // The offset counts from the start of the line, and 'main: warning: ' is 15 characters
            // long.
            Assert.Equal(15, m.Groups[3].Offset);

            Assert.Equal(2, rules.Location.PrimaryIndex);
            // Upper-case FILE and LINE still match the lower-case pattern because this type
            // ignores case.
            Assert.Equal("42", rules.Location.Match("FILE main LINE 42").Groups[2].Value);
        }

        [Fact]
        public void HintsGateTheExpressionAndCaseMattersOnlyWithoutNocase()
        {
            var rules = XmlTools.LoadObjectFromString<Rules>(Xml);

            // No hint in the line: the expression is not run at all.
            Assert.False(rules.Message.IsMatch("main: note: see here"));
            // A null line gives a failed match with no groups rather than an exception.
            var none = rules.Message.Match(null);
            Assert.False(none.Success);
            Assert.Empty(none.Groups);
            // A hint is there but the expression does not match.
            Assert.False(rules.Message.IsMatch("an error occurred"));
            // Upper-case ERROR is rejected, whether by the hint check or by the case-sensitive
            // expression.
            Assert.False(rules.Message.IsMatch("main: ERROR: x"));
            Assert.True(rules.Message.IsMatch("main: error: x"));

            var plain = new SerializableRegex("^a+$");
            // With no hint every line passes the gate, and a plainly constructed expression is
            // case sensitive, so 'AA' fails '^a+$'.
            Assert.True(plain.HintMatches("anything"));
            Assert.False(plain.IsMatch("AA"));
        }
    }
}
