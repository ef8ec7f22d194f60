using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Core.CMakeClient;

/// <summary>
/// What the project tree adds to the code model CMake reports: each target's output paths, the
/// references between targets reconstructed from their link lines, the extra outputs, the
/// headers and resource directories found for it, and the virtual folder that claims it.
/// </summary>
internal abstract partial class CMakeServerClient
{
    public abstract partial class Message
    {
        public partial class Reply
        {
            /// <summary>The CMake scripts of the project; the tree shows them as its "CMake Files" node.</summary>
            public partial class BuildFiles : BuildRequest3
            {
                public string UniqueID => "<cmake files>";
            }

            public partial class CodeModel
            {
                /// <summary>
                /// Every target of every project of every configuration, in the order CMake reported them.
                /// </summary>
                public IEnumerable<Target> AllTargets => configurations.EnsureNotNull().SelectMany(c => c.projects.EnsureNotNull()).SelectMany(p => p.targets.EnsureNotNull());

                /// <summary>
                /// Hides targets that two projects report for the same output (as the mode says), then
                /// rebuilds each target's reference list from its link line, its extra outputs and the
                /// paths of the libraries that match no target.
                /// </summary>
                public void DiscoverReferencesAndExtraOutputs(CMakeBuildSubsystemSettings.RedundantTargetHideMode mode)
                {
                    // Each target knows its project, so duplicates can be ordered by project depth.
                    foreach (var project in configurations.EnsureNotNull().SelectMany(c => c.projects.EnsureNotNull()))
                        foreach (var target in project.targets.EnsureNotNull())
                            target.OwningProject = project;

                    if (mode != CMakeBuildSubsystemSettings.RedundantTargetHideMode.DoNotHide)
                    {
                        var hidden = new HashSet<Target>();
                        foreach (var group in AllTargets.Where(t => t.FullPath != null).GroupBy(t => t.FullPath).Where(g => g.Count() > 1))
                        {
                            // Outer projects have shorter source directories and come first.
                            var ordered = group.OrderBy(t => t.OwningProject?.sourceDirectory?.Length ?? 0).ToArray();
                            if (mode == CMakeBuildSubsystemSettings.RedundantTargetHideMode.HideInnerProjectTargets)
                                hidden.UnionWith(ordered.Skip(1));
                            else
                                hidden.UnionWith(ordered.Take(ordered.Length - 1));
                        }

                        if (hidden.Count > 0)
                            foreach (var project in configurations.EnsureNotNull().SelectMany(c => c.projects.EnsureNotNull()))
                                project.targets = project.targets?.Where(t => !hidden.Contains(t)).ToArray();
                    }

                    var targetsByPath = new Dictionary<string, Target>();
                    foreach (var target in AllTargets)
                    {
                        target.OtherPathsGuessedFromReferences = null;
                        target.UnverifiedReferencedLibraries = null;
                        if (target.FullPath != null)
                            targetsByPath[NormalizeKey(target.FullPath)] = target;
                    }

                    foreach (var target in AllTargets)
                    {
                        var references = new List<ReconstructedReference>();
                        var libraries = new List<string>();
                        var seen = new HashSet<Target>();

                        foreach (string fragment in SizeFormatter.SplitCommandLine(target.linkLibraries ?? "").Select(a => a.Replace('\\', '/')))
                        {
                            // Linker options and -l names give no path to match.
                            if (fragment.Length == 0 || fragment.StartsWith("-"))
                                continue;

                            string fullPath = PathHelper.IsRelative(fragment) ? NormalizeKey(target.buildDirectory + "/" + fragment) : NormalizeKey(fragment);
                            string key = fullPath;
                            Target dependency = targetsByPath.GetOrDefault(key);
                            if (dependency == null)
                            {
                                // A versioned name (libfoo.so.1) matches the target that builds
                                // libfoo.so: suffixes are stripped inside the file name only.
                                int lastSlash = key.LastIndexOf('/');
                                int lastDot;
                                while (dependency == null && (lastDot = key.LastIndexOf('.')) > lastSlash)
                                {
                                    key = key.Substring(0, lastDot);
                                    dependency = targetsByPath.GetOrDefault(key);
                                }

                                if (dependency != null)
                                    dependency.AddOtherPath(fullPath);
                                else
                                    libraries.Add(fullPath);
                            }

                            if (dependency == target || (dependency != null && !seen.Add(dependency)))
                                continue;

                            references.Add(new ReconstructedReference(target, dependency, fragment, fullPath));
                        }

                        target.UnverifiedReferencedLibraries = libraries.Count > 0 ? libraries.Distinct().ToArray() : null;
                        target.ParsedReferences = references.Count > 0 ? new ReferenceList(target, references.ToArray()) : null;

                        var artifacts = target.artifacts.EnsureNotNull().Select(a => new Artifact(target, a)).ToArray();
                        target.ExtraOutputs = artifacts.Any(a => !a.IsPrimary) ? new ArtifactList(target, artifacts) : null;
                    }
                }

                static string NormalizeKey(string path) => PathHelper.NormalizeUnixPath(path.Replace('\\', '/'));

                /// <summary>
                /// One output file of a target; the primary one is the file CMake names as the target's full name.
                /// </summary>
                public class Artifact : BuildRequest3
                {
                    public readonly Target RelatedTarget;
                    public readonly string FullPath;

                    public Artifact(Target target, string fullPath)
                    {
                        RelatedTarget = target;
                        FullPath = fullPath;
                    }

                    public bool IsPrimary => RelatedTarget != null && string.Equals(PathHelper.GetFileName(FullPath), RelatedTarget.fullName, StringComparison.Ordinal);

