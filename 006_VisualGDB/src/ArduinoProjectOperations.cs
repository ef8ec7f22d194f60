/*
 * Keeps an Arduino project's file lists and main sketch in step with edits made in the project
 * tree, and runs the dialogs that change libraries and platforms. AddItems, RenameFileReferences
 * and MoveItem update the sketch settings held by the ArduinoProject (the root sketch folder and
 * OtherFiles), or copy files into a library directory, and then ask the project to rescan.
 * ManageLibraries and CreateNewLibrary both end in UpdateSketchIncludes, which edits the #include
 * block of the main sketch through the explorer's document lines and then saves it.
 * UpdateLibraryProperties rewrites a library.properties file in place.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.XPath;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDBExtensibility;

class ArduinoProjectOperations : ProjectOperationsBase
{
    readonly ArduinoProject mProject;

    public ArduinoProjectOperations(ArduinoProject __project)
        : base(__project)
    {
        mProject = __project;
    }

    /// <summary>
    /// True only for C and C++ source extensions. The test is on the lowercased extension, so
    /// "Main.CPP" matches, while ".ino" files and headers do not.
    /// </summary>
    bool isSketch(string __filename)
    {
        string ext = Path.GetExtension(__filename).ToLower();
        return (ext == ".c" || ext == ".cxx" || ext == ".cpp");
    }

    public override void AddItems(ProjectItem __target, SourceFile[] __files, ItemInfo __info, VirtualSourceFolder __dest)
    {
        // Holds the paths of sketch sources that were rejected because they are not directly in
        // the sketch folder; they are listed in one warning at the end.
        var failure = new List<string>();
        var added = new List<SourceFile>();
        // The target picks the branch: a ProjectItemInfo is the sketch itself and a LibraryItem is
        // one library. Any other type throws before anything is added.
        var target = __target as ProjectItemInfo;
        var targetLib = __target as LibraryItem;
        if (target != null)
        {
            // Refreshes the sketch settings before the root sketch folder and OtherFiles lists are
            // read and extended below.
            mProject.UpdateSketchSettings();

            // Two resolvers are built. The first is relative to the folder holding the project
            // file and is used for OtherFiles and non-.ino sources; the second is relative to the
            // sketch folder and is used to check where a source lies.
            var currentSketchDirectory = new PathResolver(Path.GetDirectoryName(mProject.ProjectName), PathComparisonMode.CaseInsensitive);
            var projectDirectoryComparer = new PathResolver(mProject.mProjectSettings.SketchFolder, PathComparisonMode.CaseInsensitive);

            foreach (var fn in __files)
            {
                if (fn.HasExtension(".ino", false) || isSketch(fn.FileName))
                {
                    var normalized = fn.TransformTo(projectDirectoryComparer);
                    // A separator in the path relative to the sketch folder means the file sits in
                    // a subfolder or outside it, e.g. "src\foo.cpp" or "..\foo.cpp". Such a file
                    // is reported and skipped.
                    if (normalized.RelativePath.IndexOfAny(new char[] { '\\', '/' }) != -1)
                    {
                        failure.Add(normalized.RelativePath);
                        continue;
                    }

                    if (fn.HasExtension(".ino", false)) //Arduino requires sketch files to be in the root project directory 
                    {
                        added.Add(normalized);
                        // When no destination folder is given, the .ino goes to the root sketch
                        // folder. The path-comparer check keeps that list free of duplicates.
                        VirtualSourceFolder dest = __dest ?? mProject.SketchSettings.RootSketchFolder;
                        if (!dest.Files.Contains(normalized.RelativePath, VirtualSourceFolder.PathComparer.Instance))
                            dest.Files.Add(normalized.RelativePath);
                    }
                    else
                        added.Add(normalized.TransformTo(currentSketchDirectory));
                }
                else
                {
                    // Files other than sketch sources, e.g. headers, are recorded in OtherFiles
                    // relative to the project file folder, and only the first time they are seen.
                    var relative = currentSketchDirectory.GetRelativePath(fn.SourcePath);

                    if (!mProject.SketchSettings.OtherFiles.Contains(relative))
                    {
                        added.Add(fn.TransformTo(currentSketchDirectory));
                        mProject.SketchSettings.OtherFiles.Add(relative);
                    }
                }
            }
        }
        else if (targetLib != null)
        {
            // Stays null until the first file outside the library is met. That one answer then
            // applies to all remaining files.
            bool? promptCopyExternalSources = null;

            for (int i = 0; i < __files.Length; i++)
            {
                var fn = __files[i];
                var normalized = fn.TransformTo(targetLib.Directory);
                // A relative path starting with ".." means the file lies outside the library
                // directory.
                if (normalized.RelativePath.StartsWith(".."))
                {
                    if (promptCopyExternalSources == null)
                        promptCopyExternalSources = SimpleDialogs.QuestionYN(string.Format("Arduino libraries cannot contain sources outside their source directory. Would you like to copy the external sources to {0}?", targetLib.Directory));
                    if (!promptCopyExternalSources.Value)
                        continue;

                    // The copy keeps only the file name, so it lands directly in the library
                    // directory; File.Copy throws if a file of that name already exists there. The
                    // caller's array entry is replaced with the copy.
                    var dst = targetLib.Directory.GetOrCreateSimpleTransformation(normalized.FileName);
                    File.Copy(normalized.SourcePath, dst.SourcePath);
                    __files[i] = dst;
                }
                added.Add(__files[i]);
            }

        }
        else
            throw new Exception("Invalid target type " + __target?.GetType());

        // Both branches share this last step: the collected files go under the target's full path
        // and the project rescans. Declined external files are never added.
        string destination = GetItemFullPath(__target);

        AddFilesToFolder(destination, added);
        mProject.RescanSources();
        if (failure.Count > 0)
            SimpleDialogs.Warning("The following files could not be added to the project:\r\n\t" + string.Join("\r\n\t", failure.ToArray()) + "\r\nThe Arduino build system requires all sketches and sources to be in the same directory (" + mProject.mProjectSettings.SketchFolder + ").");
    }

    protected override void MoveItem(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FolderGroupNode __target, string __dirname, string __newPath, SourceFile[] __oldPaths)
    {
        // Turns the folder node's location into an absolute directory.
        var dirname = mProject.MakeAbsolute(__target.Location).SourceDirectory;

        // A null new path means the folder is being deleted, so the directory is removed together
        // with its contents.
        if (__newPath == null)
        {
            FileSystemTools.ForceDeleteDirectory(dirname);
            return;
        }

        // The new name is combined with the parent of the old directory, so the folder ends up
        // beside its old location.
        Directory.Move(dirname, FileSystemPath.Combine(Path.GetDirectoryName(dirname), FileSystemPath.GetFileName(__newPath)));
    }

    /// <summary>
    /// A sketch folder is returned as an absolute path via Path.GetFullPath, and a library item as
    /// its own FullPath; any other item gives null.
    /// </summary>
    protected override string GetItemFullPath(ProjectItem __target)
    {
        var dir = __target as ProjectItemInfo;
        if (dir != null)
            return Path.GetFullPath(dir.FullPath);
        var lib = __target as LibraryItem;
        if (lib != null)
            return lib.FullPath;
        return null;

    }

    public override bool GetItemCategory(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FileNode __item, out StatusValue __policy)
    {
        // If the base rejects the item, its result and policy are passed on unchanged.
        if (!base.GetItemCategory(__item, out __policy))
            return false;

        // Inside the sketch, C/C++ sources get RequestSilentUpdate, while .ino files, headers and
        // all other files get RequestSilentUpdateWithoutRename. Every file in a library gets
        // RequestSilentUpdate.
        if ((__item.Node as ProjectNodeBase)?.Backend is ProjectItemInfo)
        {
            if (isSketch(__item.Path))
                __policy = StatusValue.RequestSilentUpdate;
            else
                __policy = StatusValue.RequestSilentUpdateWithoutRename;
        }
        else if ((__item.Node as ProjectNodeBase)?.Backend is LibraryItem)
            __policy = StatusValue.RequestSilentUpdate;

        return true;
    }

    /// <summary>
    /// A null __newVPath means the file is being removed; otherwise it is being renamed. The
    /// reference lists are updated here, and __requestRename is set to false for both sketch and
    /// library items.
    /// </summary>
    protected override void RenameFileReferences(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FileNode __item, string __newVPath, out bool __requestRename)
    {
        var target = (__item.Node as ProjectNodeBase)?.Backend;
        var targetSketch = target as ProjectItemInfo;

        if (targetSketch != null)
        {
            var currentSketchDirectory = new PathResolver(Path.GetDirectoryName(mProject.ProjectName), PathComparisonMode.CaseInsensitive);
            var projectDirectory = new PathResolver(mProject.mProjectSettings.SketchFolder, PathComparisonMode.CaseInsensitive);

            // .ino files are tracked in the root virtual folder by their path relative to the
            // sketch folder, so every reference to them there is renamed or removed.
            if (Path.GetExtension(__item.Path).ToLower() == ".ino") //Root .ino --> modify list of sketch files
            {
                var srcFile = projectDirectory.GetOrCreateSimpleTransformation(__item.Path);
                mProject.SketchSettings.RootSketchFolder.RemoveOrRenameAllReferencesToFileRecursively(srcFile.RelativePath, __newVPath);
            }
            else
            {
                var normalized = currentSketchDirectory.GetOrCreateSimpleTransformation(__item.Path);
                // Other files are tracked in OtherFiles by their path relative to the project file
                // folder. The lookup uses the same path comparer that AddItems uses for sketch
                // files.
                int? index = DataExtensions.IndexOf(mProject.SketchSettings.OtherFiles, fn => VirtualSourceFolder.PathComparer.Instance.Equals(fn, normalized.RelativePath));

                if (index.HasValue)
                {
                    // Rebase gives the new location's relative path, which replaces the old entry
                    // in place; on removal the entry is dropped.
                    if (__newVPath != null)
                        mProject.SketchSettings.OtherFiles[index.Value] = normalized.Rebase(__newVPath).RelativePath;
                    else
                        mProject.SketchSettings.OtherFiles.RemoveAt(index.Value);
                }
            }

            __requestRename = false;
            // Re-applies the sketch settings after the lists have changed.
            mProject.UpdateSketchSettings();
        }
        else if (target is LibraryItem)
        {
            __requestRename = false;
        }
        else
            throw new Exception("Invalid target type " + target?.GetType());

        // The node takes the new path only on a rename.
        if (__newVPath != null)
            __item.SetPath(__newVPath);
    }

    public void ManageLibraries()
    {
        var wnd = new ArduinoLibrariesWindow(mProject);
        // Nothing changes unless the dialog closes with OK.
        if (wnd.ShowDialogEx() == true)
        {
            var lChanges = wnd.Controller.GetChanges();

            // Added libraries become new sketch #includes. Removed libraries are passed by source
            // folder, so includes of headers found there are stripped.
            UpdateSketchIncludes(lChanges.Where(a => a.Add).Select(a => a.Library.ToBasicLibrary()), lChanges.Where(a => !a.Add).Select(a => a.Library.SrcFolder));
        }
    }

    public void ManagePlatforms()
    {
        var wnd = new ArduinoPlatformsWindow(mProject);
        if (wnd.ShowDialogEx() == true)
        {
            // The changed boards are keyed by FQN, ignoring case.
            var boards = wnd.Controller.GetChangedBoards().ToOverridingDictionary(b => b.FQN, StringComparer.InvariantCultureIgnoreCase);
            List<PackageEntry> include = new List<PackageEntry>();
            List<PackageEntry> exclude = new List<PackageEntry>();


            foreach (var b in boards)
            {
                // Checked boards are registered with their default properties and unchecked ones
                // are marked excluded. Each call appends the package entries it touched to include
                // or exclude.
                if (b.Value.IsChecked)
                    mProject.mRegistry.RegisterPlatform(b.Value.FQN, b.Value.Name, b.Value.GetDefaultProperties(), include);
                else
                    mProject.mRegistry.MarkAsExcluded(b.Value.FQN, exclude);
            }

            // One file-change request is sent per distinct path among the included entries. If
            // there is no host instance, nothing is sent.
            foreach (var p in include.Select(i => i.mPath).Distinct())
                InternalHost.Static?.RequestFilesChangeForPath
                    (p, null, false);

            // The excluded paths go into a case-insensitive set, and the host is asked to exclude
            // each platform whose path is in that set.
            HashSet<string> boardFqns = exclude.Select(i => i.mPath).ToHashSet(StringComparer.InvariantCultureIgnoreCase);

            InternalHost.Static?.ExcludePlatforms(p => boardFqns.Contains(p));
        }
    }

    public void CreateNewLibrary()
    {
        var settings = ArduinoSettingsProvider.GetGlobalSettings();

        // The host information is needed to resolve macros in the library directories, and it is
        // disposed when the block ends.
        using (var host = mProject.GatherHostInformation())
        {
            // Builds the candidate parent directories. These are the global library directories
            // with macros resolved, then the build configuration's additional library directories
            // with macros expanded, all with local path separators. The first one becomes the
            // controller's default, and the whole list goes to it as a case-insensitive set.
            var lLibraryDirectories = settings.LibraryDirectories.Select(d => ((ProjectContext4)host).MacroResolver.ResolveMacros(d)).Concat(((ArduinoBuildSubsystemSettings)mProject.Configuration.Build).AdditionalLibraryDirectories.EnsureNotNull().Select(d => Macros.ExpandMacros(host, d))).Select(l => l.TransformFsSeparatorsToLocal()).ToArray();

            var controller = new ArduinoLibraryPropertiesWindow.ControllerImpl(lLibraryDirectories.FirstOrDefault(), true, null, lLibraryDirectories.ToHashSet(StringComparer.InvariantCultureIgnoreCase))
            {
                LibraryName = "NewLibrary",
                Author = Environment.UserName,
                Version = "0.0.1",
                Maintainer = Environment.UserName,
                Sentence = "A basic library created with VisualKernel",
                Category = "Other",
            };

            // Runs when the window validates its settings. It throws if the target directory
            // already exists or if the header name is empty.
            EventHandler executeOnOK = delegate(object sender, EventArgs e)
            {
                if (Directory.Exists(controller.FinalDirectory))
                    throw new Exception(controller.FinalDirectory + " already exists");
                if (string.IsNullOrEmpty(controller.MainHeaderFile))
                    throw new Exception("Please specify the header file name");
            };

            var wnd = new ArduinoLibraryPropertiesWindow(controller);
            wnd.ValidateSettings += executeOnOK;

            if (wnd.ShowDialogEx() == true)
            {
                // The resulting layout is FinalDirectory\library.properties and
                // FinalDirectory\src\<header>, plus, if requested, a source file in src that
                // includes the header.
                var srcFolder = Path.Combine(controller.FinalDirectory, "src");
                Directory.CreateDirectory(srcFolder);

                File.WriteAllLines(Path.Combine(controller.FinalDirectory, "library.properties"), controller.BuildFinalDictionary().Select(r => r.Key + "=" + r.Value).ToArray());

                var headerPath = Path.Combine(srcFolder, controller.MainHeaderFile);
                File.WriteAllText(headerPath, "#pragma once\r\n\r\n" + "//TODO: add your function declarations here" + "\r\n");

                if (controller.HasMainSourceFile)
                    File.WriteAllText(Path.Combine(srcFolder, controller.MainSourceFile), "#include \"" + controller.MainHeaderFile + "\"\r\n\r\n" + "//TODO: add your code here" + "\r\n");

                // A parent directory outside the standard library directories is added to the
                // project's library directories.
                if (controller.IsOutsideStandardLibraryPath)
                    mProject.AddLibraryDirectory(controller.ParentDirectory);

                // The new library's headers are then included in the main sketch, and the header
                // is opened in the editor.
                UpdateSketchIncludes(new ArduinoCodeModel.BasicKnownLibrary[] { new ArduinoCodeModel.BasicKnownLibrary { Folder = controller.FinalDirectory, SrcFolder = srcFolder } }, null);
                mProject.Explorer.OpenEditorToFileAsKnownSource(new DocumentPath(headerPath), true);
            }
        }
    }

    public void UpdateLibraryProperties(ArduinoCodeModel.Library __library)
    {
        // library.properties is looked for in the parent of the library's source directory, e.g.
        // "Lib\src" gives "Lib\library.properties".
        var referencedSettingsPath = Path.Combine(Path.GetDirectoryName(__library.SourceDirectory), "library.properties");
        if (!File.Exists(referencedSettingsPath))
            throw new Exception(referencedSettingsPath + " does not exist!");

        var settings = StringExtensions.ParsePropertyFile(referencedSettingsPath);


        var controller = new ArduinoLibraryPropertiesWindow.ControllerImpl(null, false, settings, null);
        var wnd = new ArduinoLibraryPropertiesWindow(controller);

        if (wnd.ShowDialogEx() == true)
        {
            var finalProperties = controller.BuildFinalDictionary();
            var lines = File.ReadAllLines(referencedSettingsPath).ToList();

            // Existing lines keep their order and comments. Each uncommented key the dialog
            // returns gets its new value and is removed from finalProperties, so only new keys
            // remain afterwards.
            for (int i = 0; i < lines.Count; i++)
            {
                var pair = lines[i].TryGetKeyValuePairIfNotCommented('=');
                string newValue;
                if (pair.Key != null && pair.Value != null && finalProperties.TryGetValue(pair.Key, out newValue))
                {
                    lines[i] = pair.Key + "=" + newValue;
                    finalProperties.Remove(pair.Key);
                }
            }

            // New keys go above any trailing empty lines. Because each one is inserted at the same
            // index, they end up in reverse enumeration order.
            int eofPos = lines.Count;
            while (eofPos > 0 && lines[eofPos - 1] == "")
                eofPos--;

            foreach (var p in finalProperties)
                lines.Insert(eofPos, p.Key + "=" + p.Value);

            File.WriteAllLines(referencedSettingsPath, lines.ToArray());
        }
    }

    /// <summary>
    /// Add selected libraries to the root sketch file
    /// </summary>
    /// <param name="__selectedLibraries">The libraries to be activated (i.e. a sketch #include will be added)</param>
    /// <param name="__librariesToDeactivate">For every library in the list, all sketch #include statements matching this path will be removed</param>
    public void UpdateSketchIncludes(IEnumerable<ArduinoCodeModel.BasicKnownLibrary> __selectedLibraries, IEnumerable<string> __librariesToDeactivate)
    {
        // Edits the lines the project explorer holds for the main sketch; the document is saved at
        // the end.
        var sketchPath = mProject.MakeAbsolute(mProject.MainSketchPath).ToDocumentPath();
        ObservableCollection<string> lines = mProject.Explorer.GetDocumentLines(sketchPath);

        var lexer = new AdvancedCppLexer("", true);
        // The lexer state carries over from line to line, so block comments that span several
        // lines are tokenized correctly.
        var state = AdvancedCppLexer.TokenType.Normal;
        int removedCount = 0;
        // Only the leading include block counts. pastIncludes turns true at the first line that is
        // neither a directive nor a comment, and after that lastIncludeIndex stops moving.
        bool pastIncludes = false;
        int lastIncludeIndex = -1;

        for (int i = 0; i < lines.Count; i++)
        {
            string line = lines[i];
            var tokens = lexer.Tokenize(line, ref state, true);
            // Lines with no tokens, such as blank ones, are skipped.
            if (tokens == null || tokens.Length == 0)
                continue;

            if (tokens[0].Type == AdvancedCppLexer.TokenType.PreprocessorDirective)
            {
                if (tokens[0].GetText(line)?.TrimStart('#', ' ', '\t') == "include")
                {
                    // The header name is the joined argument tokens stripped of blanks, quotes and
                    // angle brackets, e.g. "#include <Wire.h>" gives "Wire.h".
                    string header = string.Join("", tokens.Skip(1).TakeWhile(x => x.Type == AdvancedCppLexer.TokenType.PreprocessorArgument).Select(x => x.GetText(line)).ToArray()).Trim(new char[] { ' ', '\t', '<', '>', '"' });

                    bool isPresent = false;
                    // An include is removed when its header exists as a file under any of the
                    // directories to deactivate. Paths that make Path.Combine or File.Exists throw
                    // are ignored.
                    foreach (var dir in __librariesToDeactivate.EnsureNotNull())
                    {
                        try
                        {
                            if (File.Exists(Path.Combine(dir, header)))
                            {
                                isPresent = true;
                                break;
                            }
                        }
                        catch { }
                    }
                    if (isPresent)
                    {
                        // Decrementing i makes the loop revisit this index, which now holds the
                        // next line.
                        lines.RemoveAt(i--);
                        removedCount++;
                    }
                    if (!pastIncludes)
                        lastIncludeIndex = i - removedCount;
                }
            }
            else if (tokens[0].Type != AdvancedCppLexer.TokenType.Comment)
                pastIncludes = true;
        }

        int insertPos = Math.Max(0, lastIncludeIndex + 1);
        foreach (var l in __selectedLibraries.EnsureNotNull())
        {
            string[] includes = null;
            try
            {
                string lLibraryPropertiesFile = Path.Combine(l.Folder, "library.properties");
                if (File.Exists(lLibraryPropertiesFile))
                {
                    foreach (var line in File.ReadAllLines(lLibraryPropertiesFile))
                    {
                        var pair = line.TryGetKeyValuePairIfNotCommented('=');
                        // The "includes" key, matched ignoring case, lists headers separated by
                        // commas, e.g. "includes=A.h, B.h" gives "A.h" and "B.h". Any failure
                        // while reading the file is ignored.
                        if (pair.Key?.Trim()?.ToLower() == "includes")
                            includes = pair.Value.Split(',').Select(x => x.Trim()).ToArray();
                    }
                }
            }
            catch { }
            // Without such a key, every .h file directly in the library's source folder is
            // included.
            if (includes == null)
                includes = Directory.GetFiles(l.SrcFolder, "*.h").Select(Path.GetFileName).ToArray();
            // insertPos advances after each insert, so the new includes keep library and file
            // order below the existing block.
            foreach (var inc in includes)
                lines.Insert(insertPos++, "#include <" + inc + ">");
        }

        // Saves only the document whose full path matches the sketch path, ignoring case.
        mProject.Explorer.SaveDocuments(d => d.Path.FullPath?.ToLower() == sketchPath.FullPath.ToLower());
    }
}
