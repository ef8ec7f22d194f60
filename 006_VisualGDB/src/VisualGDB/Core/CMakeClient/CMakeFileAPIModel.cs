/*
 * Plain data types shaped like the JSON replies of CMake's file-based API: the index, the code
 * model, per-target details, the list of input files and the cache. They carry almost no logic.
 * Objects refer to each other by integer positions: a directory's targetIndexes point into its
 * configuration's targets, a compile group's sourceIndexes into its target's sources, and each
 * backtrace number into that target's backtraceGraph.nodes. The code model lists targets only by
 * id and jsonFile; full target contents use the outer Target class, which a configuration can hold
 * in LoadedTargets. ExpandNode is the one method that resolves such indexes into a readable entry.
 */
using System;
using System.Collections.Generic;
using Dravidor.PropertyEngine;
using MeldeTia.Tools;

namespace VisualGDB.Core.CMakeClient
{
    public static class CMakeFileAPIModel
    {
        /// <summary>
        /// Major/minor pair giving the format version of a reply object; used by the index entries,
        /// the code model, the files list and the cache.
        /// </summary>
        public struct SimpleVersion
        {
            public int major, minor;
        }

        public class Index
        {
            public CMakeInfo cmake;
            public Index()
            {
            }

            public struct CMakeGeneratorInfo
            {
                public string name;
            }

            public struct CMakePathsInfo
            {
                public string cmake, cpack, ctest, root;
            }

            public struct CMakeVersion
            {
                public int major, minor, patch;
                public bool isDirty;
                public string suffix, @string;
            }

            public struct CMakeInfo
            {
                public CMakeGeneratorInfo generator;
                public CMakePathsInfo paths;
                public CMakeVersion version;
            }

            public struct CMakeObject
            {
                public string kind;
                public SimpleVersion Version;
                public string jsonFile;
            }

            public struct CMakeReply
            {
                public string kind;
                public SimpleVersion Version;
                public string jsonFile;
            }

            public CMakeObject[] objects;
            /// <summary>
            /// Starts as an empty dictionary, so it is non-null until replaced, whereas objects
            /// starts null.
            /// </summary>
            public Dictionary<string, CMakeReply> reply = new Dictionary<string, CMakeReply>();
        }

        public class CodeModel
        {
            public struct CodeModelPaths
            {
                public string build;
                public string source;
            }

            public string kind;
            public CodeModelPaths paths;
            public SimpleVersion version;
            /// <summary>
            /// One entry per build configuration (for example Debug or Release), each with its own
            /// directories, projects and targets.
            /// </summary>
            public Configuration[] configurations;

            public struct Directory
            {
                public string build;
                /// <summary>
                /// childIndexes, projectIndex and targetIndexes are positions in the enclosing
                /// Configuration's directories, projects and targets arrays.
                /// </summary>
                public int[] childIndexes;
                public int projectIndex;
                public string source;
                public int[] targetIndexes;
                /// <summary>
                /// Shows the source-to-build mapping, e.g. "src/lib =&gt; build/src/lib".
                /// </summary>
                public override string ToString()
                {
                    return source + " => " + build;
                }
            }

            public struct Project
            {
                public int[] directoryIndexes;
                public int[] targetIndexes;
                public string name;
                public override string ToString()
                {
                    return name;
                }
            }

            /// <summary>
            /// Being a struct, a Configuration read out of the configurations array is a copy; a
            /// change such as setting LoadedTargets persists only when made through the array
            /// element itself.
            /// </summary>
            public struct Configuration
            {
                public Directory[] directories;
                public string name;
                public Project[] projects;
                public Target[] targets;
                /// <summary>
                /// Holds full target objects of the outer CMakeFileAPIModel.Target type rather than
                /// the nested reference stubs; it is internal, so it stays apart from the public
                /// JSON-shaped fields.
                /// </summary>
                internal CMakeFileAPIModel.Target[] LoadedTargets;

                public override string ToString()
                {
                    return name;
                }
            }

            /// <summary>
            /// Only a reference to a target: its id, its name and the jsonFile holding its full
            /// description, plus directoryIndex and projectIndex into the configuration's arrays.
            /// </summary>
            public class Target
            {
                public int directoryIndex;
                public string id;
                public string jsonFile;
                public string name;
                public int projectIndex;
            }

            internal Exception LoadError;
            /// <summary>
            /// Wraps this code model together with the given redundant-target settings in a new
            /// ProjectModel.
            /// </summary>
            internal ProjectModel ToExtendedCodeModel(RedundantTargetOptions translationSettings)
            {
                return new ProjectModel(this, translationSettings);
            }
        }

        public class TargetBase
        {
            /// <summary>
            /// Backtraces form a tree: each node names a file, a command and a line by index and
            /// points to its parent node, so a full call chain is found by following parent links.
            /// </summary>
            public struct BacktraceGraph
            {
                public string[] commands, files;
                public Node[] nodes;
                public struct Node
                {
                    public int file, command, line, parent;
                }

