/*
 * Shows one BSP package as a project tree node and routes its context-menu commands. The node
 * holds a BspItemData record, and MatchesSource swaps in a fresh record with the same Alias, then
 * rebuilds path, label, icon and children from it. The nested BspCommandHandler and BrowseObject
 * reach the record through the owning item on every call, so they see the latest one. QueryStatus
 * enables each command by the kind of configuration hosting the target and by the Admin feature
 * flag, and Execute hands the chosen action to the project model or to a WPF window.
 */
using MeldeTia.Tools;
using System.Linq;

class BspPackageItem : ProjectItemNode, ITargetHolder<ProjectModel.BuildTarget>, DataItem
{
    /// <summary>
    /// Replaced on every accepted MatchesSource. The handler and the browse object read it through
    /// the item rather than keeping their own copy.
    /// </summary>
    private BspItemData data;

    object DataItem.ModelItem { get { return this.data; } }

    public ProjectModel.BuildTarget Target
    {
        get
        {
            return data.Target;
        }
    }
    public BspPackageItem(ProjectBase defaults, BspItemData itemData)
        : base(defaults, true)
    {
        // data must be set before MatchesSource, because its Alias check compares against
        // data.Alias. With the same record on both sides the check passes and the node is built
        // from it.
        this.data = itemData;
        MatchesSource(itemData);
        // The handler keeps a reference to this item, not to the record, so it sees the records
        // swapped in by later MatchesSource calls.
        Context = new BspCommandHandler(this);
    }

    public override bool MatchesSource(object source)
    {
        BspItemData other = source as BspItemData;

        // Only a record with the same Alias is accepted. On a mismatch the node keeps its old
        // record, path and label.
        if (other?.Alias != data.Alias)
        {
            return false;
        }

        data = other;
        // The UniqueID becomes the item path, and the Alias is the base of the label.
        ItemPath = new FilePath(other.UniqueID);
        this.ShortName = other.Alias;
        // At most one suffix is added, tested in this order. For example, a LoadedConfiguration
        // with IsEnabled false, a BSP path and DisplayName "Dev" gets " (Stand-alone)", not "
        // (Dev)". Hosts that are not a LoadedConfiguration keep the bare alias.
        if (other.Target.Host is ProjectConfigurations.LoadedConfiguration config)
        {
            if (config.IsEnabled)
            {
                this.ShortName += " (inactive)";
            }
            else if (config.HasBspPath)
            {
                this.ShortName += " (Stand-alone)";
            }
            else if (config.DisplayName != null)
            {
                this.ShortName += " (" + config.DisplayName + ")";
            }
        }
        Metadata = ProjectHost.ImageIndex.Chip;
        // Children are rebuilt from an array snapshot of the record's Children.
        UpdateChildren(data.Children.ToArray());
        return true;
    }

    public override BrowseObjectBase Validate()
    {
        // Entries come from the edit manager's Resolve for this item, and its out value is
        // discarded.
        return new ItemSet(new BrowseObject(this), Label, "BSP Properties")
        {
            Entries = Project.EditManager.Resolve(this, null, out _)
        };
    }

    /// <summary>
    /// If any selected item is not a BspPackageItem the result is Denied, otherwise Allowed. An
    /// empty selection therefore gives Allowed.
    /// </summary>
    public SetupOptions EvaluateSupport(System.Collections.Generic.IEnumerable<DataItem> items)
    {
        DataItem other = items.FirstOrDefault((DataItem item) => !(item is BspPackageItem));

        if (other != null)
        {
            return SetupOptions.Denied;
        }

        return SetupOptions.Allowed;
    }

    private class BspCommandHandler : CommandHandlerBase
    {
        private readonly BspPackageItem item;

        public BspCommandHandler(BspPackageItem item)
        {

            this.item = item;
        }

        /// <summary>
        /// Names the context menu that this handler supplies.
        /// </summary>
        public object CommandId { get { return global::CommandId.BspItemMenu; } }

        /// <summary>
        /// CommandId values run BSP actions against data.f. A ResultCode of GoToDeclaration opens the
        /// statement that defines the same target. Anything else is ignored.
        /// </summary>
        void CommandHandlerBase.HandleCommand(CommandContext context, object command) => Execute(context, command);

        /// <summary>
        /// Both interface members forward to the public methods, so those methods can also be
        /// called directly.
        /// </summary>
        bool? CommandHandlerBase.QueryCommandState(object command) => QueryStatus(command);

