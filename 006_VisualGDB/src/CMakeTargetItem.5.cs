/*
 * Represents one CMake code-model target as a node in a project tree. The constructor picks an
 * icon from the target type, then RefreshFromModel rebuilds the node's children from the target's
 * file groups, grouping them by file category and optionally by path. The same item builds a
 * property sheet from nested settings objects. These read per-target debug and deployment settings
 * keyed by the display name and write them back in EndCommit when changed. A private command
 * handler, recreated on every successful refresh, decides which commands are enabled and routes
 * them to the project, including debug launches and navigation to the list file that defines the
 * target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.CMakeClient.ProjectItems.SettingsObjects;
using CodeModel = CMakeServerClient.Message.Reply.CodeModel;
using TargetTree = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>;

internal partial class CMakeTargetItem : FileItemBase, IPropertySource, IBrowseNode
{
    /// <summary>
    /// Compares against the exact uppercase type string CMake reports; any other type, including
    /// null, counts as not executable.
    /// </summary>
    public bool IsExecutable => targetType == "EXECUTABLE";

    public CodeModel.Target Target
    {
        get => target;
        private set => target = value;
    }

    /// <summary>
    /// Null-tolerant counterpart of TargetNameOf: returns null for a null target instead of
    /// dereferencing it.
    /// </summary>
    public static string SafeTargetName(CodeModel.Target target)
    {
        if (target == null)
            return null;

        return target.name;
    }

    public zx.g1 BuildTreeNode()
    {
        return ayv.c2.d1(Target);
    }

    /// <summary>
    /// Dereferences target directly, so callers must pass a non-null target.
    /// </summary>
    public static string TargetNameOf(CodeModel.Target target)
    {
        return target.name;
    }

    /// <summary>
    /// DisplayName is also the key under which the settings objects below look up and store
    /// per-target settings.
    /// </summary>
    public string DisplayName => TargetNameOf(Target);

    public CMakeTargetItem(CMakeProject project, CodeModel.Target target) : base(project, true)
    {
        base.k = project.t(target.FullPath);
        if (base.k.i == null)
            base.k = FilePath.h;

        // The type is captured before RefreshFromModel runs, because every refresh rejects a model
        // whose type differs from this stored value.
        targetType = target.type;
        itemKind = ItemKind.e;

        // A null type falls through to the default case, so it gets the gear icon like any
        // unlisted target kind.
        switch (targetType ?? "")
        {
            case "EXECUTABLE":
                imageIndex = ProjectHost.ImageIndex.File_Application;
                break;
            case "SHARED_LIBRARY":
                imageIndex = ProjectHost.ImageIndex.File_SharedLibrary;
                break;
            case "STATIC_LIBRARY":
                imageIndex = ProjectHost.ImageIndex.File_StaticLibrary;
                break;
            default:
                imageIndex = ProjectHost.ImageIndex.File_Gear;
                break;
        }

        RefreshFromModel(target);
    }

    /// <summary>
    /// Returns false without rebuilding children when the object is not a Target, or when its path
    /// or type no longer matches what this item was created for.
    /// </summary>
    public override bool RefreshFromModel(object targetItem)
    {
        var target = targetItem as CodeModel.Target;
        if (target == null)
            return false;

        Target = target;

        FilePath currentPath = base.k;

        // Compares the stored path with the new FullPath through f, and the type with the string
        // captured in the constructor; either mismatch ends the refresh.
        if (!currentPath.f(target.FullPath) || target.type != targetType)
            return false;

        // One handler instance fills both b1 and f1. It binds to the current Target when
        // constructed, so a new one is made on each refresh.
        var handler = new TargetCommandHandler(this);
        b1 = handler;
        f1 = handler;

        // Starts empty so a target without file groups still gets a child list made only of its
        // pseudo items.
        TargetTree.TreeFileItem[] files = new TargetTree.TreeFileItem[0];

        // Groups whose sources list is null are skipped. For example, groups with sources [a.c,
        // b.c] and null yield two file items, both rooted at the target's source directory.
        if (target.fileGroups != null)
            files = target.fileGroups.Where(g => g.sources != null).SelectMany(g => g.sources.Select(n => new TargetTree.TreeFileItem(target.sourceDirectory, n, this))).ToArray();

        var tinfo = ayv.c2.h1(target);

        // A null result, a null list or an empty list all skip this step; otherwise the extra
        // names are appended after the file-group sources.
        if (tinfo?.f?.Count > 0)
            files = files.Concat(tinfo.f.Select(n => new TargetTree.TreeFileItem(target.sourceDirectory, n, this))).ToArray();

        // Keyed by FilterName, so categories that share a filter name merge into one group.
        Dictionary<string, TargetTree.SourceGroup> otherFiles = new Dictionary<string, TargetTree.SourceGroup>();
        // Fallback for files no category matches, shown with icon index 15.
        var other = new SourceFileCategories.SourceFileCategory() { FilterName = "Other Files", ItemTypeName = "File", AssignedIconIndex = 15 };

        foreach (var f in files)
        {
            // Categories are matched on the file name only, not the full path.
            var category = ((el2)ayv.m2).b.a(PathHelper.GetFileName(f.e)) ?? other;

            // The first file of a category creates its SourceGroup and later files reuse it. For
            // example, a.c, b.h, c.c give two groups, the first holding two files.
            if (!otherFiles.TryGetValue(category.FilterName, out var list))
                list = otherFiles[category.FilterName] = new TargetTree.SourceGroup(category, target);

            // Each file takes its category's icon index before being added to the group.
            f.n = category.AssignedIconIndex;
            list.c.Add((BuildTarget)f);
        }

        // With type grouping on, categories become top-level children sorted by b, and path
        // grouping is applied inside each category. With it off, z receives the flat file list
        // together with the path-grouping flag.
        if (ayv.ItemSettings.GroupSourcesByTypes)
        {
            if (ayv.ItemSettings.GroupSourcesByPaths)
                foreach (var c in otherFiles.Values)
                    c.c = z(ayv.ItemSettings.GroupSourcesByPaths, target.sourceDirectory, c.c, Target, ayv.ItemSettings.SortSourcesByName).ToList();

            // Pseudo items come first, ahead of the source groups.
            o(target.PseudoItems.Concat(otherFiles.Values.OrderBy(n => n.b).Cast<BuildTarget>()));
        }
        else
            o(target.PseudoItems.Concat(z(ayv.ItemSettings.GroupSourcesByPaths, target.sourceDirectory, files, Target, ayv.ItemSettings.SortSourcesByName)));

        return true;
    }

    /// <summary>
    /// Pages are added in a fixed order. The debug page appears only for executables and the
    /// deployment page only when ayv.IsRemote; the six target settings pages are always present.
    /// </summary>
    public override IBrowseable CreatePropertySheet()
    {
        var page = new BrowsePage(new BrowseObject(this), k1, "CMake Target Properties");

        List<PropertyItem> exposedProperties = new List<PropertyItem>();

        if (IsExecutable)
            exposedProperties.Add(new PropertyItem() { b = new TargetDebugSettingsObject(this), a = ayv.m2.b.h });

        if (ayv.IsRemote)
            exposedProperties.Add(new PropertyItem() { b = new TargetDeploymentSettingsObject(this), a = ayv.m2.b.bhj });

        exposedProperties.Add(new PropertyItem() { b = new TargetSettingsObject.CppGeneral(this), a = ayv.m2.b.e });
        exposedProperties.Add(new PropertyItem() { b = new TargetSettingsObject.CppPreprocessor(this), a = ayv.m2.b.d });
        exposedProperties.Add(new PropertyItem() { b = new TargetSettingsObject.CppAdvanced(this), a = ayv.m2.b.f });
        exposedProperties.Add(new PropertyItem() { b = new TargetSettingsObject.LinkerGeneral(this), a = ayv.m2.b.c });
        exposedProperties.Add(new PropertyItem() { b = new TargetSettingsObject.ExportedPublic(this), a = ayv.m2.b.g });
        exposedProperties.Add(new PropertyItem() { b = new TargetSettingsObject.ExportedInterface(this), a = ayv.m2.b.b });

        page.f = exposedProperties.ToArray();
        return page;
    }

    public override string ToString()
    {
        // Unlike DisplayName, this tolerates a null Target.
        return Target?.name ?? "(unknown target)";
    }

    /// <summary>
    /// Uses only the first backtrace entry's path and line. It throws with a distinct message for a
    /// null array, an empty array or an entry without a path.
    /// </summary>
    void NavigateToBacktrace(CodeModel.BacktraceEntry[] backtrace)
    {
        if (backtrace == null)
            throw new Exception("Backtrace not known");

        if (backtrace.Length == 0)
            throw new Exception("Backtrace empty");

        var target = backtrace.First();

        if ((target.path).IsNullOrEmpty())
            throw new Exception("Backtrace contains no path");

        ExtensionHost.w.d.c2(ayv.t(target.path).o, target.lineNumber);
    }

    public void SetLoaded(bool stage)
    {
        sourcesLoaded = stage;
    }

    /// <summary>
    /// Like HasFile, treats a null Target the same as a target with no canonical file.
    /// </summary>
    public ConfigureResult CanonicalLocationKind => Target?.CanonicalLocation.File == null ? ConfigureResult.e : ConfigureResult.a;

    public bool HasFile => Target?.CanonicalLocation.File != null;

    public string Label => ayv.c2.n(Target);

    public void ApplyFlag(bool buildProject)
    {
        ayv.c2.r1(Target, true);
    }

    public void RenameTarget(string newName)
    {
        ayv.c2.j(Target, newName);
    }

    public void NotifyRename(string newName)
    {
    }

    /// <summary>
    /// Returns b as soon as any node is not a CMakeTargetItem; an empty sequence or one holding
    /// only target items gets c.
    /// </summary>
    public DropEffect CheckSelectionStatus(IEnumerable<IBrowseNode> dependencies)
    {
        if (dependencies.FirstOrDefault(n => !(n is CMakeTargetItem)) != null)
            return DropEffect.b;

        return DropEffect.c;
    }

    /// <summary>
    /// Read-only view for the property page. Each property reads the item's current Target, so
    /// values follow later refreshes.
    /// </summary>
    public class BrowseObject
    {
        private readonly CMakeTargetItem _Item;

        public BrowseObject(CMakeTargetItem item)
        {
            _Item = item;
        }

        public string Name => _Item.k1;

        public string Type => _Item.Target?.type;

        public string FullPath => _Item.Target?.FullPath;

        public string SourceDirectory => _Item.Target?.sourceDirectory;

        public string BuildDirectory => _Item.Target?.buildDirectory;

        /// <summary>
        /// Falls back to "(unknown)" when cross-references, the backtrace, its first entry or that
        /// entry's path is missing.
        /// </summary>
        public string DefiningListFile => _Item.Target.crossReferences?.backtrace?.FirstOrDefault()?.path ?? "(unknown)";
    }

    public partial class TargetDebugSettingsObject : SettingsPageBase
    {
        private readonly CMakeTargetItem _Target;

        public TargetDebugSettingsObject(CMakeTargetItem targetItem)
        {
            _Target = targetItem;
            // Reads the Debug part of the entry stored under DisplayName, or of the default entry
            // when none exists; the starting value is kept for EndCommit's comparison.
            _Settings = _Target.ayv.z3.GetOrDefault(targetItem.DisplayName).Debug;
            _InitialSettings = _Settings;
        }

        public void BeginCommit()
        {
        }

        /// <summary>
        /// Read-only; comes from the item's resolved path, not from the stored debug settings.
        /// </summary>
        [PropertyDisplay("Debugged Application", "Contains the target path reported by CMake. This path will be substituted to $(SelectedCMakeTarget) when this target is debugged.")]
        public string DebuggedApplication => _Target.k.i;

        [PropertyDisplay("Command Line Arguments", "Specifies the arguments to the target. The be substituted to $(SelectedCMakeTargetArgs) when this target is debugged.")]
        public string DebugArguments { get => _Settings.Arguments; set => _Settings.Arguments = value; }

        [PropertyDisplay("Working Directory", "Specifies the working directory when launching the target. Will be subsitituted to $(SelectedCMakeTargetLaunchDir) when this target is debugged. Empty value defaults to the directory where the target is located.")]
        public string WorkingDirectory { get => _Settings.WorkingDirectory; set => _Settings.WorkingDirectory = value; }

        /// <summary>
        /// Writes back only when the settings differ from the starting value. It re-reads the whole
        /// entry, replaces just its Debug part, stamps TargetID and stores it under the display
        /// name, then calls f2 on the project host. Because the entry is re-read, other parts saved
        /// since the page opened are kept.
        /// </summary>
        public void EndCommit()
        {
            if (!_Settings.Equals(_InitialSettings))
            {
                var cmakeSettings = _Target.ayv.z3.GetOrDefault(_Target.DisplayName);

                cmakeSettings.Debug = _Settings;
                cmakeSettings.TargetID = _Target.DisplayName;
                _Target.ayv.z3[_Target.DisplayName] = cmakeSettings;

                ((IProjectHost)_Target.ayv).f2();
            }
        }
    }

    public partial class TargetDeploymentSettingsObject : SettingsPageBase
    {
        private readonly CMakeTargetItem _Target;

        public TargetDeploymentSettingsObject(CMakeTargetItem targetItem)
        {
            _Target = targetItem;
            // Mirrors the debug page, but works on the Deployment part of the same per-target
            // entry.
            _Settings = _Target.ayv.z3.GetOrDefault(targetItem.DisplayName).Deployment;
            _InitialSettings = _Settings;
        }

        public void BeginCommit()
        {
        }

        [PropertyDisplay("Build Path", "Specifies the path to the target on the build machine.")]
        public string BuildPath => _Target.k.i;

        /// <summary>
        /// A null stored path is shown as the default pattern; reading does not write that default
        /// back.
        /// </summary>
        [PropertyDisplay("Deployment Path", "Specifies the path where the target will be deployed.")]
        public string DeploymentPath { get => _Settings.Path ?? "$(DeployDir)/%(FileName)"; set => _Settings.Path = value; }

        [PropertyDisplay("Deployment Mode", "Specifies how the target will be deployed.")]
        public RemoteDebugSubsystemSettings.DeploymentCondition DeploymentMode { get => _Settings.Mode; set => _Settings.Mode = value; }

        [PropertyDisplay("Deploy If Not Referenced", "If this setting is enabled, the target will be deployed even if it's not referenced by the target that is being debugged.")]
        public bool DeployIfNotSpecificallyReferenced { get => _Settings.DeployIfNotSpecificallyReferenced; set => _Settings.DeployIfNotSpecificallyReferenced = value; }

        /// <summary>
        /// Stored inverted as DoNotDeployVersionedBinaries, so a stored false shows as enabled.
        /// </summary>
        [PropertyDisplay("Deploy Versioned Binaries", "If this setting is enabled, the versioned copy of the library (libNAME.so.version) will be deployed as well.")]
        public bool DeployVersionedBinaries { get => !_Settings.DoNotDeployVersionedBinaries; set => _Settings.DoNotDeployVersionedBinaries = !value; }

        /// <summary>
        /// Same write-back sequence as the debug page, replacing only the Deployment part.
        /// </summary>
        public void EndCommit()
        {
            if (!_Settings.Equals(_InitialSettings))
            {
                var cmakeSettings = _Target.ayv.z3.GetOrDefault(_Target.DisplayName);

                cmakeSettings.Deployment = _Settings;
                cmakeSettings.TargetID = _Target.DisplayName;
                _Target.ayv.z3[_Target.DisplayName] = cmakeSettings;

                ((IProjectHost)_Target.ayv).f2();
            }
        }
    }

    private class TargetCommandHandler : ItemCommandHandler<CMakeProject, CodeModel.Target>
    {
        private readonly CMakeTargetItem _Item;

        /// <summary>
        /// Gives a definite answer for the listed commands and defers everything else to base,
        /// including ItemActionKind values other than e01. Commands i, s41 and es are enabled only
        /// for executable targets; e requires x1 on the project host.
        /// </summary>
        public override bool? CanHandleCommand(object commandID)
        {
            if (commandID is CommandId c2)
            {
                switch (c2)
                {
                    case CommandId.i:
                        return _Item.IsExecutable;

                    case CommandId.e:
                        return ((IProjectHost)ayx).x1 != null;

                    case CommandId.o:
                    case CommandId.c:
                    case CommandId.k:
                    case CommandId.a:
                    case CommandId.m:
                        return true;
                }
            }
            else if (commandID is aa1 a)
            {
                switch (a)
                {
                    case aa1.s41:
                    case aa1.es:
                        return _Item.IsExecutable;
                }
            }
            else if (commandID is ItemActionKind c)
            {
                if (c == ItemActionKind.e01)
                    return true;
            }

            return base.CanHandleCommand(commandID);
        }

        /// <summary>
        /// Binds to the Target the item holds at this moment, which is why RefreshFromModel creates
        /// a fresh handler each time.
        /// </summary>
        public TargetCommandHandler(CMakeTargetItem item) : base(item.ayv, item.Target, null)
        {
            _Item = item;
            e = 4102;
        }

        /// <summary>
        /// Dispatches on the runtime type of commandID; base.HandleCommand still runs afterwards
        /// for every command, handled or not.
        /// </summary>
        public override void HandleCommand(CommandContext context, object commandID)
        {
            if (commandID is CommandId c2)
            {
                switch (c2)
                {
                    case CommandId.i:
                        ayx.SetActiveTarget(_Item);
                        break;

                    case CommandId.a:
                        ayx.c2.l(h);
                        break;

                    case CommandId.m:
                        ayx.c2.v1(h);
                        break;

                    case CommandId.e:
                        ExtensionHost.w.d.b1(ayx.RemoteHost, new vo.c(h.sourceDirectory));
                        break;

                    // o and c both launch with r3.b and differ only in the final flag; k uses
                    // r3.d.
                    case CommandId.o:
                        ayx.RaiseDebugLaunch(h, r3.b, false);
                        break;

                    case CommandId.c:
                        ayx.RaiseDebugLaunch(h, r3.b, true);
                        break;

                    case CommandId.k:
                        ayx.RaiseDebugLaunch(h, r3.d, false);
                        break;
                }
            }
            else if (commandID is aa1 a)
            {
                switch (a)
                {
                    // es and s41 differ only in the third argument passed to StartDebugSession.
                    case aa1.es:
                        ayx.StartDebugSession(ayx.ActiveConfiguration, false, false, _Item);
                        break;

                    case aa1.s41:
                        ayx.StartDebugSession(ayx.ActiveConfiguration, false, true, _Item);
                        break;
                }
            }
            else if (commandID is ItemActionKind c)
            {
                // e01 is the only ItemActionKind acted on here; other values reach only the base
                // handler.
                if (c == ItemActionKind.e01)
                {
                    // Without cross-references the CMake version warning is shown instead of
                    // navigating.
                    if (h.crossReferences == null)
                        CMakeProject.ShowCMakeVersionWarning();
                    else
                        _Item.NavigateToBacktrace(h.crossReferences.backtrace);
                }
            }

            base.HandleCommand(context, commandID);
        }
    }
}
