/*
 * Checks that CLanguageStandard.Apply puts its compiler option in front of CFLAGS or CXXFLAGS,
 * depending on CPP, and leaves the other fields of ToolFlags alone.
 */
using BSPEngine;
using VisualGDB.Wizard.Windows;
using Xunit;

namespace Core.Tests.Projects
{
    public class CLanguageStandardTests
    {
        [Fact]
        public void StandardOptionGoesFirstIntoTheFlagsOfItsLanguage()
        {
            var flags = new ToolFlags { CFLAGS = "-O2", CXXFLAGS = "-fno-rtti", IncludeDirectories = new[] { "inc" } };
            new CLanguageStandard { Name = "C11", CompilerOption = "-std=c11", CPP = false }.Apply(ref flags);
            Assert.Equal("-std=c11 -O2", flags.CFLAGS);
            Assert.Equal("-fno-rtti", flags.CXXFLAGS);
            Assert.Equal(new[] { "inc" }, flags.IncludeDirectories);

            // CPP is not set here, yet the option lands in CXXFLAGS, so a new CLanguageStandard
            // targets C++ unless CPP is set to false.
            new CLanguageStandard { Name = "C++17", CompilerOption = "-std=c++17" }.Apply(ref flags);
            Assert.Equal("-std=c++17 -fno-rtti", flags.CXXFLAGS);

            // A standard without an option leaves the flags as they are.
            var before = flags;
            new CLanguageStandard { Name = "Default" }.Apply(ref flags);
            // Assert.Same passes only if flags still refers to the very object it held before the
            // call.
            Assert.Same(before, flags);
        }
    }
}
