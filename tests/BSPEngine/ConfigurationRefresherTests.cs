/*
 * Checks how framework configuration files and the frameworks CMake file are generated, using a
 * scratch folder under the temp path. Each test builds its input, either as EFP XML loaded through
 * XmlTools or as objects, and calls the generator. It then compares the files written, line by
 * line. The folder name gets a new GUID for each instance of the class, and Dispose deletes that
 * folder recursively after the test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BSPEngine;
using Xunit;

namespace Core.Tests.BSPEngine
{
    public class ConfigurationRefresherTests : IDisposable
    {
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "cfgtest-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(_Dir, true);

        [Fact]
        public void FrameworkFragmentsAndFilesAreGeneratedIntoTheProject()
        {
            Directory.CreateDirectory(_Dir);
            string efp = Path.Combine(_Dir, "EFP.xml");
            File.WriteAllText(efp, @"<?xml version=""1.0""?>
<EmbeddedFrameworkPackage xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Frameworks>
    <EmbeddedFramework>
      <ID>com.example.rtos</ID>
      <GeneratedConfigurationFragments>
        <GeneratedConfigurationFile>
          <Name>handlers</Name>
          <Contents>
            <Fragment xsi:type=""BasicFragment""><Lines><string>void $$com.example.rtos.prefix$$_a(void);</string><string>void $$com.example.rtos.prefix$$_b(void);</string></Lines></Fragment>
          </Contents>
        </GeneratedConfigurationFile>
        <GeneratedConfigurationFile>
          <Name>unused</Name>
          <Condition xsi:type=""Equals""><Expression>$$com.example.rtos.debug$$</Expression><ExpectedValue>1</ExpectedValue></Condition>
          <Contents><Fragment xsi:type=""BasicFragment""><Lines><string>never</string></Lines></Fragment></Contents>
        </GeneratedConfigurationFile>
      </GeneratedConfigurationFragments>
    </EmbeddedFramework>
    <EmbeddedFramework>
      <ID>com.example.config</ID>
      <GeneratedConfigurationFiles>
        <GeneratedConfigurationFile>
          <Name>inc/config.h</Name>
          <UndefinedVariableValue>0</UndefinedVariableValue>
          <Contents>
            <Fragment xsi:type=""MergeableFragment""><InputName>handlers</InputName></Fragment>
            <Fragment xsi:type=""MergeableFragment""><InputName>unused</InputName></Fragment>
            <Fragment xsi:type=""FormattedFragment"">
              <ExtraVariables>
                <IntermediateVariableAssignment xsi:type=""CounterVariable""><Variable>COUNT</Variable><FragmentID>handlers</FragmentID></IntermediateVariableAssignment>
              </ExtraVariables>
              <Lines>
                <AdvancedFormattedLine><Format>#define HANDLERS $$COUNT$$</Format></AdvancedFormattedLine>
                <AdvancedFormattedLine><Format>#define MCU ""$$SYS:MCU_ID$$"" $$NOWHERE$$</Format></AdvancedFormattedLine>
              </Lines>
            </Fragment>
          </Contents>
        </GeneratedConfigurationFile>
      </GeneratedConfigurationFiles>
    </EmbeddedFramework>
  </Frameworks>
</EmbeddedFrameworkPackage>");
            var package = XmlTools.LoadObject<EmbeddedFrameworkPackage>(efp);

            // The first dictionary supplies SYS:MCU_ID and the second holds the framework
            // parameters, keyed by their full dotted names; both feed the $$...$$ substitutions.
            var written = ConfigurationRefresher.GenerateConfigurationFiles(_Dir, package.Frameworks,
                new Dictionary<string, string> { ["SYS:MCU_ID"] = "EX1" },
                new Dictionary<string, string> { ["com.example.rtos.prefix"] = "irq", ["com.example.rtos.debug"] = "0" });

            string header = Path.Combine(_Dir, "inc", "config.h");
            // The test expects only the header to be reported as written: the handlers and unused
            // entries declared under GeneratedConfigurationFragments do not become files of their
            // own.
            Assert.Equal(new[] { header }, written);
            // The expected lines come out as follows. The two handlers lines appear with the
            // prefix replaced by irq. Nothing comes from unused, whose condition wants debug 1 but
            // gets 0. COUNT counts the two handlers lines, giving 2. SYS:MCU_ID gives EX1, and the
            // undefined NOWHERE takes the file's UndefinedVariableValue of 0.
            Assert.Equal(new[] { "void irq_a(void);", "void irq_b(void);", "#define HANDLERS 2", "#define MCU \"EX1\" 0" }, File.ReadAllLines(header));
        }

        [Fact]
        public void FormattedLineConditionsSeeFrameworkParametersBesideExtraVariables()
        {
            var fragment = new GeneratedConfigurationFile.Fragment.FormattedFragment
            {
                ExtraVariables = new GeneratedConfigurationFile.Fragment.FormattedFragment.IntermediateVariableAssignment[]
                {
                    new GeneratedConfigurationFile.Fragment.FormattedFragment.IntermediateVariableAssignment.FormattedVariable { Variable = "SIZE", InputVariables = new[] { "com.example.size" } },
                },
                Lines = new[]
                {
                    new GeneratedConfigurationFile.Fragment.FormattedFragment.AdvancedFormattedLine { Format = "#define SIZE $$SIZE$$" },
                    new GeneratedConfigurationFile.Fragment.FormattedFragment.AdvancedFormattedLine { Format = "#define DEBUG 1", Condition = new Condition.Equals { Expression = "$$com.example.debug$$", ExpectedValue = "1" } },
                },
            };
            var framework = new EmbeddedFramework { ID = "com.example", GeneratedConfigurationFiles = new[] { new GeneratedConfigurationFile { Name = "config.h", Contents = new GeneratedConfigurationFile.Fragment[] { fragment } } } };

            ConfigurationRefresher.GenerateConfigurationFiles(_Dir, new[] { framework }, new Dictionary<string, string>(),
                new Dictionary<string, string> { ["com.example.size"] = "64", ["com.example.debug"] = "1" });

            // SIZE is an extra variable formatted from com.example.size, giving 64. The DEBUG
            // line's condition reads com.example.debug straight from the framework parameters, so
            // both lines are expected.
            Assert.Equal(new[] { "#define SIZE 64", "#define DEBUG 1" }, File.ReadAllLines(Path.Combine(_Dir, "config.h")));
        }

        [Fact]
        public void APackageOfTwoFrameworksIsIncludedOnceByTheFrameworksCMakeFile()
        {
            // The packages are found under the local data folder, where the CMake file is written too.
            string oldData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string pkg = Path.Combine(_Dir, "VisualGDB", "EmbeddedEFPs", "pkg");
            Directory.CreateDirectory(pkg);
            File.WriteAllText(Path.Combine(pkg, "EFP.xml"), @"<?xml version=""1.0""?>
<EmbeddedFrameworkPackage>
  <Frameworks>
    <EmbeddedFramework><ID>com.example.a</ID></EmbeddedFramework>
    <EmbeddedFramework><ID>com.example.b</ID></EmbeddedFramework>
  </Frameworks>
</EmbeddedFrameworkPackage>");
            // Environment variables are process-wide, so the old value is saved above and restored
            // in finally. Pointing the variable at the scratch folder makes both the package
            // search and the CMake output land there.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _Dir);
            try
            {
                // WriteFrameworksCmakeFile is a non-public instance method, so it is reached by
                // reflection on a comparer created with both flags false, and the comparer is
                // disposed right after.
                using (var comparer = new BspPriorityComparer(false, false))
                    typeof(BspPriorityComparer).GetMethod("WriteFrameworksCmakeFile", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(comparer, null);
                string text = File.ReadAllText(Path.Combine(_Dir, "VisualGDB", BspPriorityComparer.FrameworksCmakeFileName));
                // Both frameworks live in the same package folder, so its framework.cmake must be
                // included by exactly one line, not once per framework.
                Assert.Single(text.Split('\n'), l => l.Contains("pkg/framework.cmake"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldData);
            }
        }
    }
}
