/*
 * Loads a ConfigurationFileTemplate from XML and checks that each regex field is built from its
 * element's text, matches as written, and is saved back as the same text.
 */
using BSPEngine;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class ConfigurationFileTemplateTests
    {
        [Fact]
        public void TemplateRegexesComeFromTheirElementTextAndGoBackAsIt()
        {
            var xml = @"<ConfigurationFileTemplate>
  <TargetFileName>board_conf.h</TargetFileName>
  <PropertyClasses>
    <ConfigurationFilePropertyClass>
      <NormalRegex>^#define (\w+)\s+(.*)$</NormalRegex>
      <NameIndex>1</NameIndex>
      <ValueIndex>2</ValueIndex>
    </ConfigurationFilePropertyClass>
  </PropertyClasses>
  <InsertionPointRegex>^/\* Options \*/$</InsertionPointRegex>
</ConfigurationFileTemplate>";

            var template = XmlTools.LoadObjectFromString<ConfigurationFileTemplate>(xml);
            var cls = template.PropertyClasses[0];
            // \s+ absorbs the run of spaces, and NameIndex and ValueIndex pick groups 1 and 2.
            var match = cls.NormalRegex.Regex.Match("#define USE_ASSERT   1");
            Assert.Equal("USE_ASSERT", match.Groups[cls.NameIndex].Value);
            Assert.Equal("1", match.Groups[cls.ValueIndex].Value);
            // A regex element that is absent from the XML leaves its field null.
            Assert.Null(cls.UndefRegex);
            // The escaped \* makes the insertion-point pattern match literal asterisks.
            Assert.Matches(template.InsertionPointRegex.Regex, "/* Options */");

            Assert.Contains(@"<NormalRegex>^#define (\w+)\s+(.*)$</NormalRegex>", XmlTools.SaveObjectToString(template));
        }
    }
}
