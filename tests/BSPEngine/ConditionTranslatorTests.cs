/*
 * Checks ConditionTranslator, which turns a Condition tree into a CMake if() expression (Text)
 * plus setup Lines that must run first, and rewrites placeholder paths into CMake variable
 * references. The first test runs the translation through cmake -P for three inputs and compares
 * the printed answers with the expected truth values, so it needs cmake on the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using BSPEngine;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class ConditionTranslatorTests
    {
        [Fact]
        public void ATranslatedConditionGivesCMakeTheSameAnswer()
        {
            var condition = new Condition.And
            {
                Arguments = new Condition[]
                {
                    new Condition.Equals { Expression = "$$SYS:MCU_ID$$", ExpectedValue = "stm32f407vg", IgnoreCase = true },
                    new Condition.Or
                    {
                        Arguments = new Condition[]
                        {
                            new Condition.ReferencesFramework { FrameworkID = "com.x:hal" },
                            new Condition.Not { Argument = new Condition.MatchesRegex { Expression = "$$com.x:opt$$", Regex = "^yes", IgnoreCase = true } },
                        }
                    },
                }
            };
            var translated = ConditionTranslator.Translate(condition);

            // BSP_MCU is set in upper case while the condition expects lower case, so only
            // IgnoreCase lets the Equals part hold.
            var script = new StringBuilder("cmake_policy(VERSION 3.10)\nset(BSP_MCU STM32F407VG)\n");
            // With No and no framework, ^yes fails, Not holds, and the answer is yes. With Yes and
            // no framework, the regex matches ignoring case, the Or fails, and the answer is no.
            // With Yes and the framework, ReferencesFramework holds, and the answer is yes.
            foreach (var (option, framework) in new[] { ("No", false), ("Yes", false), ("Yes", true) })
            {
                // The names follow the translator's mapping: the configuration ID com.x:opt
                // becomes BSP_CONFIGURATION_com.x__opt, while the framework ID com.x:hal becomes
                // BSP_FRAMEWORK_com.x_hal.
                script.AppendLine($"set(BSP_CONFIGURATION_com.x__opt {option})");
                script.AppendLine(framework ? "set(BSP_FRAMEWORK_com.x_hal 1)" : "unset(BSP_FRAMEWORK_com.x_hal)");
                // The setup lines are repeated in every case, so temporaries are recomputed from
                // that case's values.
                foreach (var line in translated.Lines)
                    script.AppendLine(line);
                script.AppendLine($"if({translated.Text})\nmessage(\"yes\")\nelse()\nmessage(\"no\")\nendif()");
            }

            string path = Path.Combine(Path.GetTempPath(), "ct" + Guid.NewGuid().ToString("N") + ".cmake");
            File.WriteAllText(path, script.ToString());
            try
            {
                var psi = new ProcessStartInfo("cmake", $"-P \"{path}\"") { UseShellExecute = false, RedirectStandardError = true };
                using (var cmake = Process.Start(psi))
                {
                    // message() without a mode writes to standard error, which is why that stream
                    // is the one captured.
                    string output = cmake.StandardError.ReadToEnd();
                    cmake.WaitForExit();
                    Assert.Equal(0, cmake.ExitCode);
                    Assert.Equal("yes\nno\nyes\n", output);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// $$SYS:...$$ and $(...) forms map to named CMake variables, $(ToolchainDir) maps to an
        /// environment variable, other $$id$$ map to configuration variables, and text without
        /// placeholders is unchanged.
        /// </summary>
        [Theory]
        [InlineData("$$SYS:BSP_ROOT$$/$$SYS:FAMILY_ID$$/x_$$com.x:opt$$.c", "${BSP_ROOT}/${BSP_MCU_FAMILY}/x_${BSP_CONFIGURATION_com.x__opt}.c")]
        [InlineData("$(BSP_ROOT)/ld/$$SYS:MCU_ID$$.ld", "${BSP_ROOT}/ld/${BSP_MCU}.ld")]
        [InlineData("$(ToolchainDir)/bin", "$ENV{TOOLCHAIN_ROOT}/bin")]
        [InlineData("plain/path.c", "plain/path.c")]
        public void PlaceholdersBecomeCMakeVariables(string path, string expected)
        {
            Assert.Equal(expected, ConditionTranslator.ConvertPlaceholders(path));
        }

        [Fact]
        public void CaseInsensitiveComparisonsUpperCaseBothSidesInTemporaries()
        {
            var none = ConditionTranslator.Translate(null);
            Assert.Equal("TRUE", none.Text);
            Assert.Null(none.Lines);

            // Each case-insensitive side goes into a numbered temporary in order, _tmp1 then
            // _tmp2, and only those are compared.
            var equals = ConditionTranslator.Translate(new Condition.Equals { Expression = "$$a$$", ExpectedValue = "$$b$$", IgnoreCase = true });
            Assert.Equal("\"${_tmp1}\" STREQUAL \"${_tmp2}\"", equals.Text);
            Assert.Equal(new[] { "string(TOUPPER \"${BSP_CONFIGURATION_a}\" _tmp1)", "string(TOUPPER \"${BSP_CONFIGURATION_b}\" _tmp2)" }, equals.Lines);
        }
    }
}
