/*
 * Checks ModifiedEnvirionment parsing and merging. One test shows that a project value written as
 * ${GREETING} expands against the toolchain value when a real shell runs with the merged
 * environment. The other shows how the pipe-separated single-string form treats a setup-file entry
 * and an item without a value.
 */
using System.Collections.Generic;
using ZalmeZa.Commands;
using Xunit;

namespace Core.Tests.Commands
{
    public class ModifiedEnvirionmentTests
    {
        [Fact]
        public void CommandSeesToolchainValueExtendedByProjectEnvironment()
        {
            // Items are separated by '|'. This gives GREETING and LANG as toolchain values.
            var toolchain = ModifiedEnvirionment.FromSingleString("GREETING=from-toolchain|LANG=C");
            var project = ModifiedEnvirionment.FromSingleString("GREETING=${GREETING}:from-project");
            // Merging with true lets the project's ${GREETING} pick up the toolchain value, so the
            // shell prints "from-toolchain:from-project".
            var merged = ModifiedEnvirionment.Merge(toolchain, project, true);

            var runner = new ProcessRunner("/bin/sh", "-c \"echo $GREETING\"", null, merged);
            List<string> output = runner.GetResult(true, true);

            Assert.Equal(new[] { "from-toolchain:from-project" }, output);
        }

        [Fact]
        public void SingleStringKeepsSetupFilesAndReportsItemsWithoutValue()
        {
            ModifiedEnvirionment env;
            // "</opt/sdk/env.sh" becomes a setup file, "broken" has no '=' and makes the result
            // false, and "B=x=y" keeps everything after its first '=' as the value.
            bool valid = ModifiedEnvirionment.TestConversionFromSingleString("A=1|</opt/sdk/env.sh|broken|B=x=y", out env);

            Assert.False(valid);
            // Even though the string is invalid, the valid items are still returned in env.
            Assert.Equal(new[] { "A=1", "B=x=y" }, env.ToStringArray());
            Assert.Equal(new[] { "/opt/sdk/env.sh" }, env.EnvironmentSetupFiles);
        }
    }
}