                /// <summary>
                /// Converts node i alone, without walking its parents. Each index is bounds-checked
                /// separately, so a bad file or command index leaves only that field unset. An
                /// out-of-range i (e.g. 4 when nodes has 4 items) or null nodes returns the default
                /// entry, with LineNumber 0. The file name is passed through PathHelper.Combine
                /// together with optionalBaseDirectory.
                /// </summary>
                internal Dravidor.PropertyEngine.TargetBacktraceEntry ExpandNode(int i, string optionalBaseDirectory)
                {
                    Dravidor.PropertyEngine.TargetBacktraceEntry entry;
                    entry = default(Dravidor.PropertyEngine.TargetBacktraceEntry);
                    if (nodes != null && i >= 0 && i < nodes.Length)
                    {
                        entry.LineNumber = nodes[i].line;
                        if (commands != null && nodes[i].command >= 0 && nodes[i].command < commands.Length)
                        {
                            entry.StatementName = commands[nodes[i].command];
                        }

                        if (files != null && nodes[i].file >= 0 && nodes[i].file < files.Length)
                        {
                            entry.RawFilePath = PathHelper.Combine(optionalBaseDirectory, files[nodes[i].file]);
                        }
                    }

                    return entry;
                }
            }

            public class CompileGroupBase
            {
                public struct Include
                {
                    public bool isSystem;
                    public string path;
                    /// <summary>
                    /// backtrace is an index into the target's backtraceGraph.nodes, as in the
                    /// other structures that have this field.
                    /// </summary>
                    public int backtrace;
                }

                public CommandFragment[] compileCommandFragments, traceableCompileCommandFragments;

                public struct Define
                {
                    public int backtrace;
                    public string define;
                }

                public Define[] defines;
                public Include[] includes;
                public string language;
            }

            public class CompileGroup : CompileGroupBase
            {
                /// <summary>
                /// Positions in the owning Target's sources array of the files compiled with this
                /// group's settings.
                /// </summary>
                public int[] sourceIndexes;
            }

            public struct SysrootInfo
            {
                public string path;

                public override string ToString()
                {
                    return path;
                }
            }

            public struct Artifact
            {
                public string path;
            }

            public struct CommandFragment
            {
                public int backtrace;
                public string fragment;
                public string role;
            }

            public struct Dependency
            {
                public int backtrace;
                public string id;
            }

            public struct LinkInfo
            {
                public CommandFragment[] commandFragments, traceableCommandFragments;
                public string language;
                public SysrootInfo sysroot;
            }

            public struct Paths
            {
                public string build;
                public string source;
            }

            public struct Source
            {
                public bool isGenerated;
                public int backtrace;
                /// <summary>
                /// Null when the source is not compiled (a header, for example); otherwise an index
                /// into the target's compileGroups.
                /// </summary>
                public int? compileGroupIndex;
                public string path;
                /// <summary>
                /// Index into the owning target's sourceGroups.
                /// </summary>
                public int sourceGroupIndex;
            }

            public struct SourceGroup
            {
                public string name;
                public int[] sourceIndexes;
            }

            public int backtrace;
            public Dependency[] dependencies;
            public string id;
            public LinkInfo link;
            public string name;
            public string nameOnDisk;
            public Paths paths;
            public string type;
            public BacktraceGraph backtraceGraph;

            public override string ToString()
            {
                return this.id;
            }

            /// <summary>
            /// Internal slot for an exception tied to this target, kept apart from the JSON-shaped
            /// public fields.
            /// </summary>
            internal Exception LoadError;
        }

        /// <summary>
        /// Full per-target description: adds the artifacts and the sources, compileGroups and
        /// sourceGroups arrays that the index fields above point into.
        /// </summary>
        public class Target : TargetBase
        {
            public Artifact[] artifacts;
            public CompileGroup[] compileGroups;
            public SourceGroup[] sourceGroups;
            public Source[] sources;
        }

        public class Files
        {
            public struct Input
            {
                public string path;
                public bool isGenerated, isCMake, isExternal, isTemporary;
                /// <summary>
                /// Copies all five fields one by one from the given input.
                /// </summary>
                public Input(Input source)
                {
                    path = source.path;
                    isGenerated = source.isGenerated;
                    isTemporary = source.isTemporary;
                    isCMake = source.isCMake;
                    isExternal = source.isExternal;
                }

                /// <summary>
                /// Creates an input for the given path with every flag false: an ordinary file that
                /// is not generated, not a CMake file, not external and not temporary.
                /// </summary>
                public Input(string fullPath)
                {
                    this.path = fullPath;
                    this.isGenerated = this.isTemporary = this.isExternal = false;
                    this.isCMake = false;
                }
            }

            public Input[] inputs;
            public CodeModel.CodeModelPaths paths;
            public SimpleVersion version;
        }

        public class Cache
        {
            /// <summary>
            /// One cache variable: its name, type and value as strings, plus extra named properties
            /// such as HELPSTRING.
            /// </summary>
            public struct Entry
            {
                public struct Property
                {
                    public string name, value;
                }

                public string name;
                public Property[] properties;
                public string type;
                public string value;
            }

            public Entry[] entries;
            public SimpleVersion version;
        }
    }
}
