/*
 * Reads an Eclipse CDT project from the .project and .cproject XML files in one directory and
 * exposes its build configurations, toolchain options and resolved source files. The constructor
 * loads both documents and builds a CConfiguration for each cconfiguration element, logging and
 * dropping any that throw. A configuration reads its toolchain and tool options from .cproject.
 * Its ParseSourceList gathers the source entries from .cproject and passes them to the
 * project-level ParseSourceList, which walks the linked resources in .project and then expands
 * directories into single files. Path strings from both files go through TranslatePath, which
 * resolves Eclipse variables and parent references against BaseDirectory and lets FileNotFound
 * handlers supply a replacement for a missing path.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using BSPEngine.Eclipse;
using System.Text.RegularExpressions;

namespace BSPEngine.Eclipse
{

    public class EclipseProject
    {
        /// <summary>
        /// TranslatePath resolves relative paths against this directory, and the workspace_loc
        /// search starts its upward walk here.
        /// </summary>
        public readonly string BaseDirectory;
        public string CProjectFile => Path.Combine(BaseDirectory, ".cproject");

        /// <summary>
        /// Both files are required, because the constructor loads both and XmlDocument.Load throws
        /// when a file is missing.
        /// </summary>
        public static bool ExistsInDirectory(string directory) =>
            File.Exists(Path.Combine(directory, ".project")) && File.Exists(Path.Combine(directory, ".cproject"));

        private readonly IBasicLoggingService? _Logger;
        private readonly XmlDocument _Project;
        private readonly XmlDocument _CProject;
        /// <summary>
        /// Matches PARENT-n-PROJECT_LOC references, optionally wrapped in the percent-encoded brace
        /// forms. For example, "PARENT-2-PROJECT_LOC/src/a.c" gives group 2 = "2" and group 4 =
        /// "src/a.c", which TranslatePath rewrites to "../../src/a.c". The match is not anchored,
        /// so any text before PARENT- is dropped from the rewritten path.
        /// </summary>
        readonly Regex rgParentSyntax = new Regex(@"(\$%7B|)PARENT-([0-9]+)-PROJECT_LOC(|..|%7D)/(.*)");

        public readonly EclipseProject.CConfiguration[] Configurations;
        /// <summary>
        /// Holds the configurations whose Type is not Release. When all of them are Release, it
        /// falls back to the full Configurations array, so it is empty only when Configurations is
        /// empty.
        /// </summary>
        public readonly EclipseProject.CConfiguration[] NonReleaseConfigurationsIfAny;

        public EclipseProject(string directory, IBasicLoggingService? logger = null)
        {
            BaseDirectory = directory;
            _Logger = logger;
            _Project = new XmlDocument();
            _CProject = new XmlDocument();

            _Project.Load(Path.Combine(BaseDirectory, ".project"));
            _CProject.Load(CProjectFile);

            var configurations = new List<CConfiguration>();
            // Reads only the cconfiguration elements under the CDT settings storage module. A
            // configuration whose constructor throws is logged and skipped, so Configurations can
            // be shorter than the element count.
            foreach (var n in _CProject.SelectNodes("cproject/storageModule[@moduleId='org.eclipse.cdt.core.settings']/cconfiguration").OfType<XmlElement>())
            {
                try
                {
                    configurations.Add(new CConfiguration(this, n));
                }
                catch (Exception ex)
                {
                    LogException(ex, $"failed to parse a configuration in {CProjectFile}");
                }
            }
            Configurations = configurations.ToArray();
            // Example: with Debug, Release and Unknown configurations this keeps Debug and
            // Unknown. With a single Release configuration the filter leaves nothing, and the
            // fallback below restores it.
            NonReleaseConfigurationsIfAny = Configurations.Where(c => c.Type != KnownConfigurationType.Release).ToArray();
            if (NonReleaseConfigurationsIfAny.Length == 0)
            {
                NonReleaseConfigurationsIfAny = Configurations;
            }
        }

        /// <summary>
        /// Does nothing when no logger was passed in, so the errors that callers catch and report
        /// here are then lost silently.
        /// </summary>
        internal void LogException(Exception ex, string message) =>
            _Logger?.LogException(ex, message);

        /// <summary>
        /// Wraps one cconfiguration element (the outer node) and its cdtBuildSystem configuration
        /// child (the inner node). The artifact name, toolchain and source entries are read from
        /// the inner node.
        /// </summary>
        public class CConfiguration
        {
            public readonly EclipseProject Project;
            XmlElement _OuterNode, _InnerNode;
            public readonly string ID;
            public readonly KnownConfigurationType Type;
            public readonly ToolchainInfo? OptionalToolchain;

            public CConfiguration(EclipseProject eclipseProject, XmlElement n)
            {
                Project = eclipseProject;
                _OuterNode = n;
                ID = n.GetAttribute("id");
                // Lowercasing makes the check case-insensitive. Appending "." lets a trailing
                // marker match: "gnu.exe.Debug" becomes "gnu.exe.debug.", which contains
                // ".debug.". Debug is tested first, so an ID with both markers counts as Debug. An
                // ID with neither keeps the default, Unknown.
                var recognitionBuffer = ID.ToLower() + ".";
                if (recognitionBuffer.Contains(".debug."))
                {
                    Type = KnownConfigurationType.Debug;
                }
                else if (recognitionBuffer.Contains(".release."))
                {
                    Type = KnownConfigurationType.Release;
                }
                // A missing cdtBuildSystem node throws here. The EclipseProject constructor
                // catches the exception and logs it, and the configuration is left out.
                _InnerNode = _OuterNode.SelectSingleNode("storageModule[@moduleId='cdtBuildSystem']/configuration") as XmlElement
                    ?? throw new Exception($"Failed to locate the inner configuration node for the '{ID}' configuration in {eclipseProject.CProjectFile}.");
                // Only the first folderInfo/toolChain match is read. Without one,
                // OptionalToolchain stays null and every RequireTools call throws.
                var toolchainNode = _InnerNode.SelectSingleNode("folderInfo/toolChain") as XmlElement;
                if (toolchainNode != null)
                {
                    OptionalToolchain = new ToolchainInfo(this, toolchainNode);
                }
            }

            /// <summary>
            /// Empty when the attribute is absent, because XmlElement.GetAttribute returns an empty
            /// string for a missing attribute.
            /// </summary>
            public string ArtifactName => _InnerNode.GetAttribute("artifactName");
            public override string ToString() => ID;

            /// <summary>
            /// Tests each requested flag bit in a fixed order (C compiler, C++ compiler, C linker,
            /// C++ linker) and throws on the first missing tool. It returns the toolchain only when
            /// every requested tool is present.
            /// </summary>
            public ToolchainInfo RequireTools(EclipseTool tools)
            {
                if (OptionalToolchain == null)
                {
                    throw new Exception($"The '{ID}' configuration in {Project.CProjectFile} does not contain toolchain information");
                }
                if ((tools & EclipseTool.CCompiler) != 0 && OptionalToolchain.Compiler == null)
                {
                    throw new Exception($"The '{ID}' configuration in {Project.CProjectFile} does not contain C compiler settings");
                }
                if ((tools & EclipseTool.CPPCompiler) != 0 && OptionalToolchain.CPPCompiler == null)
                {
                    throw new Exception($"The '{ID}' configuration in {Project.CProjectFile} does not contain C++ compiler settings");
                }
                if ((tools & EclipseTool.CLinker) != 0 && OptionalToolchain.Linker == null)
                {
                    throw new Exception($"The '{ID}' configuration in {Project.CProjectFile} does not contain C linker settings");
                }
                if ((tools & EclipseTool.CPPLinker) != 0 && OptionalToolchain.CPPLinker == null)
                {
                    throw new Exception($"The '{ID}' configuration in {Project.CProjectFile} does not contain C++ linker settings");
                }
                return OptionalToolchain;
            }

            public List<ParsedSourceFile> ParseSourceList(EclipseProject.SourceFileFilter? pathFilter = null, bool moveLowercaseAssemblyFiles = false)
            {
                // An entry with a name becomes a SourceEntry keyed by that name; a repeated name
                // keeps the last one. An entry with only an excluding attribute becomes a prefix
                // filter. An entry with neither is ignored. Exceptions from either constructor are
                // not caught here.
                var sourceFilters = new List<SourceFilterEntry>();
                var sourceReferences = new Dictionary<string, EclipseProject.SourceEntry>();
                foreach (var e in _InnerNode.SelectNodes("sourceEntries/entry").OfType<XmlElement>())
                {
                    if (!string.IsNullOrEmpty(e.GetAttribute("name")))
                    {
                        var entry = new EclipseProject.SourceEntry(e);
                        if (entry.IsValid)
                        {
                            sourceReferences[entry.Name] = entry;
                        }
                    }
                    else if (!string.IsNullOrEmpty(e.GetAttribute("excluding")))
                    {
                        var entry = new EclipseProject.SourceFilterEntry(e);
                        if (entry.IsValid)
                        {
                            sourceFilters.Add(entry);
                        }
                    }
                }
                // The project-level pass sets RelativePath on the SourceEntry objects in this
                // dictionary in place, and uses the entries that are still unlinked to add extra
                // sources.
                var rv = Project.ParseSourceList(sourceFilters.ToArray(), sourceReferences, pathFilter);
                if (moveLowercaseAssemblyFiles)
                {
                    for (int i = 0; i < rv.Count; i++)
                    {
                        var f = rv[i];
                        // EndsWith is case-sensitive, so files already ending in ".S" are left
                        // alone. Example: "startup.s" is renamed on disk to "startup.S". If
                        // File.Move throws, nothing here catches it.
                        if (f.FullPath.EndsWith(".s"))
                        {
                            var s = f.FullPath.Substring(0, f.FullPath.Length - 2) + ".S";
                            File.Move(f.FullPath, s);
                            f.FullPath = s;
                            // ParsedSourceFile is a struct, so the changed copy has to be written
                            // back into the list to take effect.
                            rv[i] = f;
                        }
                    }
                }
                return rv;
            }

            public class OptionContainer
            {
                public readonly CConfiguration Configuration;
                protected readonly XmlElement _Node;
                public readonly string? SuperClass;
                /// <summary>
                /// Keyed by each option's superClass attribute. Options without one are not stored,
                /// and a repeated superClass keeps the last option.
                /// </summary>
                Dictionary<string, Option> _OptionsBySuperclass = new Dictionary<string, Option>();

                protected OptionContainer(EclipseProject.CConfiguration cfg, XmlElement node)
                {
                    Configuration = cfg;
                    _Node = node;
                    SuperClass = _Node.GetAttribute("superClass");
                    foreach (var n in _Node.SelectNodes("option").OfType<XmlElement>())
                    {
                        var superClass = n.GetAttribute("superClass");
                        if (!string.IsNullOrEmpty(superClass))
                        {
                            _OptionsBySuperclass[superClass] = new Option(this, n);
                        }
                    }
                }

                /// <summary>
                /// An absent option throws unless optional is true, in which case it yields an
                /// empty array. Values are read through Option.ReadAsList, so blank values and
                /// values that fail translation are dropped.
                /// </summary>
                public string[] ReadList(string superClass, PathTranslationFlags? pathTranslation = null, bool optional = false)
                {
                    if (!_OptionsBySuperclass.TryGetValue(superClass, out var option))
                    {
                        if (!optional)
                        {
                            throw new Exception($"Failed to locate the '{superClass}' option for '{Configuration.ID}' in {Configuration.Project.CProjectFile}");
                        }
                        return new string[0];
                    }
                    return option.ReadAsList(pathTranslation);
                }

                /// <summary>
                /// Reads a required list without path translation, so an absent option throws.
                /// Except also removes duplicates: ["a","b","a","c"] excluding "b" gives ["a","c"].
                /// </summary>
                public string[] ReadList(string superClass, params string[] excludedValues)
                {
                    var all = ReadList(superClass);
                    return all.Except(excludedValues).ToArray();
                }

                public string[] ReadOptionalList(string superClass, PathTranslationFlags? pathTranslation = null)
                {
                    return ReadList(superClass, pathTranslation, optional: true);
                }

                /// <summary>
                /// Returns null when the option is absent. With flags, the value goes through
                /// TranslatePath, which can also return null.
                /// </summary>
                public string? ReadOptionalValue(string superClass, PathTranslationFlags? pathTranslationFlags = null)
                {
                    if (!_OptionsBySuperclass.TryGetValue(superClass, out var option))
                    {
                        return null;
                    }
                    var val = option.DirectValue;
                    if (pathTranslationFlags.HasValue)
                    {
                        val = Configuration.Project.TranslatePath(val, pathTranslationFlags.Value);
                    }
                    return val;
                }

                /// <summary>
                /// Throws when the option is absent, or when path translation yields null, so a
                /// successful call always returns a value.
                /// </summary>
                public string ReadValue(string superClass, PathTranslationFlags? pathTranslationFlags = null)
                {
                    if (!_OptionsBySuperclass.TryGetValue(superClass, out var option))
                    {
                        throw new Exception($"Failed to locate the '{superClass}' option for '{Configuration.ID}' in {Configuration.Project.CProjectFile}");
                    }
                    var val = option.DirectValue ?? throw new Exception($"Missing value forthe '{option}' option for '{Configuration.ID}' in {Configuration.Project.CProjectFile}");
                    if (pathTranslationFlags.HasValue)
                    {
                        val = Configuration.Project.TranslatePath(val, pathTranslationFlags.Value)
                            ?? throw new Exception($"Invalid value for the '{option}' option for '{Configuration.ID}' in {Configuration.Project.CProjectFile}");
                    }
                    return val;
                }

                /// <summary>
                /// Without a cache, checks the exact path on disk. With a cache, it lists each
                /// directory's .a files once and compares names case-insensitively, so only names
                /// ending in .a can be found that way.
                /// </summary>
                static string? VerifyFile(string dir, string name, Dictionary<string, HashSet<string>>? libraryDirCache = null)
                {
                    if (libraryDirCache == null)
                    {
                        var path = Path.Combine(dir, name);
                        if (File.Exists(path))
                        {
                            return path;
                        }
                    }
                    else
                    {
                        if (!libraryDirCache.TryGetValue(dir, out var sources))
                        {
                            // The first lookup for a directory fills its cache entry. Later
                            // lookups for the same directory, even from other ResolveLibraries
                            // calls that share the cache, reuse the same set without touching the
                            // disk.
                            libraryDirCache[dir] = sources = Directory.GetFiles(dir, "*.a").Select(Path.GetFileName).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                        }
                        if (sources.Contains(name))
                        {
                            return Path.Combine(dir, name);
                        }
                    }
                    return null;
                }

                /// <summary>
                /// Turns -l style names into full paths of the first matching archive found in the
                /// library search directories. Names that no directory contains are skipped without
                /// error, so the result can be shorter than the name list.
                /// </summary>
                public List<string> ResolveLibraries(string libraryNamesOption, string libraryPathsOption, Dictionary<string, HashSet<string>>? libraryDirCache = null)
                {
                    var rv = new List<string>();
                    // With this flag, relative library directories resolve under
                    // BaseDirectory/Build. Directories that do not exist translate to null and are
                    // then dropped by ReadAsList.
                    var libraryPaths = ReadOptionalList(libraryPathsOption, PathTranslationFlags.AddExtraComponentToBaseDir);
                    foreach (var name in ReadOptionalList(libraryNamesOption))
                    {
                        string library;
                        // A leading colon names the exact file: ":libfoo.a" looks for "libfoo.a".
                        // Otherwise "m" becomes "libm.a".
                        if (name.StartsWith(":"))
                        {
                            library = name.Substring(1);
                        }
                        else
                        {
                            library = "lib" + name + ".a";
                        }
                        // Directories are searched in option order, and the first hit wins.
                        foreach (var libDir in libraryPaths)
                        {
                            var ptr = VerifyFile(libDir, library, libraryDirCache);
                            if (ptr != null)
                            {
                                rv.Add(Path.GetFullPath(ptr));
                                break;
                            }
                        }
                    }
                    return rv;
                }

                public override string ToString() => SuperClass ?? base.ToString();

                public class Option
                {
                    OptionContainer _OptionContainer;
                    XmlElement _Node;

                    public EclipseProject Project => _OptionContainer.Configuration.Project;

                    public Option(OptionContainer optionContainer, XmlElement node)
                    {
                        _OptionContainer = optionContainer;
                        _Node = node;
                    }

                    /// <summary>
                    /// GetAttribute yields an empty string, not null, when the value attribute is
                    /// missing.
                    /// </summary>
                    public string? DirectValue => _Node.GetAttribute("value");

                    /// <summary>
                    /// Reads only the listOptionValue children. Each value is trimmed and
                    /// optionally translated. Empty or null results are dropped. If translating one
                    /// value throws, the error is logged and only that value is lost.
                    /// </summary>
                    public string[] ReadAsList(PathTranslationFlags? pathTranslationFlags = null)
                    {
                        var rv = new List<string>();
                        foreach(var n in _Node.ChildNodes.OfType<XmlElement>())
                        {
                            if (n.Name == "listOptionValue")
                            {
                                string? val = n.GetAttribute("value");
                                if (val != null)
                                {
                                    try
                                    {
                                        val = val.Trim();
                                        if (pathTranslationFlags != null)
                                        {
                                            val = Project.TranslatePath(val, pathTranslationFlags.Value);
                                        }
                                        if (!string.IsNullOrEmpty(val))
                                        {
                                            rv.Add(val);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Project.LogException(ex, $"failed to translate '{val}' in {Project.CProjectFile}");
                                    }
                                }
                            }
                        }
                        return rv.ToArray();
                    }
                }
            }

            /// <summary>
            /// Holds the toolchain-level options, plus one ToolInfo per tool element, with the
            /// compilers and linkers picked out by superClass suffix.
            /// </summary>
            public class ToolchainInfo : OptionContainer
            {
                CConfiguration _Configuration;
                public readonly ToolInfo[] Tools;
                public readonly ToolInfo? Compiler;
                public readonly ToolInfo? CPPCompiler;
                public readonly ToolInfo? Linker;
                public readonly ToolInfo? CPPLinker;
                public ToolchainInfo(EclipseProject.CConfiguration configuration, XmlElement toolchainNode)
                    : base(configuration, toolchainNode)
                {
                    _Configuration = configuration;
                    // The base constructor has already set Configuration, which each ToolInfo
                    // reads from this toolchain.
                    Tools = toolchainNode.SelectNodes("tool").OfType<XmlElement>().Select(n => new ToolInfo(this, n)).ToArray();
                    // Example: a tool with superClass "x.gnu.c.compiler" becomes Compiler. If
                    // several tools match a suffix, the first in document order wins; if none
                    // match, the field stays null.
                    Compiler = Tools.FirstOrDefault(t => t.SuperClass!.EndsWith(".c.compiler"));
                    CPPCompiler = Tools.FirstOrDefault(t => t.SuperClass!.EndsWith(".cpp.compiler"));
                    Linker = Tools.FirstOrDefault(t => t.SuperClass!.EndsWith(".c.linker"));
                    CPPLinker = Tools.FirstOrDefault(t => t.SuperClass!.EndsWith(".cpp.linker"));
                }
            }

            public class ToolInfo : OptionContainer
            {
                ToolchainInfo _Toolchain;
                /// <summary>
                /// Shares the configuration of its toolchain, so option lookups and errors report
                /// that configuration's ID.
                /// </summary>
                public ToolInfo(ToolchainInfo toolchain, XmlElement node)
                    : base(toolchain.Configuration, node)
                {
                    _Toolchain = toolchain;
                }
            }
        }

        /// <summary>
        /// Reads the link's name element as its virtual path. A link with no name, or an empty one,
        /// is never skipped. Otherwise it is skipped when any filter prefix matches.
        /// </summary>
        private bool ShouldSkipNode(XmlElement node, SourceFilterEntry[] sourceFilters)
        {
            var virtualPath = node.SelectSingleNode("name")?.InnerText;
            if (string.IsNullOrEmpty(virtualPath))
            {
                return false;
            }
            foreach (var sf in sourceFilters)
            {
                if (sf.MatchesVirtualPath(virtualPath))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A default-constructed value has null Prefixes, so IsValid is false.
        /// </summary>
        struct SourceFilterEntry
        {
            public string[] Prefixes;
            public bool IsValid => Prefixes != null && Prefixes.Length != 0;
            public SourceFilterEntry(XmlElement e)
            {
                var prefixes = e.GetAttribute("excluding");
                // Only workspace-path source entries of kind sourcePath are supported. Anything
                // else throws, and ParseSourceList does not catch it.
                if (!e.GetAttribute("flags").Contains("VALUE_WORKSPACE_PATH") ||
                    e.GetAttribute("kind") != "sourcePath")
                {
                    throw new Exception($"Don't know how to handle a source entry");
                }
                // Example: "Drivers|Tests|" yields ["Drivers","Tests"]. An attribute made only of
                // separators yields none, so IsValid is false.
                Prefixes = prefixes.Split('|').Where(p => p != "").ToArray();
            }
            /// <summary>
            /// A plain case-sensitive prefix test: "Drivers" matches "Drivers/HAL/x.c" and also
            /// "DriversOld/y.c".
            /// </summary>
            public bool MatchesVirtualPath(string virtualPath)
            {
                foreach (var prefix in Prefixes)
                {
                    if (virtualPath.StartsWith(prefix))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// A reference type, so the RelativePath set by the project-level ParseSourceList is seen
        /// through the dictionary that holds it.
        /// </summary>
        public class SourceEntry
        {
            public string Name;
            public string Excluding;
            public string? RelativePath;
            public bool IsValid => !string.IsNullOrEmpty(Name);

            public SourceEntry(XmlElement e)
            {
                Name = e.GetAttribute("name");
                Excluding = e.GetAttribute("excluding");
                if (!e.GetAttribute("flags").Contains("VALUE_WORKSPACE_PATH") ||
                    e.GetAttribute("kind") != "sourcePath")
                {
                    throw new Exception($"Don't know how to handle a source entry");
                }
            }
        }

        /// <summary>
        /// Makes two passes. The first covers the linked resources in .project. The second covers
        /// source entries that no link matched. The combined list is then expanded so that
        /// directories become the files they contain.
        /// </summary>
        private List<ParsedSourceFile> ParseSourceList(SourceFilterEntry[]? sourceFilters,
            Dictionary<string, SourceEntry>? sourceReferences, EclipseProject.SourceFileFilter? pathFilter)
        {
            var rv = new List<ParsedSourceFile>();
            foreach (var n in _Project.SelectNodes("projectDescription/linkedResources/link").OfType<XmlElement>())
            {
                // Uses locationURI when present and falls back to location. A link with neither
                // throws and aborts the whole parse.
                string locationTag = n.SelectSingleNode("locationURI")?.InnerText ?? n.SelectSingleNode("location")?.InnerText
                    ?? throw new Exception($"Resource name unspecified");
                if (locationTag == "")
                {
                    continue;
                }
                // Virtual folders have no location on disk.
                if (locationTag.StartsWith("virtual:"))
                {
                    continue;
                }

                var typeTag = n.SelectSingleNode("type")?.InnerText ?? throw new Exception($"Resource type unspecified");
                // int.Parse throws for a type tag that is not numeric, which also aborts the
                // parse.
                int type = int.Parse(typeTag);

                // With no flags, a link whose target does not exist (and is not replaced by a
                // FileNotFound handler) translates to null and is dropped.
                var resolvedPathOrNull = TranslatePath(locationTag, PathTranslationFlags.None);
                if (resolvedPathOrNull == null)
                {
                    continue;
                }
                if (pathFilter != null)
                {
                    if (!pathFilter(resolvedPathOrNull, type))
                    {
                        continue;
                    }
                }
                // Filters compare against the link's name, not its resolved disk path.
                if (sourceFilters != null && ShouldSkipNode(n, sourceFilters))
                {
                    continue;
                }
                var virtualPath = n.SelectSingleNode("name")?.InnerText;
                SourceEntry? sourceEntry;
                // Recording the location marks the entry as matched, so the second pass does not
                // add it again.
                if (virtualPath != null && sourceReferences != null && sourceReferences.TryGetValue(virtualPath, out sourceEntry))
                {
                    sourceEntry.RelativePath = locationTag;
                }
                // A link without a name element uses the file name of its resolved path.
                var adjustedVirtualPath = virtualPath ?? Path.GetFileName(resolvedPathOrNull);
                rv.Add(new()
                {
                    FullPath = Path.GetFullPath(resolvedPathOrNull),
                    VirtualPath = adjustedVirtualPath
                });
            }
            // resolve uses
            if (sourceReferences != null)
            {
                // Entries that no link matched are resolved by name relative to the project. They
                // are added with AssociatedSourceEntry set, so their excluding list applies during
                // expansion. Linked directories carry none, so they expand with no exclusions.
                foreach (var sourceUse in sourceReferences.Values)
                {
                    if (sourceUse.RelativePath == null)
                    {
                        var sourceList = TranslatePath(sourceUse.Name, PathTranslationFlags.None);
                        if (sourceList != null)
                        {
                            rv.Add(new()
                            {
                                FullPath = Path.GetFullPath(sourceList),
                                VirtualPath = sourceUse.Name,
                                AssociatedSourceEntry = sourceUse
                            });
                        }
                    }
                }
            }
            return ExpandSourcePaths(rv);
        }

        /// <summary>
        /// Keeps existing files as they are, replaces directories with their source and header
        /// files, and drops paths that exist as neither.
        /// </summary>
        private List<ParsedSourceFile> ExpandSourcePaths(List<ParsedSourceFile> sources)
        {
            var rv = new List<ParsedSourceFile>();

            foreach (var s in sources)
            {
                try
                {
                    if (File.Exists(s.FullPath))
                    {
                        rv.Add(s);
                    }
                    else if (Directory.Exists(s.FullPath))
                    {
                        var baseDirectory = Path.GetFullPath(s.FullPath);
                        var excludedPaths = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                        var excludedPrefixes = s.AssociatedSourceEntry?.Excluding;
                        // Exclusions are normalized to forward slashes so they can be compared
                        // with the normalized relative paths below.
                        if (excludedPrefixes != null && !string.IsNullOrEmpty(excludedPrefixes))
                        {
                            foreach (var part in excludedPrefixes.Split('|'))
                            {
                                excludedPaths.Add(part.Replace('\\', '/'));
                            }
                        }
                        foreach (var f in Directory.GetFiles(baseDirectory, "*", SearchOption.AllDirectories))
                        {
                            var ext = Path.GetExtension(f).ToLower();
                            // Extension matching is case-insensitive, so ".S" and ".CPP" files are
                            // included too.
                            if (ext == ".c" || ext == ".cpp" || ext == ".cc" || ext == ".s" || ext == ".h" || ext == ".hpp")
                            {
                                // Example: base "C:\p\src" and file "C:\p\src\hal\a.c" give
                                // "hal/a.c".
                                var relativePath = f.Substring(baseDirectory.Length).TrimStart('\\').Replace('\\', '/');
                                if (!excludedPaths.Contains(relativePath))
                                {
                                    var include = true;
                                    foreach (var x in excludedPaths)
                                    {
                                        // With the exclusion "test", "test/x.c" is skipped but
                                        // "testing/y.c" is kept. An exact match such as "old/a.c"
                                        // was already skipped above.
                                        if (relativePath.StartsWith(x + '/', StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            include = false;
                                            break;
                                        }
                                    }
                                    if (include)
                                    {
                                        rv.Add(new()
                                        {
                                            FullPath = f,
                                            VirtualPath = s.VirtualPath + '/' + relativePath
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An error while expanding one entry is logged and only that entry stops.
                    // Files already added from it stay in the result.
                    LogException(ex, $"failed to expand '{s.FullPath}' in {CProjectFile}");
                }
            }
            return rv;
        }

        /// <summary>
        /// Raised by TranslatePath when a resolved path does not exist. With several handlers, each
        /// one sees the replacement written by the one before it.
        /// </summary>
        public delegate void FileNotFoundHandler(ref string missingFilePath);
        public event FileNotFoundHandler? FileNotFound;


        /// <summary>
        /// Resolves an Eclipse path string to a full path. It handles quoting, workspace_loc
        /// references, PARENT-n-PROJECT_LOC and ${ProjDirPath}, then resolves relative paths
        /// against BaseDirectory.
        /// </summary>
        public string TranslatePath(string path, PathTranslationFlags flags)
        {
            if (path == null)
            {
                return null;
            }
            // Surrounding double quotes are removed before any prefix test.
            path = path.Trim('"');
            // Example: "${workspace_loc:/${ProjName}/src}" becomes "src" and is then resolved as a
            // relative path below.
            if (path.StartsWith("${workspace_loc:/${ProjName}/"))
            {
                path = path.Substring("${workspace_loc:/${ProjName}/".Length).TrimEnd('}');
            }
            else if (path.StartsWith("${workspace_loc:/"))
            {
                // References to other workspace projects search upward from BaseDirectory for a
                // directory that contains the path. This branch returns directly, so FileNotFound
                // and the flags do not apply to it. ${ProjName} uses the .project name, or the
                // folder name when there is none.
                var project = path.Substring("${workspace_loc:/".Length).Replace("${ProjName}", Name ?? Path.GetFileName(BaseDirectory)).TrimEnd('}');
                try
                {
                    var parentCandidate = BaseDirectory;
                    while (!File.Exists(Path.Combine(parentCandidate, project)) && !Directory.Exists(Path.Combine(parentCandidate, project)))
                    {
                        var p = Path.GetDirectoryName(parentCandidate);
                        // Stops at the filesystem root, or when the parent is too short to go
                        // higher. It then returns the unresolved relative string rather than null.
                        if (p == null || p.Length < 2 || p == parentCandidate)
                        {
                            return project;
                        }
                        parentCandidate = p;
                    }
                    return Path.GetFullPath(Path.Combine(parentCandidate, project));
                }
                catch (Exception ex)
                {
                    LogException(ex, $"failed to parse '{path}' in {CProjectFile}");
                    return project;
                }
            }
            var m = this.rgParentSyntax.Match(path);
            if (m.Success)
            {
                path = string.Join("/", Enumerable.Range(0, int.Parse(m.Groups[2].Value)).Select(i => "..")) + "/" + m.Groups[4].Value.TrimStart('/');
            }
            string translated;
            // Paths starting with ${ProjDirPath}/ resolve against BaseDirectory no matter which
            // flags are set.
            if (path.StartsWith("${ProjDirPath}/"))
            {
                translated = Path.GetFullPath(Path.Combine(BaseDirectory, path.Substring("${ProjDirPath}/".Length)));
            }
            else if (path == "")
            {
                translated = BaseDirectory;
            }
            else if ((flags & PathTranslationFlags.AddExtraComponentToBaseDir) != 0)
            {
                // Example: "Debug/lib" resolves to BaseDirectory/Build/Debug/lib.
                translated = Path.GetFullPath(Path.Combine(BaseDirectory, Path.Combine("Build", path)));
            }
            else
            {
                // Path.Combine returns a rooted second argument unchanged, so absolute paths pass
                // through here, only normalized by GetFullPath.
                translated = Path.GetFullPath(Path.Combine(BaseDirectory, path));
            }
            var fileNotFound = !File.Exists(translated) && !Directory.Exists(translated);
            if (fileNotFound)
            {
                string tmpPath = translated;
                // Handlers may supply a replacement path through the ref parameter. A replacement
                // is adopted as translated, rechecked below, and returned.
                FileNotFound?.Invoke(ref tmpPath);

                if (tmpPath != translated)
                {
                    translated = tmpPath;
                    if (File.Exists(translated) || Directory.Exists(translated))
                    {
                        fileNotFound = false;
                    }
                }
            }
            // Without ReturnEvenIfMissing, a path that is still missing yields null, and callers
            // such as ParseSourceList and ReadAsList treat that as "skip this value".
            if (fileNotFound && (flags & PathTranslationFlags.ReturnEvenIfMissing) == 0)
            {
                return null;
            }
            return translated;
        }

        /// <summary>
        /// Read from .project each time it is accessed. It is null when the name element is absent.
        /// </summary>
        public string? Name => (_Project.SelectSingleNode("projectDescription/name") as XmlElement)?.InnerText;

        /// <summary>
        /// A value type, so code that changes an element of a list must store the copy back.
        /// </summary>
        public struct ParsedSourceFile
        {
            public string FullPath;
            public string VirtualPath;
            public EclipseProject.SourceEntry? AssociatedSourceEntry;
            public override string ToString() => FullPath;
        }

        /// <summary>
        /// Unknown is the default value, kept by configurations whose ID contains neither the debug
        /// nor the release marker.
        /// </summary>
        public enum KnownConfigurationType
        {
            Unknown,
            Debug,
            Release
        }
        /// <summary>
        /// Returning false drops a linked resource. The second argument is the numeric type tag
        /// from the link's type element in .project.
        /// </summary>
        public delegate bool SourceFileFilter(string fullPath, int resourceType);
    }
}
