/*
 * Shows one Arduino library as a project tree node and lets the user act on it. The constructor
 * loads the node from its LibraryItem and attaches LibraryItemCommands, which routes the
 * Properties command to the build context's library editor. BrowseObjectImpl exposes the library's
 * name, source directory and whether it has an archive file, reading each through the node's item
 * on every access. SetLoading asks the user to confirm before passing the library's source
 * directory to UpdateIncludes.
 */
using System;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel;

class LibraryItemNode : ProjectItemNode2, IBrowsable {
    public LibraryItemNode (ArduinoProject2 project, LibraryItem item)
        : base(project, item, false, true) {
        _ArduinoProject = project;
        LoadFromItem(item);
        Context = new LibraryItemCommands(project, item);
    }

    public override ConfigureResult NodeKind {
        get { return ConfigureResult.e; }
    }

    /// <summary>
    /// The value argument is not read. Nothing happens unless the user answers yes. Any exception
    /// is shown through HandleException instead of reaching the caller.
    /// </summary>
    public void SetLoading (bool value) {
        try {
            if (MessageDialogs.AskYesNo("This will remove all #include<> statements for headers from '" + Label + "'. Proceed?", new object[0]))
                _ArduinoProject.BuildContext.UpdateIncludes(null, new string[] { ((LibraryItem)Item).a.a.SourceDirectory });
        }
        catch (Exception ex) {
            MessageDialogs.HandleException(ex);
        }
    }

    protected override object CreateBrowseObject () {
        return new BrowseObjectImpl(Project, this);
    }

    private class LibraryItemCommands : ProjectItemNode2.ItemCommandTarget {
        public LibraryItemCommands (ArduinoProject2 project, LibraryItem item)
            : base(project, item, default(RegisterId?)) {
            _Item = item;
            _ArduinoProject = project;
        }

        /// <summary>
        /// Claims Properties for itself and leaves every other command to the base target.
        /// </summary>
        public override bool? CanHandleCommand (object command) {
            if (command is ResultCode) {
                ResultCode code = (ResultCode)command;
                if (code == ResultCode.Properties)
                    return true;
            }
            return base.CanHandleCommand(command);
        }

        public override void HandleCommand (CommandContext q, object command) {
            if (command is ResultCode) {
                ResultCode code = (ResultCode)command;
                // The item and both links of the chain are checked for null so a missing library
                // raises a clear message instead of a NullReferenceException. After this branch
                // the command still reaches base.HandleCommand.
                if (code == ResultCode.Properties) {
                    ArduinoProject buildContext = _ArduinoProject.BuildContext;
                    Library library = _Item?.a?.a;
                    if (library == null)
                        throw new Exception("Failed to retrieve the original library object");
                    buildContext.EditLibraryProperties(library);
                }
            }
            base.HandleCommand(q, command);
        }

        readonly LibraryItem _Item;
        readonly ArduinoProject2 _ArduinoProject;
    }

    public class BrowseObjectImpl : ProjectItemNode2.BrowseObject {
        public BrowseObjectImpl (ConfiguredProject project, LibraryItemNode item)
            : base(project, item) {
        }

        /// <summary>
        /// Null when the node's item is not a LibraryItem. The properties below then return null,
        /// or false for ProducesArchiveFile.
        /// </summary>
        LibraryInfo Extension {
            get {
                return (_Item.Item as LibraryItem)?.a;
            }
        }
        public string SourceDirectory {
            get { return Extension?.a?.SourceDirectory; }
        }
        public string LibraryName {
            get { return Extension?.a?.Name; }
        }
        public bool ProducesArchiveFile {
            get {
                // True only for a non-empty archive path, so both a null and an empty ArchiveFile
                // count as no archive.
                return !string.IsNullOrEmpty(Extension?.a?.ArchiveFile);
            }
        }
    }

    readonly ArduinoProject2 _ArduinoProject;
}
