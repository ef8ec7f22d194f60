/*
 * Represents a sketch file node that records at construction whether its path is the project's
 * main sketch and uses that flag to pick the main-sketch icon. The Set As Main Sketch command is
 * offered only to non-main sketches. Accepts returns false once the path's main-sketch status no
 * longer matches the recorded flag.
 */
using System.Linq;

class MainSketchNode : SketchNodeBase, DataItem
{
    private readonly ArduinoProject _Project;
    private readonly bool _IsMainSketch;

    public MainSketchNode(ArduinoProject project, SourceNodeBase<ItemKey, Images.ImageIndex, ProjectItem>.FileNode entry, IProjectBuilder<ArduinoProject> services)
      : base(project, entry, services)
    {
        this._Project = project;
        this._IsMainSketch = project.IsMainSketchPath(project.ProjectModeSettings.MainSketchFile, entry.l);
        if (this._IsMainSketch)
        {
            this.c_6 = Images.ImageIndex.File_Arduino_Main;
        }
        this.d_4 = new MainSketchCommands(this);
    }

    object DataItem.ModelItem
    {
        get
        {
            return base.c;
        }
    }

    public override bool Accepts(object point)
    {
        // The check is skipped when _Project is null; after the main-sketch setting changes, a
        // node built earlier returns false here.
        if (this._Project != null && this._Project.IsMainSketchPath(this._Project.ProjectModeSettings.MainSketchFile, base.c.l) != this._IsMainSketch)
            return false;

        return base.Accepts(point);
    }

    public DropEffect EvaluateChildren(System.Collections.Generic.IEnumerable<DataItem> objectsToSetValue)
    {
        int count = objectsToSetValue.Count(s => !(s is MainSketchNode));
        // Empty input, or input of only MainSketchNode items, gives zero. So dragging two sketches
        // yields AllowChildrenReadOnly, while a sketch plus any other item yields ReadWrite.
        if (count == 0)
            return DropEffect.AllowChildrenReadOnly;

        return DropEffect.ReadWrite;
    }

    private class MainSketchCommands : CommandHandlerBase
    {
        private readonly MainSketchNode _Node;

        public MainSketchCommands(MainSketchNode item)
        {
            this._Node = item;
        }

        public object Context
        {
            get
            {
                return null;
            }
        }

        public void ExecuteCommand(CommandContext args, object action)
        {
            if (action is CommandId)
            {
                CommandId de = (CommandId)action;
                // Does nothing for the current main sketch, or when ccw is not an ArduinoProject.
                if (de == CommandId.SetAsMainSketch && !_Node._IsMainSketch)
                {
                    (_Node.ccw as ArduinoProject)?.SetMainSketch(_Node.c.l);
                }
            }
        }

        public bool? QueryEnabled(object action)
        {
            if (action is CommandId)
            {
                CommandId de = (CommandId)action;
                if (de == CommandId.SetAsMainSketch && !_Node._IsMainSketch)
                    return true;
            }

            // Returns null rather than false for actions this handler does not decide.
            return null;
        }
    }
}
