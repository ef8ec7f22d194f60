/*
 * Combines a loaded test framework definition with the platform section chosen for one toolchain,
 * and turns that section's include directories and macros into build settings. CreateTestPlatform
 * builds the section on a fresh object by merging Common first and the toolchain-specific section
 * after it, so the specific section's single-valued settings win. The two GetExpanded methods read
 * Platform and expand variables from both the caller's dictionary and the Variables field.
 */
using System.Collections.Generic;
using System.Linq;
using VisualGDB.TestEngine;
using System.Xml.Serialization;
using BSPEngine;

public class TestFrameworkInfo
{
    public TestFrameworkDefinition Definition;
    public Dictionary<string, string> Variables;
    public TestFrameworkDefinition.TestPlatform Platform;
    public string ProjectFolder;
    public string TargetName;
    /// <summary>
    /// The folder the framework definition was loaded from (as HostHelpers.LoadTestFramework
    /// reports it): the framework's sources, which the build uploads to the target.
    /// </summary>
    public string Subproject;

    /// <summary>
    /// Passes the raw, unexpanded strings, and reads Platform without a null check, so Platform
    /// must be set before calling.
    /// </summary>
    public ToolFlags CreateToolFlags()
    {
        return new ToolFlags()
        {
            IncludeDirectories = Platform.AdditionalIncludeDirs,
            PreprocessorMacros = Platform.AdditionalPreprocessorMacros,
        };
    }

    public IEnumerable<string> GetExpandedIncludeDirs(Dictionary<string, string> a)
    {
        // Returns null rather than an empty sequence when Platform or its list is missing. Select
        // is lazy, so expansion happens on enumeration, using the dictionaries as they are at that
        // moment.
        return Platform?.AdditionalIncludeDirs?.Select(x => VariableHelper.ExpandVariables(x, a, Variables));
    }

    public IEnumerable<PreprocessorMacro> GetExpandedPreprocessorMacros(Dictionary<string, string> a)
    {
        // Each entry is expanded first and then parsed as an "A=B" macro definition.
        return Platform?.AdditionalPreprocessorMacros?.Select(x => PreprocessorMacro.FromAEqualsBForm(VariableHelper.ExpandVariables(x, a, Variables), false));
    }

    /// <summary>
    /// Returns null when the definition or the section for the toolchain is missing. Toolchain
    /// types other than Embedded, AndroidApp, AndroidTool, Linux and Windows throw
    /// ArgumentException.
    /// </summary>
    public static TestFrameworkDefinition.TestPlatform CreateTestPlatform(TestFrameworkDefinition b, ToolchainType a)
    {
        if (b == null)
            return null;

        if (a == ToolchainType.Embedded)
        {
            if (b.Embedded == null)
                return null;

            var t = new TestFrameworkDefinition.EmbeddedTestPlatform();
            t.MergeWith(b.Common);
            t.MergeWith(b.Embedded);
            return t;
        }
        else if ((a == ToolchainType.AndroidApp) || (a == ToolchainType.AndroidTool))
        {
            // AndroidTool uses the AndroidCommandLine section.
            var ae = a == ToolchainType.AndroidApp ? b.AndroidApp : b.AndroidCommandLine;
            if (ae == null)
                return null;
            var am = new TestFrameworkDefinition.AndroidTestPlatform();
            am.MergeWith(b.Common);
            // The Linux section is layered between Common and the Android section, so Android
            // values still override it.
            if (ae.InheritsFromLinux)
                am.MergeWith(b.Linux);
            am.MergeWith(ae);
            return am;
        }
        else
        {
            var ap = new TestFrameworkDefinition.TestPlatform();
            TestFrameworkDefinition.TestPlatform bb;
            if (a == ToolchainType.Linux)
                bb = b.Linux;
            else if (a == ToolchainType.Windows)
                bb = b.Windows;
            else
                throw new System.ArgumentException("Unsupported test project type");
            if (bb == null)
                return null;
            ap.MergeWith(b.Common);
            ap.MergeWith(bb);
            return ap;
        }
    }
}
