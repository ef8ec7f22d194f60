/*
 * Checks IsCompatibilityMode: 3.7.2 turns it on, while 3.8 and 3.10.2 do not, so versions compare
 * by number and not as text. The flag forces it on for a known version, but never for a null one.
 */
using System;
using Xunit;

namespace Core.Tests.CMake
{
    public class CMakeErrorEventArgsTests
    {
        [Fact]
        public void CompatibilityModeComparesVersionsByNumber()
        {
            var error = new Exception("failed");

            Assert.False(new CMakeErrorEventArgs(error, "3.10.2", false).IsCompatibilityMode);
            Assert.False(new CMakeErrorEventArgs(error, "3.8", false).IsCompatibilityMode);
            Assert.True(new CMakeErrorEventArgs(error, "3.7.2", false).IsCompatibilityMode);
            Assert.True(new CMakeErrorEventArgs(error, "3.12", true).IsCompatibilityMode);
            Assert.False(new CMakeErrorEventArgs(error, null, true).IsCompatibilityMode);
        }
    }
}