        public void Execute(CommandContext context, object command)
        {
            if (command is global::CommandId)
            {
                global::CommandId id = (global::CommandId)command;
                // The cast happens before the switch, so every CommandId, listed or not, requires
                // the project to be an EmbeddedCMakeProject.
                EmbeddedCMakeProject project = (EmbeddedCMakeProject)this.item.Project;

                // CommandId values not listed here are ignored.
                switch (id)
                {
                    case global::CommandId.RetargetBsp:
                        VisualGDB.Common_GUI.WPF.Embedded.Classic.BSPRetargetWindow.Run(project, this.item.data.Target);
                        break;
                    case global::CommandId.ManageFrameworks:
                        VisualGDB.Common_GUI.WPF.Embedded.Classic.ManageFrameworkReferencesWindow.Run(project, this.item.data.Target);
                        break;
                    case global::CommandId.ConvertToStandaloneProject:
                        project.Model.ConvertToStandaloneProject(this.item.data.Target);
                        break;
                    case global::CommandId.ExportBsp:
                        project.Model.ExportBsp(this.item.data.Target);
                        break;
                    case global::CommandId.CopyUnderSourceControl:
                        project.Model.CopyBspOrTestFramework(this.item.data.Target);
                        break;
                }
            }
            else if (command is ResultCode)
            {
                ResultCode code = (ResultCode)command;
                if (code == ResultCode.GoToDeclaration)
                {
                    this.item.Project.GoToDeclaration(this.item.data.Target);
                }
            }
        }

        public bool? QueryStatus(object command)
        {
            if (command is global::CommandId)
            {
                global::CommandId id = (global::CommandId)command;

                switch (id)
                {
                    case global::CommandId.RetargetBsp:
                        // Retargeting is offered for every host except a ManagedConfiguration,
                        // including hosts that are not configurations at all.
                        return !(this.item.data.Target.Host is ProjectConfigurations.ManagedConfiguration);
                    case global::CommandId.ManageFrameworks:
                        return true;
                    case global::CommandId.ConvertToStandaloneProject:
                        // ConvertToStandaloneProject requires the Admin feature and a LoadedConfiguration with no BSP path
                        // that is not a ManagedConfiguration. When the host is not a
                        // LoadedConfiguration, the ?. yields null and null == false is false.
                        return FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false) && (this.item.data.Target.Host as ProjectConfigurations.LoadedConfiguration)?.HasBspPath == false && !(this.item.data.Target.Host is ProjectConfigurations.ManagedConfiguration);
                    case global::CommandId.ExportBsp:
                        // ExportBsp is the counterpart of ConvertToStandaloneProject: it needs a LoadedConfiguration that has a
                        // BSP path.
                        return FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false) && (this.item.data.Target.Host as ProjectConfigurations.LoadedConfiguration)?.HasBspPath == true;
                    case global::CommandId.CopyUnderSourceControl:
                        // CopyUnderSourceControl additionally requires an empty or null OutputPath.
                        return FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false) && this.item.data.Target.Host is ProjectConfigurations.LoadedConfiguration config && !config.HasBspPath && string.IsNullOrEmpty(config.OutputPath) && !(config is ProjectConfigurations.ManagedConfiguration);
                }
            }
            else if (command is ResultCode)
            {
                ResultCode code = (ResultCode)command;
                if (code == ResultCode.GoToDeclaration)
                {
                    return true;
                }
            }

            // Returning null leaves unlisted commands and other ResultCode values undecided by
            // this handler.
            return null;
        }
    }

    public class BrowseObject
    {
        private readonly BspPackageItem _Item;

        public BrowseObject(BspPackageItem item)
        {
            _Item = item;
        }
        public string Alias { get { return _Item.data.Alias; } }
        /// <summary>
        /// Each property re-reads the item's current record. It returns null when the host is not a
        /// LoadedConfiguration or when any link in the BSP chain is null.
        /// </summary>
        private ProjectConfigurations.LoadedConfiguration Extension { get { return _Item.data.Target?.Host as ProjectConfigurations.LoadedConfiguration; } }
        public string ID { get { return Extension?.LoadedBsp?.BSP?.PackageID; } }
        public string Name { get { return Extension?.LoadedBsp?.BSP?.PackageDescription; } }
        public string Version { get { return Extension?.LoadedBsp?.BSP?.PackageVersion; } }
        public string Location { get { return Extension?.LoadedBsp?.Directory; } }
        public string DeviceName { get { return Extension?.DisplayName; } }
    }
}
