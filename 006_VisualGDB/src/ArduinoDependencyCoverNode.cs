/*
 * Shows a project's referenced Arduino libraries as one tree folder, whose children are the
 * packages held by a LibraryGroupNode, and lets that folder take add-new and add-existing item
 * commands. The constructor sets the folder's path to the same "arduino:libraries" id the group
 * node reports. It also attaches a nested handler that sends both commands on to the
 * ArduinoProject2 build context.
 */
using System.Collections.Generic;

class ArduinoDependencyCoverNode : ProjectSubsystemSettingsBase2<LibraryGroupNode>
{
    public ArduinoDependencyCoverNode(ConfiguredProject project, LibraryGroupNode libraries)
        : base(project, "Referenced Libraries", Images.ImageIndex.Folder_Packages_Closed, Images.ImageIndex.Folder_Packages_Open, libraries, true)
    {
        this.ItemPath = new FilePath("arduino:libraries");
        MatchesSource(libraries);
        Context = new LibraryCommandHandler(this);
    }

    protected override string GetName(LibraryGroupNode libraries)
    {
        return "Components";
    }

    protected override IEnumerable<BuildRequest3> GetChildItems(LibraryGroupNode libraries)
    {
        // Children come from the base class's source field, not from the parameter passed in.
        return source.Packages;
    }

    public override bool MatchesSource(object state)
    {
        return base.MatchesSource(state);
    }

    class LibraryCommandHandler : CommandHandlerBase
    {
        ArduinoDependencyCoverNode _Node;

        public LibraryCommandHandler(ArduinoDependencyCoverNode node)
        {
            _Node = node;
        }

        public object MenuIcon
        {
            get { return RegisterId.Packages; }
        }

        public void HandleCommand(CommandContext context, object command)
        {
            if (command is ResultCode code)
            {
                switch (code)
                {
                    // Both cases cast the node's project to ArduinoProject2, so this handler only
                    // works under that project type; any other command is ignored.
                    case ResultCode.AddNewItem:
                        ((ArduinoProject2)_Node.Project).BuildContext.AddNewSourceFile();
                        return;
                    case ResultCode.AddExistingItem:
                        ((ArduinoProject2)_Node.Project).BuildContext.AddExistingSourceFiles();
                        return;
                }
            }
        }

        public bool? QueryCommandState(object command)
        {
            if (command is ResultCode code && (code == ResultCode.AddNewItem || code == ResultCode.AddExistingItem))
                return true;
            return null;
        }
    }
}
