/*
 * Backs two project-tree nodes. The first is a linker script item tied to an embedded CMake build
 * target; its commands edit the target's ld.script property and the script file on disk. The
 * second is an Arduino folder handler that routes files added, renamed or removed in the tree into
 * the sketch settings or into library source directories. Arduino dialogs for libraries, platforms
 * and library properties write their results back through the project object, and UpdateIncludes
 * rewrites the #include block of the main sketch to match added or removed libraries. Most edits
 * end by refreshing the project or requesting a configuration file update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using System.Collections.ObjectModel;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

partial class LinkerScriptItem : ProjectItemNode, ITargetHolder<ProjectModel.BuildTarget>, IBrowsable
{
    /// <summary>
    /// Backing store for Info; replaced by the constructor and again by every successful
    /// MatchesSource call.
    /// </summary>
    ProjectReference g;

    public ProjectReference Info
    {
        get
        {
            return g;
        }
        private set
        {
            g = value;
        }
    }
    public LinkerScriptItem(EmbeddedCMakeProject a, ProjectReference b) : base(a, false)
    {
        // Info is set directly and then again through MatchesSource, which also derives ItemPath
        // and ShortName from the reference's Name.
        Info = b;
        MatchesSource(b);

        Metadata = ProjectHost.ImageIndex.Script;
        Context = new LinkerScriptCommands(this);
    }

    public ProjectModel.BuildTarget Target
    {
        get
        {
            return Info.Project;
        }
    }
    /// <summary>
    /// Accepts only a ProjectReference. On a match it adopts it as Info and rebuilds ItemPath (the
    /// name plus its normalized form) and ShortName, so a Name ending in app.ld gives ShortName
    /// app.ld. Any other object, null included, returns false and leaves the item unchanged.
    /// </summary>
    public override bool MatchesSource(object a)
    {
        ProjectReference b = a as ProjectReference;
        if (b != null)
        {
            Info = b;
            ItemPath = new FilePath(b.Name, PathUtils.NormalizePath(b.Name), false);
            ShortName = PathHelper.GetFileName(b.Name);
            return (true);
        }

        return (false);
    }
    public EmbeddedTargetNode Configuration
    {
        get
        {
            return (((EmbeddedCMakeProject)Project).Model);
        }
    }
    /// <summary>
    /// Picks ConfigureResult.d when the reference has a path, otherwise ConfigureResult.c.
    /// </summary>
    public ConfigureResult ItemType
    {
        get
        {
            if (Info.HasPath)
                return ConfigureResult.d;
            return ConfigureResult.c;
        }
    }
    public string Items
    {
        get
        {
            return Info.Path;
        }
    }
    /// <summary>
    /// Mirrors Info.HasPath.
    /// </summary>
    public bool Toolchain
    {
        get
        {
            return Info.HasPath;
        }
    }
    /// <summary>
    /// Does nothing for a reference without a path. Otherwise it clears the target's ld.script
    /// property and deletes the script file named by Info.Name when a is true. It then requests a
    /// configuration file update so the cleared property is written out.
    /// </summary>
    public void RemoveScript(bool a)
    {
        if (!Info.HasPath)
            return;

        ConfigValueParser.SetString(Configuration.GetTargetPropertyList(Info.Project).GetProperty("ld.script", true), "");

        if (a)
            System.IO.File.Delete(Info.Name);

        Project.RequestConfigurationFileUpdate();
    }

    /// <summary>
    /// True only when the target's host is a ConfigurationBase whose owner's host is a
    /// LoadedConfiguration and not a ManagedConfiguration. A null target, another host type or a
    /// missing owner all give false.
    /// </summary>
    private static bool IsLoadedConfiguration(ProjectModel.BuildTarget a)
    {
        ProjectConfigurations.ConfigurationBase d = (a != null ? a.Host : null) as ProjectConfigurations.ConfigurationBase;
        if (d != null)
        {
            ProjectModel.TargetHost c = d.ConfigOwner?.Host;
            if (c is ProjectConfigurations.ManagedConfiguration)
                return false;
            return c is ProjectConfigurations.LoadedConfiguration;
        }
        return false;
    }
    /// <summary>
    /// For a reference without a path whose file exists, and only in a loaded configuration, marks
    /// the file read-only before it is opened. The file is opened in the editor and true is
    /// returned in every case.
    /// </summary>
    public override bool Validate2()
    {
        if (!Info.HasPath && System.IO.File.Exists(Info.Name))
        {
            if (IsLoadedConfiguration(Info.Project))
            {
                if (System.IO.File.Exists(Info.Name))
                {
                    System.IO.FileAttributes b = System.IO.File.GetAttributes(Info.Name);
                    // The mask test leaves the other attributes intact; only ReadOnly is added,
                    // and only if it is missing.
                    if ((b & System.IO.FileAttributes.ReadOnly) != System.IO.FileAttributes.ReadOnly)
                        System.IO.File.SetAttributes(Info.Name, b | System.IO.FileAttributes.ReadOnly);
                }
            }
        }

        HostHelpers.AppServices.ProjectRegistry.OpenFile(PathUtils.NormalizePath(Info.Name), -1, -1, ExportFlags.b);
        return true;
    }
    /// <summary>
    /// The ld.script property is set to the new name first. Then the file is moved, and a rename
    /// scope for the old and new paths is created and disposed at once. Only after that are
    /// Info.Name and, through MatchesSource, ItemPath and ShortName updated. For example, Info.Name
    /// ending in old.ld and a = new.ld moves the file to new.ld in the same folder.
    /// </summary>
    public void Rename(string a)
    {
        ConfigValueParser.SetString(Configuration.GetTargetPropertyList(Info.Project).GetProperty("ld.script", true), a);
        
        string c = PathHelper.ReplaceFileName(Info.Name, a);
        System.IO.File.Move(Info.Name, c);
        Project.CreateRenameScope(Info.Name, c).Dispose();
        Info.Name = c;
        MatchesSource(Info);
        Project.RequestConfigurationFileUpdate();
    }
    public void OnChanged(string a)
    {
        return;
    }
    public override BrowseObjectBase Validate()
    {
        // Wraps a BrowseObject for this item in an ItemSet captioned with the item's Label and
        // "Linker Script Properties".
        ItemSet newParam = new ItemSet(new BrowseObject(this), Label, "Linker Script Properties");
        return (newParam);
    }
    public partial class BrowseObject
    {
        readonly LinkerScriptItem _Item;

        public BrowseObject(LinkerScriptItem embeddedResourceItem)
        {
            _Item = embeddedResourceItem;
        }
        public string Path
        {
            get
            {
                // The null-conditional yields null instead of throwing when Info is null.
                return _Item.Info?.Name;
            }
        }
        public bool IsDefault
        {
            get
            {
                // Comparing with != true makes a null Info count as default, just like a reference
                // with no path.
                return (_Item.Info?.HasPath != true);
            }
        }
    }

    private partial class LinkerScriptCommands : CommandHandlerBase
    {
        readonly LinkerScriptItem a;

        public LinkerScriptCommands(LinkerScriptItem a)
        {
            this.a = a;
        }
        public object Command
        {
            get
            {
                return CommandId.LinkerScriptMenu;
            }
        }

        /// <summary>
        /// Only CopyLinkerScript is acted on; it asks the embedded model to copy the script for the
        /// item's build target. The parameter a shadows the field a, hence the this.a qualifiers.
        /// </summary>
        public void HandleCommand(CommandContext b, object a)
        {
            if (a is CommandId)
            {
                CommandId c = (CommandId)a;
                if (c == CommandId.CopyLinkerScript)
                    this.a.Configuration.CopyLinkerScript(this.a.Info.Project);
            }
            return;
        }
        /// <summary>
        /// CopyLinkerScript is enabled only while the reference has no path; any other command
        /// returns null.
        /// </summary>
        public bool? QueryCommandState(object a)
        {
            if (a is CommandId)
            {
                CommandId b = (CommandId)a;
                if (b == CommandId.CopyLinkerScript)
                {
                    return !this.a.Info.HasPath;
                }
            }
            return (default(bool?));
        }
    }
}

partial class ArduinoProject : FolderNodeBase
{
    /// <summary>The statement builder that exposes the board's arduino_cflags statement.</summary>
    readonly ArduinoCFlagsSubsystem e;
    /// <summary>The Arduino project whose sketch and libraries this handler edits.</summary>
    readonly ArduinoProject2 o;
    /// <summary>Gives the flags definition of the project's board to the statement builder.</summary>
    readonly ArduinoCFlagsStatementFactory l;

    /// <summary>
    /// Each instance builds its own cflags subsystem and statement factory around the same Arduino
    /// project; CreateScope hands both on.
    /// </summary>
    public ArduinoProject(ArduinoProject2 a) : base(a)
    {
        e = new ArduinoCFlagsSubsystem();
        o = a;
        l = new ArduinoCFlagsStatementFactory(a);
    }
    /// <summary>
    /// Lowercasing makes the test case-insensitive: main.CPP counts, while .h, .cc and .ino do not.
    /// </summary>
    private static bool IsSourceFile(string a)
    {
        string b = PathHelper.GetExtension(a).ToLower();
        return (b == ".c" || b == ".cxx" || b == ".cpp");
    }


    /// <summary>
    /// Sorts added files by target kind. For a ProjectItemInfo target, sketches and sources must
    /// sit directly in the project location. Paths with a separator are collected in f for a
    /// warning, .ino files go into a virtual sketch folder, and other sources are added relative to
    /// the project file's folder. Any other file is recorded once in OtherFiles. For a LibraryItem,
    /// files outside the source directory may be copied into it. Any other target kind throws.
    /// </summary>
    public override void WriteFolders(BuildTargetNode e, ChildItemNode[] d, BuildSession b, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder a, AddOptions c = AddOptions.c)
    {
        List<string> f = new List<string>();
        List<ChildItemNode> n = new List<ChildItemNode>();
        if (e is ProjectItemInfo)
        {
            o.RequestConfigurationFileUpdate();
            // g is rooted at the folder holding the project file and h at the project location.
            // Sketches and sources are tested against h, while other files are stored relative to
            // g.
            DebugContext g = new DebugContext(System.IO.Path.GetDirectoryName(o.ProjectFilePath), ItemSortOrder.c);
            DebugContext h = new DebugContext(o.ProjectLocation.DisplayPath, ItemSortOrder.c);

            foreach (var file in d)
            {
                if (file.HasExtension(".ino", false) || IsSourceFile(file.FileName))
                {
                    ChildItemNode newParam = file.RelativeTo(h);
                    // A separator in the relative path means a subfolder or a location outside,
                    // e.g. src/a.cpp, which ends up in f and is not added.
                    if (newParam.RelativePath.IndexOfAny(new char[]{'\\', '/'}) != -1)
                    {
                        f.Add(newParam.RelativePath);
                    }
                    else if (file.HasExtension(".ino", false))
                    {
                        n.Add(newParam);
                        // An explicit virtual folder wins over the root sketch folder.
                        // PathComparer keeps the same sketch from being listed twice.
                        VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder newParam0 = a ?? o.SketchSettings.RootSketchFolder;
                        if (!newParam0.Files.Contains(newParam.RelativePath, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.PathComparer.Instance))
                            newParam0.Files.Add(newParam.RelativePath);
                    }
                    else
                    {
                        n.Add(newParam.RelativeTo(g));
                    }
                }
                else
                {
                    // A file whose relative path is already in OtherFiles is neither added to n
                    // nor recorded again.
                    string i =  g.GetRelativePath(file.FullPath);
                    if (!o.SketchSettings.OtherFiles.Contains(i))
                    {
                        n.Add(file.RelativeTo(g));
                        o.SketchSettings.OtherFiles.Add(i);
                    }
                }
            }
        }
        else if (e is LibraryItem)
        {
            LibraryItem newParam1 = e as LibraryItem;
            // j caches the answer, so the question is asked at most once per call, on the first
            // outside file; a No skips every outside file.
            bool? j = null;
            for (int k = 0; k < d.Length; k++)
            {
                ChildItemNode l = d[k];
                ChildItemNode m = l.RelativeTo(newParam1.SourceDirectory);
                // A relative path starting with .. means the file lies outside SourceDirectory.
                if (m.RelativePath.StartsWith(".."))
                {
                    if (j == null)
                    {
                        j = MessageDialogs.AskYesNo($"Arduino libraries cannot contain sources outside their source directory. Would you like to copy the external sources to {newParam1.SourceDirectory}?");
                    }

                    if (!j.Value)
                        continue;

                    // Only the file name is kept, so the copy lands directly in SourceDirectory.
                    // The array slot is replaced so the copy, not the original, is registered.
                    ChildItemNode p = newParam1.SourceDirectory.GetChild(m.FileName);
                    System.IO.File.Copy(m.FullPath, p.FullPath);
                    d[k] = p;
                }

                n.Add(d[k]);
            }
        }
        else
        {
            throw new System.Exception((("Invalid target type " + (e?.GetType())).ToString()));
        }

        // Registration and refresh run for both target kinds. The warning about skipped files
        // comes last and is suppressed when AddOptions.b is set in c.
        string targetPath = GetTargetPath(e);
        RegisterFiles(targetPath, n);
        o.RefreshProject(false);
       
        if (f.Count > 0 && (c & AddOptions.b) == 0)
            MessageDialogs.ShowWarning(($"The following files could not be added to the project:\r\n\t" + String.Join("\r\n\t", f.ToArray()) + $"\r\nThe Arduino build system requires all sketches and sources to be in the same directory ({o.ProjectLocation.DisplayPath}).").ToString());
    }

    /// <summary>
    /// Acts on disk only. A null new name c deletes the folder; otherwise the folder is moved to a
    /// sibling named after the last component of c.
    /// </summary>
    protected override void ApplyFolderRename(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FolderGroupNode d, string b, string c, ChildItemNode[] a, bool e)
    {
        string f = o.GetFilePath(d.FullPath).DisplayPath;
        if (c == null)
        {
            PackageDownloader.DeleteDirectory(f);
        }
        else
        {
            System.IO.Directory.Move(f, PathHelper.ReplaceFileName(f, PathHelper.GetFileName(c)));
        }
    }
    /// <summary>
    /// A ProjectItemInfo's Title is resolved to a full path, relative titles against the current
    /// directory. A LibraryItem's Title is returned as is, and any other target gives null.
    /// </summary>
    protected override string GetTargetPath(BuildTargetNode a)
    {
        if (a is ProjectItemInfo)
        {
            return (System.IO.Path.GetFullPath(a.Title));
        }

        if (a is LibraryItem)
            return ((a as LibraryItem).Title);
        return null;
    }
    /// <summary>
    /// Fails when the base fails. For the project item, C/C++ sources get ConfigureResult.a and
    /// other files ConfigureResult.d. Every library file gets ConfigureResult.a, and other
    /// categories keep the base's result.
    /// </summary>
    public override bool TryGetStatus(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode a, out ConfigureResult b)
    {
        if (!base.TryGetStatus(a, out b))
            return false;
        if (a.Category is ProjectItemInfo)
        {
            if (IsSourceFile(a.FullPath))
            {
                b = ConfigureResult.a;
            }
            else
            {
                b = ConfigureResult.d;
            }
        }
        else if (a.Category is LibraryItem)
        {
            b = ConfigureResult.a;
        }

        return (true);
    }
    /// <summary>
    /// c holds the new name, or null when the file is dropped. For a sketch, every reference in the
    /// sketch folder tree is renamed or removed. For other project files, the matching OtherFiles
    /// entry is updated or removed, followed by a configuration update. d is set false for both
    /// valid kinds, and other kinds throw. A non-null c finally extends the node's path.
    /// </summary>
    protected override void PrepareTransfer(SourceNodeBase<ConfiguredProject, Images.ImageIndex, BuildTargetNode>.FileNode a, string c, bool b, out bool d)
    {
        IItemExpandable targetNode = a.Category;
        if (targetNode is ProjectItemInfo)
        {
            DebugContext h = new DebugContext(System.IO.Path.GetDirectoryName(o.ProjectFilePath), ItemSortOrder.c);
            DebugContext k = new DebugContext(o.ProjectLocation.DisplayPath, ItemSortOrder.c);
            if (PathHelper.GetExtension(a.FullPath).ToLower() == ".ino")
            {
                ChildItemNode i = k.GetChild(a.FullPath);
                o.SketchSettings.RootSketchFolder.RemoveOrRenameAllReferencesToFileRecursively(i.RelativePath, c);
            }
            else
            {
                ChildItemNode l = h.GetChild(a.FullPath);
                // Entries are matched with PathComparer; a null index leaves OtherFiles untouched.
                int? m = o.SketchSettings.OtherFiles.IndexOf(n => VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.PathComparer.Instance.Equals(n, l.RelativePath));
                if (m != null)
                {
                    if (c != null)
                    {
                        // WithFileName keeps the entry's folder: sub/a.txt renamed to b.txt
                        // becomes sub/b.txt.
                        o.SketchSettings.OtherFiles[m.Value] =  l.WithFileName(c).RelativePath;
                    }
                    else
                    {
                        o.SketchSettings.OtherFiles.RemoveAt(m.Value);
                    }
                }
            }

            d = false;
            o.RequestConfigurationFileUpdate();
        }
        else if (targetNode is LibraryItem)
        {
            d = false;
        }
        else
        {
            throw new System.Exception((("Invalid target type " + (targetNode?.GetType())).ToString()));
        }

        if (c != null)
        {
            a.ExtendPath(c, false);
        }
    }

    /// <summary>
    /// Nothing changes unless the dialog is confirmed. Libraries marked Add are converted and their
    /// includes inserted; the others are passed by source folder so their includes are removed.
    /// </summary>
    public void ManageLibraries()
    {
        VisualGDB.Common_GUI.WPF.ArduinoLibrariesWindow a = new VisualGDB.Common_GUI.WPF.ArduinoLibrariesWindow(o);
        if (HostHelpers.ShowWindowDialog(a).GetValueOrDefault() == true)
        {
            VisualGDB.Common_GUI.WPF.ArduinoLibrariesWindow.ControllerImpl.LibraryChange[] b = a.Controller.GetChanges();
            UpdateIncludes(b.Where(it => it.Add).Select(it => it.Library.ToBasicLibrary()), b.Where(it => !it.Add).Select(it => it.Library.SrcFolder));
        }
    }

    /// <summary>
    /// Changed boards are keyed by FQN, ignoring case. Checked boards are added as configurations
    /// and unchecked ones removed, with the affected ids gathered in c and d. Each distinct added
    /// platform goes into the project collection, and the registry is filtered by the removed
    /// platforms. Both registry calls are skipped when ProjectRegistry is null.
    /// </summary>
    public void ManagePlatforms()
    {
        VisualGDB.Common_GUI.WPF.ArduinoPlatformsWindow a = new VisualGDB.Common_GUI.WPF.ArduinoPlatformsWindow(o);
        if (HostHelpers.ShowWindowDialog(a).GetValueOrDefault() == true)
        {
            Dictionary<string, VisualGDB.Common_GUI.WPF.ArduinoPlatformsWindow.ControllerImpl.BoardWrapper> b = a.Controller.GetChangedBoards().ToOverridingDictionary(it => it.FQN, StringComparer.InvariantCultureIgnoreCase);
            List<ConfigurationId> c = new List<ConfigurationId>();
            List<ConfigurationId> d = new List<ConfigurationId>();

            foreach (var item in b)
            {
                if (item.Value.IsChecked)
                {
                    ((ArduinoProject2.ConfigurationStore)o.Configurations).AddConfiguration(item.Value.FQN, item.Value.Name, item.Value.GetDefaultProperties(), c);
                }
                else
                {
                    ((ArduinoProject2.ConfigurationStore)o.Configurations).RemoveBoard(item.Value.FQN, d);
                }
            }

            foreach (var item in c.Select(it => it.Platform).Distinct())
            {
                HostHelpers.AppServices.ProjectRegistry?.ProjectCollection.AddPlatform(item, null, false);
            }

            var e = d.Select(it => it.Platform).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            HostHelpers.AppServices.ProjectRegistry?.ApplyFilter(f => e.Contains(f));
        }
    }
    /// <summary>
    /// Offers the first library directory as the default location and passes all of them,
    /// case-insensitively, to the dialog. The ValidateSettings handler throws to reject an existing
    /// target folder or an empty header name.
    /// </summary>
    public void CreateLibrary()
    {
        string[] folders = o.GetLibraryDirectories();
        VisualGDB.Common_GUI.WPF.ArduinoLibraryPropertiesWindow.ControllerImpl p = new VisualGDB.Common_GUI.WPF.ArduinoLibraryPropertiesWindow.ControllerImpl(folders.FirstOrDefault(), true, null, folders.ToHashSet(StringComparer.InvariantCultureIgnoreCase))
        {
            LibraryName = "NewLibrary",
            Author = Environment.UserName,
            Version = "0.0.1",
            Maintainer = Environment.UserName,
            Sentence = "A basic library created with VisualKernel",
            Category = "Other"
        };
        VisualGDB.Common_GUI.WPF.ArduinoLibraryPropertiesWindow window = new VisualGDB.Common_GUI.WPF.ArduinoLibraryPropertiesWindow(p);
        window.ValidateSettings += delegate(object sender, EventArgs e)
        {
            if (System.IO.Directory.Exists(p.FinalDirectory))
                throw new System.Exception(p.FinalDirectory + " already exists");
            if (String.IsNullOrEmpty(p.MainHeaderFile))
                throw new System.Exception("Please specify the header file name");
        };

        // After confirmation: creates FinalDirectory/src and writes library.properties as
        // key=value lines. It then writes a header stub and, if requested, a source stub that
        // includes it. A parent folder outside the standard path is registered, the header is
        // added to the sketch through UpdateIncludes, and the header is opened.
        if (HostHelpers.ShowWindowDialog(window).GetValueOrDefault() == true)
        {
            String srcFolder = System.IO.Path.Combine(p.FinalDirectory, "src");
            System.IO.Directory.CreateDirectory(srcFolder);
            System.IO.File.WriteAllLines(System.IO.Path.Combine(p.FinalDirectory, "library.properties"), p.BuildFinalDictionary().Select(it => it.Key + "=" + it.Value).ToArray());
            String headerPath = System.IO.Path.Combine(srcFolder, p.MainHeaderFile);
            System.IO.File.WriteAllText(headerPath, "#pragma once\r\n\r\n" + "//TODO: add your function declarations here\r\n");
            if (p.HasMainSourceFile)
                System.IO.File.WriteAllText(System.IO.Path.Combine(srcFolder, p.MainSourceFile), $"#include \"{p.MainHeaderFile}\"\r\n\r\n//TODO: add your code here\r\n");
            if (p.IsOutsideStandardLibraryPath)
                o.AddLibraryDirectory(p.ParentDirectory);
            UpdateIncludes(new VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel.BasicKnownLibrary[] { new VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel.BasicKnownLibrary { Folder = p.FinalDirectory, SrcFolder = srcFolder } }, null);
            o.FileLoader.Select(new SourcedPath(headerPath), true);
        }
    }

    /// <summary>
    /// A missing properties file throws before the dialog opens. Edits happen in place, so
    /// comments, unknown lines and ordering survive. Each key=value line whose key the dialog
    /// returned is rewritten and the key is dropped from f. Keys still left are new lines.
    /// </summary>
    public void EditLibraryProperties(VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel.Library a)
    {
        string b = a.ExpectedPropertiesFile;
        if (!System.IO.File.Exists(b))
        {
            throw new System.Exception(b + " does not exist!");
        }

        Dictionary<string, string> c = PackageListViewModel.ReadDictionary(b);
        VisualGDB.Common_GUI.WPF.ArduinoLibraryPropertiesWindow.ControllerImpl d = new VisualGDB.Common_GUI.WPF.ArduinoLibraryPropertiesWindow.ControllerImpl(null, false, c, null);
        VisualGDB.Common_GUI.WPF.ArduinoLibraryPropertiesWindow e = new VisualGDB.Common_GUI.WPF.ArduinoLibraryPropertiesWindow(d);
        if (HostHelpers.ShowWindowDialog(e).GetValueOrDefault() == true)
        {
            Dictionary<string, string> f = d.BuildFinalDictionary();
            List<string> g = System.IO.File.ReadAllLines(b).ToList();
            int h;
            for (h = 0; h < g.Count; h++)
            {
                var i = SizeFormatter.SplitString(g[h], '=', null, null);
                string j;
                if (i.Key != null && i.Value != null && f.TryGetValue(i.Key, out j))
                {
                    g[h] = i.Key + "=" + j;
                    f.Remove(i.Key);
                }
            }

            // k ends just past the last non-empty line. For lines [a=1, b=2, "", ""], k = 2, so
            // new keys go between b=2 and the blank lines.
            var k = g.Count;
            while (k > 0 && g[k - 1] == "")
            {
                k--;
            }

            foreach (var l in f)
            {
                g.Insert(k, l.Key + "=" + l.Value);
            }

            System.IO.File.WriteAllLines(b, g.ToArray());
        }
    }

    /// <summary>
    /// Edits the main sketch's lines, read through FileLoader, in two passes. The first scans
    /// #include lines and drops any whose header exists under a directory in a. The second inserts,
    /// after the include position found in k, one #include per header of each library in b. Those
    /// headers are the names under includes in its library.properties, or else every .h in its
    /// SrcFolder. FileLoader.Filter is then called with a match on the sketch path.
    /// </summary>
    public void UpdateIncludes(IEnumerable<VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel.BasicKnownLibrary> b, IEnumerable<string> a)
    {
        VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel c = o.CodeModel;
        FilePath d = o.GetFilePath(o.MainSketchPath);

        SourcedPath e = d.ToLocation();
        ObservableCollection<string> f = o.FileLoader.GetNames(e);
        Lexer g = new Lexer("", true);
        // h carries the lexer state from line to line, so each line is tokenized starting from the
        // state the previous line left.
        Lexer.TokenKind h = Lexer.TokenKind.Initial;
        int i = 0;
        bool j = false;
        int k = -1;

        for (int l = 0; l < f.Count; l++)
        {
            string m = f[l];
            Lexer.JsonToken[] n = g.Tokenize(m, ref h, true);

            if (n != null && n.Length > 0)
            {
                if (n[0].f == Lexer.TokenKind.f)
                {
                    if (n[0].b(m)?.TrimStart(new char[] { '#', ' ', '\t' }) == "include")
                    {
                        // Joins the following tokens of kind e and strips blanks, angle brackets
                        // and quotes, so #include <Servo.h> gives Servo.h.
                        string p = string.Join("", n.Skip(1).TakeWhile(it => it.f == Lexer.TokenKind.e).Select(token => token.b(m)).ToArray()).Trim(' ', '\t', '<', '>', '"');
                        bool found = false;
                        foreach (string dir in a.EnsureNotNull())
                        {
                            // An exception while probing one directory is ignored and the search
                            // moves on to the next.
                            try
                            {
                                if (System.IO.File.Exists(System.IO.Path.Combine(dir, p)))
                                {
                                    found = true;
                                    break;
                                }
                            }
                            catch
                            {
                            }
                        }

                        if (found)
                        {
                            // l is decremented so the loop revisits the index that now holds the
                            // next line; i counts the removals.
                            f.RemoveAt(l--);
                            i++;
                        }

                        // k is updated only until j is set by a line starting with another token
                        // kind (other than Done2), so includes after code don't move the insertion
                        // point.
                        if (!j)
                            k = l - i;
                    }
                }
                else if (n[0].f != Lexer.TokenKind.Done2)
                {
                    j = true;
                }
            }
        }

        // q starts just after k, or at 0 when no include was seen (k = -1). It advances on each
        // insertion, so headers keep their order.
        int q = Math.Max(0, k + 1);
        foreach (var r in b.EnsureNotNull())
        {
            string[] s = null;
            try
            {
                string t = System.IO.Path.Combine(r.Folder, "library.properties");
                if (System.IO.File.Exists(t))
                {
                    foreach (var u in System.IO.File.ReadAllLines(t))
                    {
                        var v = SizeFormatter.SplitString(u, '=', null, null);
                        if (v.Key?.Trim()?.ToLower() == "includes")
                        {
                            // Keys are trimmed and lowercased before the test. Values are split on
                            // commas and trimmed, e.g. includes=A.h, B.h gives A.h and B.h; a
                            // later includes line overrides an earlier one.
                            s = (from w in v.Value.Split(',') select w.Trim()).ToArray();
                        }
                    }
                }
            }
            catch
            {
            }

            // Without an includes entry, or when reading the file threw, every .h file found
            // directly in SrcFolder is used.
            if (s == null)
            {
                s = (from x in System.IO.Directory.GetFiles(r.SrcFolder, "*.h") select System.IO.Path.GetFileName(x)).ToArray();
            }

            foreach (string y in s)
            {
                f.Insert(q++, "#include <" + y + ">");
            }
        }
        o.FileLoader.Filter(it => it.Parent.Path?.ToLower() == e.Path.ToLower());
    }
    protected override ConditionalPropertyGroup LoadEntries(ITargetHolder<BuildTargetNode> a, ChildItemNode c, out FolderState b)
    {
        // Loads the Arduino project rules from Rules\PropertyEngine\Arduino\project.prop, passing
        // the names ARDUINO and GCC.
        return (GetOrCreateResult<BuildTargetNode, FolderState>(a, c, new string[] { "ARDUINO", "GCC" }, "Rules\\PropertyEngine\\Arduino\\project.prop", out b));
    }
    protected override ConfigReader CreateScope(ITargetHolder<BuildTargetNode> b, ChildItemNode a)
    {
        // Builds the flags scope from the statement factory l and the subsystem e created in the
        // constructor.
        return (GetStructuredProperties<ProjectFlagsEntry, ProjectFlagsEntry.Settings>(b, a, l, e));
    }
}
