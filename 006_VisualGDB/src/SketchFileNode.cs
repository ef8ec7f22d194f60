/*
 * Represents a sketch source file in the Arduino project tree and marks the project's main sketch
 * with its own icon. Whether the file is the main sketch is worked out once, in the constructor,
 * and kept in _IsMainSketchFile. MatchesSource re-checks it against the current settings, and
 * SketchFileCommands relies on it to offer "set as main sketch" only for files that are not
 * already the main one. ComputeCheckState accepts a drag only when it carries sketch nodes alone.
 */
using System.Collections.Generic;
using System.Linq;

class SketchFileNode : FileNode, DataItem {
    public SketchFileNode (ArduinoProject2 project, SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode file, ExpandOptions options)
        : base(project, file, options) {
        _ArduinoProject = project;
        _IsMainSketchFile = project.IsSameSketchFile(project.SketchSettings.MainSketchFile, file.FullPath);
        if (_IsMainSketchFile)
            Metadata = Images.ImageIndex.File_Arduino_Main;

        Context = new SketchFileCommands(this);
    }

    object DataItem.ModelItem {
        get { return Item; }
    }

    /// <summary>
    /// A node whose stored main-sketch flag no longer agrees with the project's current main sketch
    /// setting reports no match, so a stale icon and command state are never reused. Without a
    /// project the check is skipped.
    /// </summary>
    public override bool MatchesSource (object source) {
        if (_ArduinoProject != null && _ArduinoProject.IsSameSketchFile(_ArduinoProject.SketchSettings.MainSketchFile, Item.FullPath) != _IsMainSketchFile)
            return false;

        return base.MatchesSource(source);
    }

    /// <summary>
    /// Returns Move when every item in the set is a sketch node, including when the set is empty;
    /// otherwise None (the drop is refused).
    /// </summary>
    public SetupOptions ComputeCheckState (IEnumerable<DataItem> items) {
        int otherItems = items.Count(i => !(i is SketchFileNode));
        if (otherItems == 0)
            return SetupOptions.Move;
        return SetupOptions.None;
    }

    private class SketchFileCommands : CommandHandlerBase {
        public SketchFileCommands (SketchFileNode node) {
            _Node = node;
        }

        public object Context {
            get { return null; }
        }

        public void HandleCommand (CommandContext q, object command) {
            if (command is RegisterId) {
                RegisterId id = (RegisterId)command;
                if (id == RegisterId.SetAsMainSketch && !_Node._IsMainSketchFile)
                    (_Node.Project as ArduinoProject2)?.SetMainSketch(_Node.Item.FullPath);
            }
        }

        /// <summary>
        /// Returns null, not false, for anything else, so the command state is left undecided
        /// rather than disabled.
        /// </summary>
        public bool? QueryCommandState (object command) {
            if (command is RegisterId) {
                RegisterId id = (RegisterId)command;
                if (id == RegisterId.SetAsMainSketch && !_Node._IsMainSketchFile)
                    return true;
            }

            return null;
        }

        SketchFileNode _Node;
    }

    readonly ArduinoProject2 _ArduinoProject;
    readonly bool _IsMainSketchFile;
}