                    public string UniqueID => "artifact:" + FullPath;

                    public override string ToString() => FullPath;
                }

                /// <summary>
                /// The outputs of a target, shown as its "Additional Outputs" node.
                /// </summary>
                public class ArtifactList : BuildRequest3
                {
                    public readonly Target RelatedTarget;
                    public readonly Artifact[] Artifacts;

                    public ArtifactList(Target target, Artifact[] artifacts)
                    {
                        RelatedTarget = target;
                        Artifacts = artifacts;
                    }

                    public string UniqueID => "<outputs>";
                }

                /// <summary>
                /// One library of a target's link line: the text as written, the path it resolves to,
                /// and the target that builds it (null for a library no target builds).
                /// </summary>
                public class ReconstructedReference : BuildRequest3
                {
                    public readonly Target OwningTarget;
                    public readonly Target RelatedTarget;
                    public readonly string RawPath;
                    public readonly string FullPath;

                    public ReconstructedReference(Target source, Target related, string rawPath, string fullPath)
                    {
                        OwningTarget = source;
                        RelatedTarget = related;
                        RawPath = rawPath;
                        FullPath = fullPath;
                    }

                    public string UniqueID => "ref:" + FullPath;

                    /// <summary>The name shown for the reference: the referenced target's name, else the library's file name.</summary>
                    public string ShortName => RelatedTarget?.name ?? PathHelper.GetFileName(RawPath);

                    public override string ToString() => ShortName;
                }

                /// <summary>
                /// The references of a target, shown as its "References" node.
                /// </summary>
                public class ReferenceList : BuildRequest3
                {
                    public readonly Target RelatedTarget;
                    public readonly ReconstructedReference[] References;

                    public ReferenceList(Target target, ReconstructedReference[] references)
                    {
                        RelatedTarget = target;
                        References = references;
                    }

                    public string UniqueID => "<reflist>";
                }

                public partial class Target : INamedResource
                {
                    /// <summary>Set when the target stands for a file given only for debugging.</summary>
                    public DebugOnlyTarget AssociatedDebugOnlyTarget;
                    /// <summary>The artifact that is the target's own output, when known.</summary>
                    public string MatchingArtifactFullPath;
                    public ChildItemNode[] DiscoveredHeaders;
                    public FallbackHandler[] ResourceDirectories;
                    public SourceFilterItem.VirtualFolderNode ClaimingVirtualFolder;
                    public ReferenceList ParsedReferences;
                    public ArtifactList ExtraOutputs;
                    /// <summary>Versioned or otherwise renamed paths of this target that other targets link against.</summary>
                    public string[] OtherPathsGuessedFromReferences;
                    /// <summary>Libraries on the link line that no target builds.</summary>
                    public string[] UnverifiedReferencedLibraries;
                    /// <summary>The target's directory relative to its project's source directory.</summary>
                    public string RelativePath;
                    internal Project OwningProject;

                    /// <summary>
                    /// The path of the file the target builds: the matching artifact, else the artifact
                    /// named as the full name, else the full name in the build directory.
                    /// </summary>
                    public string FullPath
                    {
                        get
                        {
                            if (MatchingArtifactFullPath != null)
                                return MatchingArtifactFullPath;
                            string byName = artifacts?.FirstOrDefault(a => PathHelper.GetFileName(a) == fullName);
                            if (byName != null)
                                return byName;
                            if (artifacts != null && artifacts.Length > 0)
                                return artifacts[0];
                            if (fullName == null)
                                return null;
                            return buildDirectory == null ? fullName : PathHelper.Combine(buildDirectory, fullName);
                        }
                    }

                    /// <summary>Source paths of all file groups, as CMake lists them.</summary>
                    public IEnumerable<string> AllSources => fileGroups.EnsureNotNull().SelectMany(g => g.sources.EnsureNotNull());

                    /// <summary>The key that virtual folders store to claim this target.</summary>
                    public string IDForVirtualFolders => name;

                    /// <summary>The reference and output nodes shown in front of the target's files.</summary>
                    public IEnumerable<BuildRequest3> PseudoItems => new BuildRequest3[] { ParsedReferences, ExtraOutputs }.Where(a => a != null);

                    public string Title => FullPath ?? name;

                    public string UniqueID => "target:" + name + ":" + buildDirectory;

                    internal void AddOtherPath(string path)
                    {
                        if (path == FullPath || (OtherPathsGuessedFromReferences?.Contains(path) ?? false))
                            return;
                        OtherPathsGuessedFromReferences = (OtherPathsGuessedFromReferences ?? new string[0]).Concat(new[] { path }).ToArray();
                    }

                    public override string ToString() => name;
                }

                public partial class Project : BuildRequest3
                {
                    public string UniqueID => "project:" + sourceDirectory + ":" + name;

                    /// <summary>Targets that no virtual folder claims; they are shown under the project itself.</summary>
                    public Target[] UnclaimedTargets => targets.EnsureNotNull().Where(t => t.ClaimingVirtualFolder == null).ToArray();

                    /// <summary>
                    /// Stores each target's directory relative to the project's source directory ("" for
                    /// the project's own directory), so targets can be grouped by path.
                    /// </summary>
                    public void ComputeRelativeTargetPaths()
                    {
                        foreach (var target in targets.EnsureNotNull())
                        {
                            target.OwningProject = this;
                            if (sourceDirectory == null || target.sourceDirectory == null)
                                target.RelativePath = "";
                            else
                                target.RelativePath = PathHelper.MakeRelative(sourceDirectory, target.sourceDirectory, true) ?? "";
                            if (target.RelativePath == ".")
                                target.RelativePath = "";
                        }
                    }
                }
            }
        }
    }
}
