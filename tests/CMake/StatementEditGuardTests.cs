/*
 * Checks when statement references and framework flags refuse edits. A reference with no Target
 * throws a plain Exception, and the one made by ToStatementReference throws
 * SharedStatementException naming the statement. A reference with Target set passes even when
 * IsShared is true.
 */
using System;
using Dravidor.PropertyEngine;
using Xunit;

namespace Core.Tests.CMake
{
    public class StatementEditGuardTests
    {
        [Fact]
        public void OnlyALocatedStatementOfItsOwnTargetMayBeEdited()
        {
            var entry = new TargetBacktraceEntry { RawFilePath = "CMakeLists.txt", LineNumber = 12, StatementName = "add_bsp_based_executable" };

            var notLocated = new StatementReference2 { IsShared = true };
            Assert.Equal("Could not locate the definition of the selected target", Assert.Throws<Exception>(() => notLocated.EnsureEditable()).Message);

            var shared = entry.ToStatementReference();
            Assert.Contains("add_bsp_based_executable statement", Assert.Throws<SharedStatementException>(() => shared.EnsureEditable()).Message);

            var own = new StatementReference2 { Target = entry, IsShared = true };
            own.EnsureEditable();
            Assert.Equal(11, entry.ZeroBasedLineNumber);
        }

        [Fact]
        public void FrameworkFoldersRefuseEdits()
        {
            // A flag left at its default allows edits, so this call returns without throwing.
            new NonEditableFlag().ThrowIfNonEditable("ignored");
            var ex = Assert.Throws<BuildFrameworkEditException>(() => new NonEditableFlag { IsNonEditable = true }.ThrowIfNonEditable("BSP"));
            // The exception carries the statement name and the flag that refused the edit.
            Assert.Equal("BSP", ex.StatementName);
            Assert.True(ex.Flag.IsNonEditable);
        }
    }
}
