/*
 * Checks the clang analyzer flags that CodeAnalyzerSettings.AppendTo adds after the existing
 * arguments. Each selected checker and each extra argument goes behind its own -Xanalyzer, and
 * text output is requested last whenever the settings are enabled.
 */
using CppEngine;
using Xunit;

namespace Core.Tests.Build
{
    public class CodeAnalyzerSettingsTests
    {
        [Fact]
        public void EnabledAnalyzersArePassedToTheAnalyzerWithTextOutput()
        {
            var settings = new CodeAnalyzerSettings { Enabled = true, SelectedAnalyzers = new[] { "core", "unix" }, ExtraArguments = new[] { "-analyzer-max-loop=4" } };
            Assert.True(settings.Valid);
            Assert.Equal(new[] { "-c", "-Xanalyzer", "-analyzer-checker=core", "-Xanalyzer", "-analyzer-checker=unix",
                "-Xanalyzer", "-analyzer-max-loop=4", "-Xanalyzer", "-analyzer-output=text" }, settings.AppendTo(new[] { "-c" }));

            // Without analyzers the settings are not valid, yet enabled ones still ask for text output.
            var none = new CodeAnalyzerSettings { Enabled = true };
            Assert.False(none.Valid);
            Assert.Equal(new[] { "-Xanalyzer", "-analyzer-output=text" }, none.AppendTo(new string[0]));

            var flags = new[] { "-c" };
            settings.Enabled = false;
            // When the settings are disabled, AppendTo returns the very array it was given rather
            // than a copy.
            Assert.Same(flags, settings.AppendTo(flags));
        }
    }
}
