/// <summary>
/// A project-tree node for a SPIFFS folder that shows the partition's image file, flash offset and
/// size, and two auto-build and auto-program switches in a property grid. It also offers a command
/// to program the SPIFFS image. The folder model given to the constructor is not kept here. Accepts
/// stores the accepted point as _Folder, and both BrowseObject and FolderCommands read the
/// partition through it, so a SpiffsNode must have been accepted before either is used. The
/// switches write into settings objects reached through ccw and then call ccw.p1().
/// </summary>
class FolderNode : NodeBase<ItemKey, Images.ImageIndex, ProjectItem>
{
    private SpiffsNode _Folder;

    public FolderNode(ArduinoProject project, IProjectBuilder<ItemKey> provider, SpiffsNode folder)
      : base(project, provider, folder, Images.ImageIndex.Tree, Images.ImageIndex.Tree)
    {
        this.d_4 = new FolderCommands(this);
    }

    public override bool Accepts(object point)
    {
        if (!base.Accepts(point))
            return false;

        // The folder is taken from the accepted point, so the browse properties read whatever
        // model was last accepted; a non-SpiffsNode point sets it to null.
        this._Folder = point as SpiffsNode;
        return true;
    }

    public override PropertyBag CreatePropertyBag()
    {
        return new PropertyBag2(new BrowseObject(this), a_4, "Folder Properties");
    }

    public class BrowseObject : NodeBase<ItemKey, Images.ImageIndex, ProjectItem>.BrowseObject
    {
        private readonly FolderNode _Item;

        public BrowseObject(FolderNode item) : base (item)
        {
            _Item = item;
        }

        private te1.SpiffsSummary Summary
        {
            get { return _Item._Folder.Partition; }
        }

        public string ImageFile
        {
            get { return Summary.c; }
        }

        [PropertyDescription("SPIFFS Partition Offset", null)]
        public string FLASHOffset
        {
            // Uses the string form of d when it is not null; otherwise formats h as 0x and eight
            // lowercase hex digits, so 2621440 becomes 0x00280000.
            get { return Summary.d?.ToString() ?? string.Format("0x{0:x8}", Summary.h); }
        }

        [PropertyDescription("SPIFFS Partition Size", null)]
        public string FLASHSize
        {
            // Uses the same d-first fallback as FLASHOffset, but the hex fallback formats i
            // instead of h.
            get { return Summary.d?.ToString() ?? string.Format("0x{0:x8}", Summary.i); }
        }

        public bool BuildAutomatically
        {
            // Reads as false, not an error, when ccw.g.i is not an ArduinoBuildSubsystemSettings
            // or its flag is not true.
            get { return (_Item.ccw.g.i as VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoBuildSubsystemSettings)?.AutoBuildSPIFFSPartition == true; }
            set {
                // When ccw.g.i has another type, the assignment is dropped silently; ccw.p1() runs
                // only after the flag was written.
                if (_Item.ccw.g.i is VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoBuildSubsystemSettings s)
                {
                    s.AutoBuildSPIFFSPartition = value;
                    _Item.ccw.p1();
                }
            }
        }

        public bool ProgramAutomatically
        {
            get { return (_Item.ccw.g.f as VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings)?.AutoProgramSPIFFSPartition == true; }
            set
            {
                // Mirrors BuildAutomatically, but targets ccw.g.f as
                // ArduinoProjectSubsystemSettings.
                if (_Item.ccw.g.f is VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings s)
                {
                    s.AutoProgramSPIFFSPartition = value;
                    _Item.ccw.p1();
                }
            }
        }
    }

    public class FolderCommands : NodeBase<ItemKey, Images.ImageIndex, ProjectItem>.k
    {
        private readonly FolderNode _Owner;

        public override bool? QueryFolderEnabled(object action)
        {
            if (action is CommandId)
            {
                CommandId de = (CommandId)action;
                // Only ProgramSpiffsImage is forced on here; every other action keeps the base
                // class's answer.
                if (de == CommandId.ProgramSpiffsImage)
                    return true;
            }

            return base.QueryFolderEnabled(action);
        }

        public override void ExecuteFolderCommand(CommandContext args, object action)
        {
            if (action is CommandId)
            {
                CommandId de = (CommandId)action;
                // Handles ProgramSpiffsImage by passing the accepted folder's partition to the
                // project, then returns early so the base handler never sees this action.
                if (de == CommandId.ProgramSpiffsImage)
                {
                    ((ArduinoProject)_Owner.ccw).ProgramSpiffsImage(_Owner._Folder.Partition);
                    return;
                }
            }

            base.ExecuteFolderCommand(args, action);
        }

        public FolderCommands(FolderNode item) : base(item)
        {
            this._Owner = item;
        }
    }
}
