/*
 * Builds the Arduino sources folder node and its children. GetPrefixItems puts the special nodes
 * first: the core, a group of the other libraries sorted by name, a load-error node and, when the
 * builder has a mkspiffs directory, a SPIFFS node. GroupEntries then places the ordinary file
 * entries under a tree built from the root sketch folder. SourcesFolderCommands handles library
 * and platform management, build-and-program and the device terminal. The browse object toggles
 * the two source-grouping settings, and each real change forces the project to reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;

class SourcesFolderNode : ProjectItemNode2 {

    public SourcesFolderNode (ArduinoProject2 project, ProjectItemInfo item)
        : base(project, item, true, true) {
        _ArduinoProject = project;
        LoadFromItem(item);
        IsEnabled = true;

        Context = new SourcesFolderCommands(project, item);
    }

    /// <summary>
    /// Order of the result is fixed: core node, library group, load-error node, SPIFFS node. If the
    /// item's target group is not a SourcesInfo, the result is an empty array.
    /// </summary>
    protected override BuildRequest3[] GetPrefixItems () {
        List<BuildRequest3> items = new List<BuildRequest3>();
        SourcesInfo sources = Item.RelatedTargetGroup as SourcesInfo;
        if (sources != null) {
            // The core node is built with true as the last argument and the libraries below with
            // false.
            if (sources.CoreNode != null)
                items.Add(new LibraryItem(sources, sources.CoreNode, true));

            // Takes graph nodes whose Graph is a LibraryInfo with its IsCore flag clear, and sorts them
            // by name, with a null name sorting as an empty string.
            LibraryItem[] libraries = Item.RelatedTargetGroup.BuildGraph.Nodes.Values
                .Select(n => new { b = n, c = n.Graph as LibraryInfo })
                .Where(p => p.c != null && !p.c.IsCore)
                .OrderBy(p => p.c.a?.Name ?? "")
                .Select(p => new LibraryItem(sources, p.b, false))
                .ToArray();
            // The group node is added even when no libraries qualify, so it can appear with an
            // empty array.
            items.Add(new LibraryGroupNode(libraries));

            if (sources.LoadException != null)
                items.Add(new LibraryListNode(sources.LoadException));

            // Errors while preparing the SPIFFS node are logged and swallowed. The nodes already
            // added are still returned, and only the SPIFFS node is left out.
            try {
                ArduinoProject2 project = (ArduinoProject2)Project;
                ArduinoBuildSubsystem.SpiffsImageBuilder builder = project.GetSpiffsBuilder();
                if (builder.MkspiffsDirectory != null) {
                    SpiffsNode spiffsNode = new SpiffsNode(builder);
                    // The node's file list is loaded before it is added, so it appears already
                    // filled in.
                    new SourceFileCollector(Project.RemoteFileSystem, Project.ActiveContext).LoadItems(new SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.VirtualNode[] { spiffsNode });
                    items.Add(spiffsNode);
                }
            }
            catch (Exception ex) {
                Logger.ErrorLog.LogException(ex, "failed to create SPIFFS node");
            }
        }

        return items.ToArray();
    }

    protected override bool IsCategoryGrouped (SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FilterCategoryNode category) {
        return ArduinoProject2.ContainsSketchFile(category);
    }

    protected override IEnumerable<BuildRequest3> GroupEntries (IEnumerable<SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode> entries) {
        // When two entries share a key, the later one replaces the earlier. Entries without a
        // target output are kept aside and appended after the others.
        List<SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode> entryList = entries.ToList();
        // Only entries that have a target output are keyed, by that output path and compared with
        // the folder path comparer.
        Dictionary<string, SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode> entriesByPath = MeldeTia.Tools.DataExtensions.ToOverridingDictionary<string, SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode>(entryList.Where(e => Project.GetTargetOutput(e) != null), GetSourceKey, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.PathComparer.Instance);
        VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<ConfiguredProject, Images.ImageIndex, BuildTargetNode> root = (Project as ArduinoProject2).SketchSettings.RootSketchFolder.CreateBackendObjectRecursively<ConfiguredProject, Images.ImageIndex, BuildTargetNode>(Project, Item, entriesByPath, null);
        // Result order: the root folder's children, then the values left in entriesByPath, then
        // the entries without a target output. The result is lazy, so the last Where calls
        // GetTargetOutput again when the sequence is enumerated.
        return root.Children.Concat(entriesByPath.Values.Cast<BuildRequest3>()).Concat(entryList.Where(e => Project.GetTargetOutput(e) == null).Cast<BuildRequest3>());
    }

    protected override object CreateBrowseObject () {
        return new BrowseObjectImpl(_ArduinoProject, this);
    }

    private string GetSourceKey (SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode entry) {
        // Maps a null output to an empty string. Since only entries with a non-null output are
        // passed in above, every key there is a real path.
        return Project.GetTargetOutput(entry) ?? "";
    }

    private class SourcesFolderCommands : ProjectItemNode2.ItemCommandTarget {
        public SourcesFolderCommands (ArduinoProject2 project, BuildTargetNode item)
            : base(project, item, default(RegisterId?)) {
            _ArduinoProject = project;
        }

        /// <summary>
        /// Adds four commands on top of the base target: ManageReferences, Program,
        /// OpenDeviceTerminal and ManagePlatforms.
        /// </summary>
        public override bool? CanHandleCommand (object a) {
            if (a is CommandId) {
                CommandId av = (CommandId)a;
                if (av == CommandId.ManageReferences) {
                    return true;
                }
            }

            if (a is RegisterId) {
                RegisterId id = (RegisterId)a;
                if (id == RegisterId.Program || id == RegisterId.OpenDeviceTerminal || id == RegisterId.ManagePlatforms) {
                    return true;
                }
            }

            return base.CanHandleCommand(a);
        }

        /// <summary>
        /// Each handled command returns at once, so only unrecognised commands reach the base
        /// handler.
        /// </summary>
        public override void HandleCommand (CommandContext q, object a) {
            if (a is CommandId) {
                CommandId av = (CommandId)a;
                if (av == CommandId.ManageReferences) {
                    _ArduinoProject.BuildContext.ManageLibraries();
                    return;
                }
            }

            if (a is RegisterId) {
                RegisterId id = (RegisterId)a;
                if (id == RegisterId.Program) {
                    // Passes true to BuildAndProgram.
                    _ArduinoProject.BuildAndProgram(true);
                    return;
                }
                if (id == RegisterId.OpenDeviceTerminal) {
                    _ArduinoProject.OpenDeviceTerminal();
                    return;
                }
                if (id == RegisterId.ManagePlatforms) {
                    _ArduinoProject.BuildContext.ManagePlatforms();
                    return;
                }
            }

            base.HandleCommand(q, a);
        }

        readonly ArduinoProject2 _ArduinoProject;
    }

    private class BrowseObjectImpl : ProjectItemNode2.BrowseObject {
        public BrowseObjectImpl (ArduinoProject2 project, ProjectItemNode2 item)
            : base(project, item) {
            _ArduinoProject = project;
        }

        public bool GroupSourcesByTypes {
            get { return _Project.ProjectModeSettings.GroupSourcesByTypes; }
            set {
                // Returning when the value is unchanged avoids a needless full project reload.
                if (_Project.ProjectModeSettings.GroupSourcesByTypes == value)
                    return;
                _Project.ProjectModeSettings.GroupSourcesByTypes = value;
                _Project.ForceReload();
            }
        }

        public bool GroupSourcesByPaths {
            get { return _Project.ProjectModeSettings.GroupSourcesByPaths; }
            set {
                // The same guard as GroupSourcesByTypes: ForceReload runs only on an actual
                // change.
                if (_Project.ProjectModeSettings.GroupSourcesByPaths == value)
                    return;
                _Project.ProjectModeSettings.GroupSourcesByPaths = value;
                _Project.ForceReload();
            }
        }

        readonly ArduinoProject2 _ArduinoProject;
    }

    readonly ArduinoProject2 _ArduinoProject;
}
