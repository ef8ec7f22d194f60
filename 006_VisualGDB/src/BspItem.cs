/*
 * A tree item that stands for one BSP component configuration held in _Value. Refresh accepts only
 * a ComponentConfig with the same d as the current one, then rebuilds the path, label suffix, icon
 * and children from it. The nested command handler turns menu commands into host calls on the
 * item's build target. BspItem feeds BrowseObject to the property grid. BrowseObject reads package
 * fields from _Value on every access, so it always shows the state after the latest Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;

class BspItem : ProjectItemBase, IFileSource<ProjectModel.BuildTarget>, DataItem
{
    /// <summary>
    /// Current configuration. It is replaced on every accepted Refresh and read by Target, the
    /// commands and BrowseObject.
    /// </summary>
    private ComponentConfig _Value;

    object DataItem.ModelItem
    {
        get { return _Value; }
    }

    public ProjectModel.BuildTarget Target
    {
        get { return _Value.b; }
    }

    public BspItem(ProjectBase owner, ComponentConfig extension)
        : base(owner, true)
    {
        // _Value must be set before Refresh, because Refresh compares the new d against _Value.d.
        // A null extension therefore throws inside Refresh.
        _Value = extension;
        Refresh(extension);
        d_4 = new BspItemCommands(this);
    }

    public override bool Refresh(object aValue)
    {
        var extension = aValue as ComponentConfig;
        // Returning false tells the caller this item cannot represent the value: it is either not
        // a ComponentConfig or has a different d.
        if (extension?.d != _Value.d)
            return false;

        _Value = extension;
        v = new FilePath(extension.UniqueID);
        c1 = extension.d;
        // Only one suffix is added, in priority order: inactive, then stand-alone (k), then the j
        // value. Example: label "Board" with a false and k true becomes "Board (Stand-alone)".
        if (extension.b.h1 is ProjectConfigurations.LoadedConfiguration hw)
        {
            if (((ProjectConfigurations.ConfigurationBase)hw).a)
                c1 += " (inactive)";
            else if (hw.k)
                c1 += " (Stand-alone)";
            else if (hw.j != null)
                c1 += " (" + hw.j + ")";
        }

        c_6 = ProjectHost.ImageIndex.Chip;
        t(_Value.h.ToArray());
        return true;
    }

    public override PropertyBag GetProperties()
    {
        PropertyBag2 properties = new PropertyBag2(new BrowseObject(this), a_4, "BSP Properties");
        CMakeStatement.CMakeCommandInfo handle;
        // Extra property rows come from the project's r6.c. The out handle is not used here.
        properties.AdditionalProperties = ccw.r6.c(this, null, out handle);
        return properties;
    }

    /// <summary>
    /// Move is allowed only when every dragged item is a BspItem; one item of another type gives
    /// None. An empty sequence also gives Move.
    /// </summary>
    public DropEffect GetDropEffect(IEnumerable<DataItem> items)
    {
        if (items.FirstOrDefault(x => !(x is BspItem)) != null)
            return DropEffect.None;
        return DropEffect.Move;
    }

    private class BspItemCommands : CommandHandlerBase
    {
        private readonly BspItem _Item;

        public BspItemCommands(BspItem item)
        {
            _Item = item;
        }

        public object CommandId
        {
            get { return ItemCommand.BspItemMenu; }
        }

        public void Execute(CommandContext sender, object command)
        {
            // Properties goes to the project's y8 with the build target. Each ItemCommand case
            // casts the owner to EmbeddedCMakeProject and passes the target to a host or window
            // call.
            if (command is ContextCommand c)
            {
                if (c == ContextCommand.Properties)
                    _Item.ccw.y8(_Item._Value.b);
            }
            else if (command is ItemCommand c2)
            {
                EmbeddedCMakeProject project = (EmbeddedCMakeProject)_Item.ccw;
                switch (c2)
                {
                    case ItemCommand.BSPRetarget:
                        BSPRetargetWindow.Run(project, _Item._Value.b);
                        break;

                    case ItemCommand.ManageFrameworkReferences:
                        ManageFrameworkReferencesWindow.Run(project, _Item._Value.b);
                        break;

                    case ItemCommand.UpgradeBSPVersion:
                        project.Host.o(_Item._Value.b);
                        break;

                    case ItemCommand.SwitchToLatestBSPVersion:
                        project.Host.i1(_Item._Value.b);
                        break;
                    case ItemCommand.RemoveItemWithUserConfirmation:
                        project.Host.i(_Item._Value.b);
                        break;
                }
            }
        }

        public bool? CanExecute(object command)
        {
            // Returns true or false only for the commands listed; any other command gets null.
            if (command is ContextCommand c)
            {
                if (c == ContextCommand.Properties)
                    return true;
            }
            else if (command is ItemCommand c2)
                switch (c2)
                {
                    case ItemCommand.BSPRetarget:
                        return !(_Item._Value.b.h1 is ProjectConfigurations.ManagedConfiguration);
                    case ItemCommand.ManageFrameworkReferences:
                        return true;
                    case ItemCommand.UpgradeBSPVersion:

                        // Upgrade requires the BSP management feature flag, a LoadedConfiguration
                        // that is not stand-alone, and no ManagedConfiguration. For any other
                        // configuration type, ?.k is null, so the comparison with false fails.
                        return FeatureFlags.a(FeatureFlags.FeatureSwitch.BspManagement, false) && (_Item._Value.b.h1 as ProjectConfigurations.LoadedConfiguration)?.k == false && !(_Item._Value.b.h1 is ProjectConfigurations.ManagedConfiguration);

                    case ItemCommand.SwitchToLatestBSPVersion:
                        // Switching to the latest version is the opposite case: only stand-alone
                        // (k true) loaded configurations qualify.
                        return FeatureFlags.a(FeatureFlags.FeatureSwitch.BspManagement, false) && (_Item._Value.b.h1 as ProjectConfigurations.LoadedConfiguration)?.k == true;
                    case ItemCommand.RemoveItemWithUserConfirmation:
                        // Removal requires the feature flag, a loaded configuration that is not
                        // stand-alone, an empty or null dvd, and no ManagedConfiguration.
                        return FeatureFlags.a(FeatureFlags.FeatureSwitch.BspManagement, false) && _Item._Value.b.h1 is ProjectConfigurations.LoadedConfiguration rrr && !rrr.k && string.IsNullOrEmpty(rrr.dvd) && !(rrr is ProjectConfigurations.ManagedConfiguration);
                }

            return null;
        }
    }

    /// <summary>
    /// Every property returns null when the build target or its h1 is missing or is not a
    /// LoadedConfiguration.
    /// </summary>
    public class BrowseObject
    {
        private readonly BspItem _Item;

        public BrowseObject(BspItem item)
        {
            _Item = item;
        }

        public string Alias
        {
            get { return _Item._Value.d; }
        }

        private ProjectConfigurations.LoadedConfiguration Extension
        {
            get { return _Item._Value.b?.h1 as ProjectConfigurations.LoadedConfiguration; }
        }

        public string ID
        {
            get { return Extension?.b?.BSP?.PackageID; }
        }

        public string Name
        {
            get { return Extension?.b?.BSP?.PackageDescription; }
        }

        public string Version
        {
            get { return Extension?.b?.BSP?.PackageVersion; }
        }

        public string Location
        {
            get { return Extension?.b?.Directory; }
        }

        public string DeviceName
        {
            get { return Extension?.j; }
        }
    }
}
