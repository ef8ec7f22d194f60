/*
 * Shows a project's SPIFFS image as a tree node with a properties view and a "program SPIFFS
 * image" command. The SpiffsNode is not passed to the base class in a way this class keeps; it is
 * stored only when MatchesSource succeeds. BrowseObject and SpiffsFolderCommands both read its
 * Partition, so they depend on a successful MatchesSource call having come first. The automatic
 * build and program flags are written into the project's build and project settings, and a
 * configuration file update is then requested.
 */
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

class SpiffsFolderNode : ProjectItemNode4<ConfiguredProject, Images.ImageIndex, BuildTargetNode> {
    public SpiffsFolderNode (ArduinoProject2 project, IProjectBuilder<ConfiguredProject> builder, SpiffsNode node)
        : base(project, builder, node, Images.ImageIndex.Tree, Images.ImageIndex.Tree) {
        Context = new SpiffsFolderCommands(this);
    }

    public override bool MatchesSource (object source) {
        if (!base.MatchesSource(source))
            return false;

        // A source that passes the base check but is not a SpiffsNode leaves this field null, so
        // later Partition reads would fail.
        _SpiffsNode = source as SpiffsNode;
        return true;
    }

    public override BrowseObjectBase Validate () {
        // Wraps the browse object in an item set with the node's label and the title "Folder
        // Properties".
        return new ItemSet(new BrowseObject(this), Label, "Folder Properties");
    }

    public class BrowseObject : ProjectItemNode4<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.BrowseObject {
        public BrowseObject (SpiffsFolderNode item) : base(item) {
            _Item = item;
        }

        ArduinoBuildSubsystem.SpiffsImageBuilder Summary {
            get { return _Item._SpiffsNode.Partition; }
        }

        public string ImageFile {
            get { return Summary.ImagePath; }
        }

        [PropertyDisplay("SPIFFS Partition Offset", null)]
        public string FLASHOffset {
            // A lookup error's text replaces the number. Otherwise the start is shown as eight
            // zero-padded hex digits, for example 2686976 gives "0x00290000".
            get { return Summary.LookupError?.ToString() ?? string.Format("0x{0:x8}", Summary.PartitionStart); }
        }
        [PropertyDisplay("SPIFFS Partition Size", null)]
        public string FLASHSize {
            get { return Summary.LookupError?.ToString() ?? string.Format("0x{0:x8}", Summary.PartitionSize); }
        }

        public bool BuildAutomatically {
            // Reads false when the build settings are not Arduino build settings.
            get { return (((ProjectBase)_Item.Project).ProjectSettings2.Build as ArduinoBuildSubsystemSettings)?.AutoBuildSPIFFSPartition ?? false; }
            set {
                // When the settings are of another type, the new value is dropped and no update is
                // requested.
                ArduinoBuildSubsystemSettings s = ((ProjectBase)_Item.Project).ProjectSettings2.Build as ArduinoBuildSubsystemSettings;
                if (null != s) {
                    s.AutoBuildSPIFFSPartition = value;
                    _Item.Project.RequestConfigurationFileUpdate();
                }
            }
        }
        public bool ProgramAutomatically {
            get { return (((ProjectBase)_Item.Project).ProjectSettings2.Project as ArduinoProjectSubsystemSettings)?.AutoProgramSPIFFSPartition ?? false; }
            set {
                // The same as BuildAutomatically, except the flag lives in the project settings,
                // not the build settings.
                ArduinoProjectSubsystemSettings s = ((ProjectBase)_Item.Project).ProjectSettings2.Project as ArduinoProjectSubsystemSettings;
                if (null != s) {
                    s.AutoProgramSPIFFSPartition = value;
                    _Item.Project.RequestConfigurationFileUpdate();
                }
            }
        }

        readonly SpiffsFolderNode _Item;
    }

    public class SpiffsFolderCommands : ProjectItemNode4<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.ContextMenuHandler {
        public SpiffsFolderCommands (SpiffsFolderNode node)
            : base(node) {
            _Node = node;
        }

        /// <summary>
        /// Adds ProgramSpiffsImage on top of the base handler's commands.
        /// </summary>
        public override bool? CanExecuteCommand (object command) {
            if (command is RegisterId) {
                RegisterId id = (RegisterId)command;
                if (id == RegisterId.ProgramSpiffsImage)
                    return true;
            }

            return base.CanExecuteCommand(command);
        }

        public override void ExecuteCommand (CommandContext q, object command) {
            if (command is RegisterId) {
                RegisterId id = (RegisterId)command;
                if (id == RegisterId.ProgramSpiffsImage) {
                    ((ArduinoProject2)_Node.Project).ProgramSpiffsImage(_Node._SpiffsNode.Partition);
                    return;
                }
            }

            base.ExecuteCommand(q, command);
        }

        SpiffsFolderNode _Node;
    }

    SpiffsNode _SpiffsNode;
}
