/*
 * Generates an MSBuild .props file that feeds toolchain-discovered preprocessor macros and include
 * directories into Visual Studio IntelliSense. Condition objects form a small XML-serializable
 * tree whose StringForm renders MSBuild condition expressions, and DiscoveredSettings holds macro
 * and include lists with set operations and writes them as conditional ClCompile metadata updates.
 * GenerateIntelliSenseFile walks the profile's C-only, C++-only, per-option and base settings in a
 * fixed order and emits each into a single target that runs before any other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.IO;
using VisualGDB.Backend.NewToolchainEngine;
using MeldeTia.Tools;

namespace VisualGDB.Backend.Subsystems.Build.MSBuild
{
    /// <summary>
    /// Stores additional compiler and toolchain information in the XML-serializable format that can be shared between different tools inside VisualGDB.
    /// </summary>
    public class MSBuildToolchainProfile
    {
        /// <summary>
        /// XmlInclude registers every concrete subclass so that XmlSerializer can read and write
        /// Condition fields and arrays holding any of them polymorphically.
        /// </summary>
        [XmlInclude(typeof(Property))]
        [XmlInclude(typeof(Or))]
        [XmlInclude(typeof(And))]
        [XmlInclude(typeof(LanguageType))]
        public abstract class Condition
        {
            /// <summary>
            /// Returns this condition additionally restricted to C or C++ files, or the condition itself if no scoping is requested.
            /// </summary>
            public Condition MaybeScopeToLanguage(bool actuallyScope, bool isCpp)
            {
                if (!actuallyScope)
                    return this;
                // Wraps the current condition and a language check in an And, so the result holds
                // only when both the original condition and the file-language test are true.
                return 
                new And
                {
                    Conditions = new Condition[] { this, new LanguageType { IsCpp = isCpp } }
                };
            }

            /// <summary>
            /// Condition in the format that can be embedded into ItemGroup conditions for MSBuild
            /// </summary>
            public abstract string StringForm { get; }

            /// <summary>
            /// Selects which MSBuild syntax Property.StringForm uses to read the value.
            /// </summary>
            public enum PropertyScope { Global, Compiler, Toolchain }

            public class Property: Condition
            {
                public string PropertyName;
                public string Value;
                public PropertyScope Scope;

                public override string StringForm 
                {
                    get
                    {
                        // Example: PropertyName "X", Value "1" renders as '$(X)' == '1' for
                        // Global, '%(ClCompile.X)' == '1' for Compiler, and reads the item
                        // metadata of ToolchainSettingsContainer for Toolchain.
                        if (Scope == PropertyScope.Toolchain)
                            return $"'@(ToolchainSettingsContainer->Metadata('{PropertyName}'))' == '{Value}'";
                        else if (Scope == PropertyScope.Compiler)
                            return $"'%(ClCompile.{PropertyName})' == '{Value}'";
                        else
                            return $"'$({PropertyName})' == '{Value}'";
                    }
                }
            }

            public class Or : Condition
            {
                /// <summary>
                /// Child conditions; each is parenthesized when rendered.
                /// </summary>
                public Condition[] Conditions;

                public override string StringForm
                {
                    get
                    {
                        // Each child is wrapped in parentheses before joining, so nested And/Or
                        // trees keep their grouping, e.g. two children render as (a) or (b); an
                        // empty array renders as an empty string.
                        return string.Join(" or ", Conditions.Select(c => $"({c.StringForm})").ToArray());
                    }
                }
            }

            public class And : Condition
            {
                public Condition[] Conditions;

                public override string StringForm
                {
                    get
                    {
                        // Same rendering as Or but joined with "and", e.g. (a) and (b).
                        return string.Join(" and ", Conditions.Select(c => $"({c.StringForm})").ToArray());
                    }
                }
            }

            public class LanguageType : Condition
            {
                public bool IsCpp;

                public override string StringForm 
                {
                    get
                    {
                        // An explicit InputLanguage metadata value wins; only when it is empty
                        // does the extension decide, with .c treated as C and every other
                        // extension as C++.
                        if (IsCpp)
                            return "'%(ClCompile.InputLanguage)' == 'Cpp' or ('%(ClCompile.InputLanguage)' == '' and '%(ClCompile.Extension)' != '.c')";
                        else
                            return "'%(ClCompile.InputLanguage)' == 'C' or ('%(ClCompile.InputLanguage)' == '' and '%(ClCompile.Extension)' == '.c')";
                    }
                }
            }
        }

        public struct DiscoveredSettings
        {
            /// <summary>
            /// Both arrays are zero-length rather than null, so IsEmpty and the set operations work
            /// on this value; a default-constructed struct has null arrays and needs both fields
            /// assigned before use.
            /// </summary>
            public static DiscoveredSettings Empty = new DiscoveredSettings { PreprocessorMacros = new BSPEngine.PreprocessorMacro[0], RawIncludeDirectories = new string[0] };
            public BSPEngine.PreprocessorMacro[] PreprocessorMacros;
            public string[] RawIncludeDirectories;

            /// <summary>
            /// Creates a new settings collection that only contains settings found enabled in both collections
            /// </summary>
            public DiscoveredSettings Intersect(DiscoveredSettings another)
            {
                // Uses LINQ set semantics with each element type's default equality, so the result
                // keeps only items present in both lists, without duplicates, in this instance's
                // order.
                return new DiscoveredSettings
                {
                    PreprocessorMacros = PreprocessorMacros.Intersect(another.PreprocessorMacros).ToArray(),
                    RawIncludeDirectories = RawIncludeDirectories.Intersect(another.RawIncludeDirectories).ToArray(),
                };
            }

            public DiscoveredSettings Union(DiscoveredSettings another)
            {
                // Result contains this instance's distinct items followed by items from the other
                // that were not already present.
                return new DiscoveredSettings
                {
                    PreprocessorMacros = PreprocessorMacros.Union(another.PreprocessorMacros).ToArray(),
                    RawIncludeDirectories = RawIncludeDirectories.Union(another.RawIncludeDirectories).ToArray(),
                };
            }

            public bool IsEmpty
            {
                get
                {
                    // True only when neither list has entries; Write callers use this to skip
                    // emitting empty groups.
                    return PreprocessorMacros.Length == 0 && RawIncludeDirectories.Length == 0;
                }
            }

            public DiscoveredSettings Except(DiscoveredSettings another)
            {
                // Keeps this instance's distinct items that do not appear in the other collection.
                return new DiscoveredSettings
                {
                    PreprocessorMacros = PreprocessorMacros.Except(another.PreprocessorMacros).ToArray(),
                    RawIncludeDirectories = RawIncludeDirectories.Except(another.RawIncludeDirectories).ToArray(),
                };
            }

            static string SubstituteToolchainRoot(Wizard.Toolchains.ToolchainDefinition toolchain, string dir, string toolchainDir, bool isRemote)
            {
                // Remote paths are returned untouched because they refer to the remote machine and
                // cannot be resolved against a local toolchain directory.
                if (isRemote)
                    return dir;

                if (string.IsNullOrEmpty(dir))
                    return dir;

                if (!dir.StartsWith("$(ToolchainDir)"))
                {
                    if (!isRemote && toolchain?.IsCygwin == true && dir.StartsWith("/")) //Quick hack to convert /usr/include paths to Cygwin - e.g. for VxWorks 6.9
                    {
                        dir = PathHelper.NormalizeSymbolicLink(dir);
                        // If the path does not exist under the local toolchain root but starts
                        // with /usr/, the /usr prefix is dropped, e.g. /usr/include becomes
                        // $(ToolchainDir)/include; otherwise the whole path is appended to
                        // $(ToolchainDir).
                        if(!Directory.Exists(toolchainDir + dir) && dir.StartsWith("/usr/"))
                            dir = "$(ToolchainDir)" + dir.Substring(4);
                        else
                            dir = "$(ToolchainDir)" + dir;
                    }
                    else
                    {
                        try
                        {
                            // GetFullPath throws on malformed paths; the empty catch keeps the
                            // original string in that case.
                            dir = Path.GetFullPath(dir);
                        }
                        catch
                        {
                        }

                        // Both sides are normalized to forward slashes so the prefix check below
                        // compares like with like.
                        dir = dir.Replace('\\', '/');
                        toolchainDir = toolchainDir.Replace('\\', '/');
                        // Case-insensitive prefix match, e.g. toolchainDir C:/SysGCC/arm and dir
                        // C:/SysGCC/arm/include yield $(ToolchainDir)/include, making the output
                        // independent of the install location.
                        if (dir.StartsWith(toolchainDir, StringComparison.InvariantCultureIgnoreCase))
                            dir = "$(ToolchainDir)" + dir.Substring(toolchainDir.Length);
                    }
                }

                return dir;
            }

            public void Write(TextWriter sw, string indent, Condition condition, VisualGDB.Wizard.Toolchains.ToolchainDefinition toolchain, string toolchainDir, bool isRemote)
            {
                string conditionText = "";

                // A null condition applies the settings to every ClCompile item.
                if (condition != null)
                    conditionText = " Condition=\"" + condition.StringForm + "\"";

                const string separator = ";";

                // Inside a target, an ItemGroup with a ClCompile element updates metadata of the
                // existing ClCompile items rather than adding new ones.
                sw.WriteLine(indent + "<ItemGroup>");
                sw.WriteLine(indent + "\t<ClCompile" + conditionText + ">");

                // The existing metadata value is placed first and the new entries appended with
                // semicolons, so earlier definitions are kept, e.g.
                // %(ClCompile.PreprocessorDefinitions);A;B=1.
                if (PreprocessorMacros.Length != 0)
                    sw.WriteLine(indent + "\t\t<PreprocessorDefinitions>%(ClCompile.PreprocessorDefinitions)" +
                        separator + string.Join(separator, PreprocessorMacros.Select(m => m.ToString()).ToArray()) + "</PreprocessorDefinitions>");

                // Each include path passes through SubstituteToolchainRoot so local paths under
                // the toolchain become $(ToolchainDir)-relative.
                if (RawIncludeDirectories.Length != 0)
                    sw.WriteLine(indent + "\t\t<AdditionalIncludeDirectories>%(ClCompile.AdditionalIncludeDirectories)" + 
                        separator + string.Join(separator, RawIncludeDirectories.Select(d => SubstituteToolchainRoot(toolchain, d, toolchainDir, isRemote)).ToArray()) + "</AdditionalIncludeDirectories>");

                sw.WriteLine(indent + "\t</ClCompile>");
                sw.WriteLine(indent + "</ItemGroup>");
                sw.WriteLine();
            }
        }

        /// <summary>
        /// Pairs an MSBuild condition with the settings that apply only when that condition holds.
        /// </summary>
        public struct OptionContext
        {
            public Condition Condition;
            public DiscoveredSettings AddedSettings;
        }

        /// <summary>
        /// Settings that are defined for all toolchain options and all files
        /// </summary>
        public DiscoveredSettings BaseSettings;

        /// <summary>
        /// Option Context definitions that allow applying additional settings depending on toolchain settings
        /// </summary>
        public List<OptionContext> OptionContexts = new List<OptionContext>();

        /// <summary>
        /// Extra settings that are applied to C files when generating IntelliSense support
        /// </summary>
        public DiscoveredSettings ExtraPlainCSettings;

        /// <summary>
        /// Extra settings that are applied to C++ files when generating IntelliSense support
        /// </summary>
        public DiscoveredSettings ExtraCPPSettings;

        /// <summary>
        /// Relative path of the toolchain sysroot. This allows for exports that can tolerate the absolute toolchain path changes.
        /// </summary>
        public string RelativeSysrootPath;

        /// <summary>
        /// Extra command-line flags for Clang that should be included in the compile database for ClangD.
        /// </summary>
        public string[] ExtraClangFlags;

        /// <summary>
        /// Generates a file that should be added to additional Visual Studio properties to ensure proper IntelliSense for this toolchain
        /// </summary>
        public GeneratedFile GenerateIntelliSenseFile(ManagedToolchain tc, bool isRemote)
        {
            // For remote builds the toolchain directory is left empty; SubstituteToolchainRoot
            // returns remote paths unchanged, so it is not needed.
            var toolchain = tc.ComputedToolchain;
            var toolchainDir = isRemote ? "" : tc.Location;

            using (var sw = new StringWriter())
            {
                // InitialTargets makes FillIntelliSenseFromToolchain run before other targets, so
                // the ClCompile metadata is updated before IntelliSense reads it.
                sw.WriteLine("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\" InitialTargets=\"FillIntelliSenseFromToolchain\">");
                sw.WriteLine("\t<Target Name=\"FillIntelliSenseFromToolchain\">");

                // Groups are written in order C extras, C++ extras, option contexts, Clang flags,
                // then base settings; since each group appends to existing metadata, entries
                // written later appear later in the resulting lists.
                if (!ExtraPlainCSettings.IsEmpty)
                    ExtraPlainCSettings.Write(sw, "\t\t\t", new Condition.LanguageType { IsCpp = false }, toolchain, toolchainDir, isRemote);

                if (!ExtraCPPSettings.IsEmpty)
                    ExtraCPPSettings.Write(sw, "\t\t\t", new Condition.LanguageType { IsCpp = true }, toolchain, toolchainDir, isRemote);

                // OptionContexts is checked for null because XML deserialization can leave it
                // unset; contexts with no added settings produce no output.
                if (this.OptionContexts != null)
                    foreach (var it in this.OptionContexts)
                        if (!it.AddedSettings.IsEmpty)
                            it.AddedSettings.Write(sw, "\t\t\t", it.Condition, toolchain, toolchainDir, isRemote);

                // A non-null but empty array still emits an empty ExtraClangSenseOptions property.
                if (ExtraClangFlags != null)
                {
                    var sep = ";";
                    sw.WriteLine("\t\t\t<PropertyGroup>");
                    sw.WriteLine("\t\t\t\t<ExtraClangSenseOptions>" + string.Join(sep, ExtraClangFlags) + "</ExtraClangSenseOptions>");
                    sw.WriteLine("\t\t\t</PropertyGroup>");
                    sw.WriteLine();
                }

                // BaseSettings is written without an emptiness check and with no condition, so an
                // ItemGroup is always emitted and applies to every ClCompile item.
                BaseSettings.Write(sw, "\t\t\t", null, toolchain, toolchainDir, isRemote);

                sw.WriteLine("\t</Target>");
                sw.WriteLine("</Project>");

                // The output name is always IntelliSense.props, regardless of toolchain.
                return new GeneratedFile { FileName = "IntelliSense.props", Contents = sw.ToString() };
            }
        }
    }
}
