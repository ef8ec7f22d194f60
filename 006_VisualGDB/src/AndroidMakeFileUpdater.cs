/*
 * Keeps an Android.mk file in step with the project's source list, its per-configuration excluded
 * files and its referenced library projects. The nested factory's BeginUpdating first rewrites the
 * android.library.reference entries of the project properties file. It then creates an updater
 * whose constructor parses the make file once and records the indices of the marked
 * LOCAL_SRC_FILES line, the exclusion-list marker and this configuration's excluded-files
 * variable. UpdateIfNeeded compares the incoming lists with those recorded values and rewrites or
 * inserts lines. It also adds prebuilt modules for libraries returned earlier by
 * ExtractLibFromReferencedProject, and saves the file only when something changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDBExtensibility;
using VisualGDB;
using VisualGDB.Android;
using MeldeTia.Tools;

internal class AndroidMakeFileUpdater : IUpdateableMakeFile, IDisposable
{
    /// <summary>
    /// A library path from the search entries that has no existing reference line left to
    /// overwrite; it is appended after all other lines, under its owner's comment.
    /// </summary>
    private struct ExtraLibraryReference
    {
        public string ReferencePath;
        public string ReferenceOwnerName;
    }

    /// <summary>
    /// The LOCAL_SRC_FILES assignment directly below a line starting with this text is the one the
    /// updater rewrites.
    /// </summary>
    public const string AutoUpdateMarker = "#VisualGDBAndroid: AutoUpdateSourcesInNextLine";

    /// <summary>
    /// {0} is the configuration name turned into an identifier, so each configuration keeps its own
    /// excluded-files variable in the same make file.
    /// </summary>
    private const string ExcludedFilesVariableFormat = "VISUALGDB_VS_EXCLUDED_FILES_{0}";

    /// <summary>
    /// Comment line below which this configuration's excluded-files variable is placed;
    /// UpdateIfNeeded writes it the first time exclusions are needed.
    /// </summary>
    private const string ExcludeListMarker = "#VisualGDBAndroid: VSExcludeListLocation";

    /// <summary>
    /// The exclusion block goes before the first include $(BUILD_...) directive. In the NDK build
    /// the included script reads LOCAL_SRC_FILES at the point of inclusion, so a later assignment
    /// would not reach the build.
    /// </summary>
    private const string IncludeBuildPrefix = "include $(BUILD_";

    private const string LocalSourceFilesVariable = "LOCAL_SRC_FILES";

    /// <summary>
    /// Both lists hold values the constructor parsed from the make file. Each is null when its
    /// variable was not found, and UpdateIfNeeded compares them with the incoming lists.
    /// </summary>
    private List<string> currentExcludedFiles;

    private List<string> currentSourceFiles;

    private readonly string excludedFilesVariable;

    private readonly Makefile makefile;

    /// <summary>
    /// All modules of this make file; UpdateIfNeeded shifts their recorded line ranges as it adds
    /// lines to them.
    /// </summary>
    private readonly List<AndroidModule> modules;

    private readonly List<AndroidModule> prebuiltModules;

    /// <summary>
    /// Library names listed in the shared or static library flags of any module here; a referenced
    /// library already named in them gets no new prebuilt module.
    /// </summary>
    private readonly List<string> staticLibraries;

    private readonly List<string> sharedLibraries;

    private readonly string sourceListPath;

    public const string VgdbConfigVariable = "VGDB_VSCONFIG";

    /// <summary>
    /// Make expression that drops from LOCAL_SRC_FILES every file in the excluded list named by
    /// VGDB_VSCONFIG. With VGDB_VSCONFIG set to Debug, it reads the excluded-files variable built
    /// for Debug.
    /// </summary>
    private const string FilteredSourceFiles = "$(filter-out $(VISUALGDB_VS_EXCLUDED_FILES_$(VGDB_VSCONFIG)),$(LOCAL_SRC_FILES))";

    private BasicLineHandler diagnosticLineHandler;

    /// <summary>
    /// Indices into makefile.Lines, -1 when not found; while sourceListLine is -1, UpdateIfNeeded
    /// changes nothing.
    /// </summary>
    private int sourceListLine = -1;

    private int excludeListMarkerLine = -1;

    private int excludedFilesLine = -1;

    public event BasicLineHandler DiagnosticLineReceived
    {
        add
        {
            BasicLineHandler basicLineHandler = this.diagnosticLineHandler;    BasicLineHandler basicLineHandler2;
            do
            {
                basicLineHandler2 = basicLineHandler;
                BasicLineHandler value2 = (BasicLineHandler)Delegate.Combine(basicLineHandler2, value);
                // CompareExchange stores the combined delegate only if the field still holds the
                // snapshot taken before combining. Otherwise the loop retries with the newer
                // value, so a subscription made at the same time on another thread is not lost.
                basicLineHandler = System.Threading.Interlocked.CompareExchange<BasicLineHandler>(ref this.diagnosticLineHandler, value2, basicLineHandler2);
            }
            while ((object)basicLineHandler != basicLineHandler2);
        }
        remove
        {
            BasicLineHandler basicLineHandler = this.diagnosticLineHandler;    BasicLineHandler basicLineHandler2;
            do
            {
                basicLineHandler2 = basicLineHandler;
                // Same retry loop as add, so a removal is not lost to a concurrent add or remove.
                BasicLineHandler value2 = (BasicLineHandler)Delegate.Remove(basicLineHandler2, value);
                basicLineHandler = System.Threading.Interlocked.CompareExchange<BasicLineHandler>(ref this.diagnosticLineHandler, value2, basicLineHandler2);
            }
            while ((object)basicLineHandler != basicLineHandler2);
        }
    }

    /// <summary>
    /// Opaque result of ExtractLibFromReferencedProject that the caller hands back to
    /// UpdateIfNeeded in extractedRefs: the referenced project's path plus the modules of its make
    /// file.
    /// </summary>
    private class ReferencedProjectLibrary
    {
        public string LibraryName;

        public List<AndroidModule> LibraryModules;

        /// <summary>
        /// For name Lib with modules foo and bar this gives "Lib modules foo bar". An empty name
        /// gives "", null modules are skipped and unnamed ones show as &lt;unknown module&gt;.
        /// </summary>
        public override string ToString()
        {
            string text = this.LibraryName;
            bool flag = string.IsNullOrEmpty(text);
            string result;
            if (flag)
            {
                result = "";
            }
            else
            {
                if (this.LibraryModules != null && this.LibraryModules.Count != 0)
                {
                    text += " modules";
                    foreach (AndroidModule current in this.LibraryModules)
                    {
                        if (current != null)
                        {
                            if (!string.IsNullOrEmpty(current.Name))
                            {
                                text = text + " " + current.Name;
                            }
                            else
                            {
                                text += " <unknown module>";
                            }
                        }
                    }
                }
                result = text;
            }
            return result;
        }
    }

    /// <summary>
    /// One line of the project properties file, kept in file order so the file can be written back
    /// with only reference lines changed.
    /// </summary>
    private abstract class ProjectPropertyLine
    {
        public class PlainPropertyLine : ProjectPropertyLine
        {
            public string Text;
        }

        public class ReferencePropertyLine : ProjectPropertyLine
        {
            public string Line;

            /// <summary>
            /// The match is kept so the index (group 1) and the path (group 2) can later be spliced
            /// into Line without parsing it again.
            /// </summary>
            public Match ReferenceMatch;

            public string ReferenceValue;

            /// <summary>
            /// Key named by the owner comment directly above, or null when there is no such
            /// comment. Unowned references are renumbered but never replaced or dropped.
            /// </summary>
            public string ReferenceOwner;

            /// <summary>
            /// Unresolved lines are left out of the rewritten file; IsReplaced lines get
            /// ReferenceValue spliced into their text.
            /// </summary>
            public bool IsUnresolved;

            public bool IsReplaced;
        }
    }

    /// <summary>
    /// Per search entry: the entry with its wanted library paths, and the reference lines whose
    /// owner comment names its key.
    /// </summary>
    private class ReferenceState
    {
        public SearchEntry ProjectEntry;

        public List<ProjectPropertyLine.ReferencePropertyLine> ReferenceEntries = new List<ProjectPropertyLine.ReferencePropertyLine>();
    }

    /// <summary>
    /// Recognises Android.mk by exact, case-sensitive file name (the folder is ignored) and creates
    /// a fresh updater for each BeginUpdating call.
    /// </summary>
    public class AndroidMakeFileUpdaterFactory : IMakeFileUpdater
    {
        private readonly List<SearchEntry> references;

        private readonly string projectPropertiesPath;

        public AndroidMakeFileUpdaterFactory(string projectPropertiesPath, List<SearchEntry> references)
        {
            this.references = references;
            this.projectPropertiesPath = projectPropertiesPath;
        }

        public string MakeFileName
        {
            get
            {
                return "Android.mk";
            }
        }

        public bool IsSupportedMakeFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }
            return Path.GetFileName(fileName) == "Android.mk";
        }

        /// <summary>
        /// The properties rewrite runs only with a non-empty reference list and a path. Any error
        /// in it is ignored, so the make file update still goes ahead.
        /// </summary>
        public IUpdateableMakeFile BeginUpdating(string srcListPath, string makeFileDirectory, string configurationName)
        {
            if (this.references != null && this.references.Count > 0 && !string.IsNullOrEmpty(this.projectPropertiesPath))
            {
                try
                {
                    AndroidMakeFileUpdater.UpdateProjectReferences(this.projectPropertiesPath, this.references);
                }
                catch
                {
                }
            }
            return new AndroidMakeFileUpdater(srcListPath, makeFileDirectory, configurationName);
        }

        public bool PerformsPathSubstitution
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// No path substitution is done (PerformsPathSubstitution is false), so this method and
        /// TryFindMakefileForReferencedProject return null.
        /// </summary>
        public string PerformPathSubstitution(string path)
        {
            return null;
        }

        public string TryFindMakefileForReferencedProject(object reference)
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the make file and records what UpdateIfNeeded needs. Any exception is swallowed, and
    /// indices not yet found stay at -1. If sourceListLine is left at -1, UpdateIfNeeded only
    /// reports the missing marker.
    /// </summary>
    public AndroidMakeFileUpdater(string srcListPath, string makeFileDirectory, string configurationName)
    {
        this.sourceListPath = srcListPath;
        this.makefile = new Makefile(makeFileDirectory, null);
        try
        {
            this.modules = this.makefile.GetAndroidModules();
            this.sharedLibraries = new List<string>();
            this.staticLibraries = new List<string>();
            this.prebuiltModules = new List<AndroidModule>();
            foreach (AndroidModule current in this.modules)
            {
                // Prebuilt modules are collected so their library names can later be matched
                // against referenced libraries.
                if (current.OutputType == AndroidModuleType.PREBUILT_SHARED_LIBRARY || current.OutputType == AndroidModuleType.PREBUILT_STATIC_LIBRARY)
                {
                    this.prebuiltModules.Add(current);
                }
                if (current.Flags != null && current.Flags.SharedLibraries != null)
                {
                    this.sharedLibraries.AddRange(current.Flags.SharedLibraries);
                }
                if (current.Flags != null && current.Flags.StaticLibraries != null)
                {
                    this.staticLibraries.AddRange(current.Flags.StaticLibraries);
                }
            }
            bool flag4 = false;
            bool flag5 = false;
            // The configuration name goes through PathUtils.MakeValidName so it can be part of a make variable
            // name.
            this.excludedFilesVariable = string.Format("VISUALGDB_VS_EXCLUDED_FILES_{0}", PathUtils.MakeValidName(configurationName, PathUtils.NameKind.Identifier));
            // Later matches overwrite earlier ones, so the last marker, excluded-files line or
            // marked LOCAL_SRC_FILES line in the file wins.
            for (int i = 0; i < this.makefile.Lines.Count; i++)
            {
                Makefile.Line2 line = this.makefile.Lines[i];
                // flag5 takes the previous line's marker state before flag4 is recomputed for this
                // line. So a LOCAL_SRC_FILES line is picked only when the line directly above
                // starts with the marker: marker at index 10 and LOCAL_SRC_FILES at 11 gives
                // sourceListLine 11, while a blank line between them gives no match.
                flag5 = flag4;
                flag4 = line.IsPrefixedBy("#VisualGDBAndroid: AutoUpdateSourcesInNextLine");
                if (line.IsPrefixedBy("#VisualGDBAndroid: VSExcludeListLocation"))
                {
                    this.excludeListMarkerLine = i;
                }
                else
                {
                    if (line is Makefile.VariableLine && (line as Makefile.VariableLine).Name == this.excludedFilesVariable)
                    {
                        this.excludedFilesLine = i;
                        this.currentExcludedFiles = (line as Makefile.VariableLine).GetValueList();
                    }
                    else
                    {
                        if (line is Makefile.VariableLine && (line as Makefile.VariableLine).Name == "LOCAL_SRC_FILES" && flag5)
                        {
                            this.sourceListLine = i;
                            this.currentSourceFiles = (line as Makefile.VariableLine).GetValueList();
                        }
                    }
                }
                flag5 = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only when the make file was changed and saved. fileList and excludedFiles are
    /// compared with the recorded values. extractedRefs holds ReferencedProjectLibrary objects from
    /// ExtractLibFromReferencedProject.
    /// </summary>
    public bool UpdateIfNeeded(List<string> fileList, List<string> excludedFiles, List<object> extractedRefs, List<string> headerSearchPaths)
    {
        bool result;
        bool flag = this.makefile == null;
        if (flag)
        {
            result = false;
        }
        else
        {
            if (this.sourceListLine == -1)
            {
                if (this.diagnosticLineHandler != null)
                {
                    this.diagnosticLineHandler("Warning: Could not find the auto-update marker in " + this.makefile.FilePath + ". Source list will not be updated.");
                }
                result = false;
            }
            else
            {
                // A null exclusion list is treated as empty, so the comparison below always has an
                // array to work on.
                if (excludedFiles == null)
                {
                    excludedFiles = new List<string>();
                }
                bool flag5 = extractedRefs != null && extractedRefs.Count > 0;
                List<ReferencedProjectLibrary> list = new List<ReferencedProjectLibrary>();
                bool flag6 = flag5;
                if (flag6)
                {
                    // Library names of this make file's existing prebuilt modules, as computed by
                    // Makefile.GetModuleLibraryName.
                    List<string> list2 = new List<string>();
                    foreach (AndroidModule current in this.prebuiltModules)
                    {
                        string item = Makefile.GetModuleLibraryName(current);
                        list2.Add(item);
                    }
                    // A referenced library is kept only if none of its module names equals an
                    // existing prebuilt library name or appears in any module's shared or static
                    // library list. Objects that are not ReferencedProjectLibrary are skipped. For
                    // example, a library whose module foo is already among some module's shared
                    // libraries adds nothing.
                    foreach (object current2 in extractedRefs)
                    {
                        ReferencedProjectLibrary library = current2 as ReferencedProjectLibrary;
                        List<AndroidModule> list3 = (library == null) ? null : library.LibraryModules;
                        if (list3 != null)
                        {
                            bool flag8 = true;
                            foreach (AndroidModule current3 in list3)
                            {
                                if (current3 != null)
                                {
                                    if (list2.Contains(current3.Name))
                                    {
                                        flag8 = false;
                                        break;
                                    }
                                    if (this.sharedLibraries.Contains(current3.Name))
                                    {
                                        flag8 = false;
                                        break;
                                    }
                                    if (this.staticLibraries.Contains(current3.Name))
                                    {
                                        flag8 = false;
                                        break;
                                    }
                                }
                            }
                            if (flag8)
                            {
                                list.Add(library);
                            }
                        }
                    }
                    // flag6 now means at least one referenced library still needs prebuilt
                    // modules.
                    flag6 = (list != null && list.Count != 0);
                }
                // flag14 is true when either the source list or the excluded list differs from
                // what the make file holds, as judged by CollectionUtilities.ArraysEqual.
                bool flag14 = !CollectionUtilities.ArraysEqual((this.currentSourceFiles == null) ? null : this.currentSourceFiles.ToArray(), fileList?.ToArray());
                flag14 |= !CollectionUtilities.ArraysEqual(excludedFiles.ToArray(), this.currentExcludedFiles?.ToArray());
                if (!flag14 && !flag6)
                {
                    result = false;
                }
                else
                {
                    if (flag14)
                    {
                        // The marked line is replaced by a new simple assignment of the
                        // space-joined file list, keeping the old line's start and end positions.
                        this.makefile.Lines[this.sourceListLine] = new Makefile.VariableLine("LOCAL_SRC_FILES ", " " + string.Join(" ", fileList.ToArray()), Makefile.AssignmentKind.Simple, this.makefile.Lines[this.sourceListLine].StartLine, this.makefile.Lines[this.sourceListLine].Endline);
                        // The exclusion block is written when there is something to exclude now,
                        // or when an excluded-files line already existed, so a list that has
                        // become empty is written out empty.
                        if ((excludedFiles != null && excludedFiles.Count > 0) || this.currentExcludedFiles != null)
                        {
                            int num;
                            // Without a marker, the block goes just before the first include
                            // $(BUILD_...) directive, or before the last line if there is none.
                            if (this.excludeListMarkerLine == -1)
                            {
                                num = this.makefile.Lines.Count - 1;
                                for (int i = 0; i < this.makefile.Lines.Count; i++)
                                {
                                    if (this.makefile.Lines[i] is Makefile.DirectiveLine && this.makefile.Lines[i].IsPrefixedBy(IncludeBuildPrefix))
                                    {
                                        num = i;
                                        break;
                                    }
                                }
                                // All three inserts use index num, each pushing the previous one
                                // down. The result reads marker comment, filtered LOCAL_SRC_FILES
                                // assignment, blank line, then the include, and num now points at
                                // the marker.
                                this.makefile.Lines.Insert(num, new Makefile.BlankOrCommentLine("", this.makefile.Lines[num].Endline + 1, this.makefile.Lines[num].Endline + 1));
                                this.makefile.Lines.Insert(num, new Makefile.VariableLine(LocalSourceFilesVariable, FilteredSourceFiles, Makefile.AssignmentKind.Simple, this.makefile.Lines[num].Endline + 1, this.makefile.Lines[num].Endline + 1));
                                this.makefile.Lines.Insert(num, new Makefile.BlankOrCommentLine(ExcludeListMarker, this.makefile.Lines[num].Endline + 1, this.makefile.Lines[num].Endline + 1));
                            }
                            else
                            {
                                num = this.excludeListMarkerLine;
                            }
                            string excludedValue = (excludedFiles == null) ? "" : string.Join(" ", excludedFiles.ToArray());
                            // The excluded-files variable goes at num + 1, right below the marker
                            // and above the filtered assignment, so it is defined before the
                            // filter line that reads it.
                            if (this.excludedFilesLine == -1)
                            {
                                this.makefile.Lines.Insert(num + 1, new Makefile.VariableLine(this.excludedFilesVariable, excludedValue, Makefile.AssignmentKind.Simple, this.makefile.Lines[num + 1].Endline + 1, this.makefile.Lines[num + 1].Endline + 1));
                            }
                            else
                            {
                                this.makefile.Lines[this.excludedFilesLine] = new Makefile.VariableLine(this.excludedFilesVariable, excludedValue, Makefile.AssignmentKind.Simple, this.makefile.Lines[num + 1].Endline + 1, this.makefile.Lines[num + 1].Endline + 1);
                            }
                        }
                    }
                    // Each non-prebuilt module of a kept library gets a prebuilt twin named
                    // <name>-prebuilt that points at the library's build output. For project path
                    // ..\Lib\Lib.proj and shared module foo, the source becomes
                    // ../../Lib/obj/local/$(TARGET_ARCH_ABI)/libfoo.so and the exported include
                    // folder $(LOCAL_PATH)/../../Lib/jni.
                    if (flag6)
                    {
                        foreach (ReferencedProjectLibrary current4 in list)
                        {
                            List<AndroidModule> list4 = (current4 == null) ? null : current4.LibraryModules;
                            if (list4 != null)
                            {
                                foreach (AndroidModule current5 in list4)
                                {
                                    if (current5 != null && current5.OutputType != AndroidModuleType.PREBUILT_SHARED_LIBRARY && current5.OutputType != AndroidModuleType.PREBUILT_STATIC_LIBRARY)
                                    {
                                        AndroidModule prebuilt = new AndroidModule(0, 0);
                                        prebuilt.Name = current5.Name + "-prebuilt";
                                        if (current5.OutputType == AndroidModuleType.BUILD_SHARED_LIBRARY)
                                        {
                                            prebuilt.OutputType = AndroidModuleType.PREBUILT_SHARED_LIBRARY;
                                        }
                                        else if (current5.OutputType == AndroidModuleType.BUILD_STATIC_LIBRARY)
                                        {
                                            prebuilt.OutputType = AndroidModuleType.PREBUILT_STATIC_LIBRARY;
                                        }
                                        // Modules that are neither shared nor static libraries get
                                        // no output type or source file here, but are still
                                        // written.
                                        if (current5.OutputType == AndroidModuleType.BUILD_SHARED_LIBRARY)
                                        {
                                            prebuilt.LocalSourceFiles = new string[] { string.Format("{0}/obj/local/$(TARGET_ARCH_ABI)/lib{1}.so", this.GetRelativeDirectory(current4.LibraryName), current5.Name) };
                                        }
                                        else if (current5.OutputType == AndroidModuleType.BUILD_STATIC_LIBRARY)
                                        {
                                            prebuilt.LocalSourceFiles = new string[] { string.Format("{0}/obj/local/$(TARGET_ARCH_ABI)/lib{1}.a", this.GetRelativeDirectory(current4.LibraryName), current5.Name) };
                                        }
                                        string directory = this.GetRelativeDirectory(current4.LibraryName);
                                        prebuilt.LocalExportIncludes = new string[] { string.Format("{0}/jni", Path.IsPathRooted(directory) ? directory : "$(LOCAL_PATH)/" + directory) };
                                        this.makefile.WriteNewModule(prebuilt);
                                        // Only shared prebuilts are linked in: the name is added
                                        // to LOCAL_SHARED_LIBRARIES of every non-prebuilt module
                                        // of this make file. Static prebuilts are only declared.
                                        if (prebuilt.OutputType == AndroidModuleType.PREBUILT_SHARED_LIBRARY)
                                        {
                                            for (int j = 0; j < this.modules.Count; j++)
                                            {
                                                AndroidModule module = this.modules[j];
                                                if (module.OutputType != AndroidModuleType.PREBUILT_SHARED_LIBRARY && module.OutputType != AndroidModuleType.PREBUILT_STATIC_LIBRARY)
                                                {
                                                    if (this.makefile.TryAddModuleFlag(module, "LOCAL_SHARED_LIBRARIES", prebuilt.Name, " "))
                                                    {
                                                        // A successful TryAddModuleFlag made this module one
                                                        // line longer. So its end, and the start and end of
                                                        // every module after it in the list, move down by
                                                        // one to stay in step with the file.
                                                        this.modules[j].Endline++;
                                                        for (int k = j + 1; k < this.modules.Count; k++)
                                                        {
                                                            this.modules[k].StartLine++;
                                                            this.modules[k].Endline++;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (this.diagnosticLineHandler != null)
                    {
                        this.diagnosticLineHandler("Updating " + this.makefile.FilePath);
                    }
                    // All edits above live only in memory until this save.
                    this.makefile.Save();
                    result = true;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Turns a project file path into its folder with forward slashes, and a relative folder gets
    /// one extra ../. So ..\Lib\Lib.proj gives ../../Lib, while C:\Lib\Lib.proj gives C:/Lib.
    /// </summary>
    protected string GetRelativeDirectory(string path)
    {
        string directoryName = Path.GetDirectoryName(path);
        bool flag = Path.IsPathRooted(directoryName);
        string result;
        if (flag)
        {
            result = directoryName.Replace('\\', '/');
        }
        else
        {
            directoryName = directoryName.Replace('\\', '/');
            result = "../" + directoryName;
        }
        return result;
    }

    /// <summary>
    /// Compares the lowercased extension, so main.S and main.CPP count as sources while headers
    /// such as .h do not.
    /// </summary>
    public bool IsSourceExtension(string fileName)
    {
        string extension = Path.GetExtension(fileName).ToLower();
        return extension == ".c" || extension == ".cpp" || extension == ".cxx" || extension == ".s" || extension == ".cc";
    }

    public bool SupportsProjectReferences
    {
        get
        {
            return true;
        }
    }

    public bool SupportsExcludedSources
    {
        get
        {
            return true;
        }
    }

    public bool ShouldTryOtherUpdaters
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Reads the referenced project's make file and pairs its modules with projectPath, which later
    /// feeds GetRelativeDirectory to locate the build output.
    /// </summary>
    public object ExtractLibFromReferencedProject(string projectPath, string referencedMakefilePath)
    {
        Makefile value = new Makefile(referencedMakefilePath, null);
        List<AndroidModule> libraryModules = value.GetAndroidModules();
        return new ReferencedProjectLibrary
        {
            LibraryName = projectPath,
            LibraryModules = libraryModules
        };
    }

    /// <summary>
    /// Makes the android.library.reference lines that carry an owner comment match each search
    /// entry's Values. A first pass sorts every line into plain or reference lines and links owned
    /// references to their entry. A second pass overwrites, drops or adds references per entry. The
    /// file is written only if something differs, with all kept references renumbered from 1.
    /// </summary>
    private static void UpdateProjectReferences(string projectPropertiesPath, List<SearchEntry> references)
    {
        // Group 1 is the reference index and group 2 the path after =.
        Regex regex = new Regex("^[ \\t]*android\\.library\\.reference.([0-9]+)[ \\t]*=(.*)$");
        Regex regex2 = new Regex("^#VisualGDB reference: (.*)$");
        // Keyed by search entry key; a repeated key keeps only the last entry.
        Dictionary<string, ReferenceState> dictionary = new Dictionary<string, ReferenceState>();
        foreach (SearchEntry current in references)
        {
            dictionary[current.Key] = new ReferenceState
            {
                ProjectEntry = current
            };
        }
        List<ProjectPropertyLine> list = new List<ProjectPropertyLine>();
        bool flag = false;
        string pendingOwner = null;
        string[] array = File.ReadAllLines(projectPropertiesPath);
        for (int i = 0; i < array.Length; i++)
        {
            string text = array[i];
            Match match = regex2.Match(text);
            if (match.Success)
            {
                // The owner comment line is not kept as a plain line; it is written back only
                // above a kept reference that it owns.
                pendingOwner = match.Groups[1].ToString().Trim();
            }
            else
            {
                match = regex.Match(text);
                if (!match.Success)
                {
                    list.Add(new ProjectPropertyLine.PlainPropertyLine
                    {
                        Text = text
                    });
                    // Blank lines keep a pending owner, so an owner comment may sit a few blank
                    // lines above its reference; any other line cancels it.
                    if (!string.IsNullOrEmpty(text))
                    {
                        pendingOwner = null;
                    }
                }
                else
                {
                    ProjectPropertyLine.ReferencePropertyLine referenceLine = new ProjectPropertyLine.ReferencePropertyLine
                    {
                        Line = text,
                        ReferenceMatch = match,
                        ReferenceValue = match.Groups[2].ToString().Trim()
                    };
                    if (pendingOwner != null)
                    {
                        referenceLine.ReferenceOwner = pendingOwner;
                        pendingOwner = null;
                        ReferenceState value;
                        // A reference owned by a key with no search entry is dropped when the file
                        // is rewritten.
                        if (!dictionary.TryGetValue(referenceLine.ReferenceOwner, out value))
                        {
                            referenceLine.IsUnresolved = true;
                            flag = true;
                        }
                        else
                        {
                            value.ReferenceEntries.Add(referenceLine);
                        }
                    }
                    list.Add(referenceLine);
                }
            }
        }
        List<ExtraLibraryReference> list2 = new List<ExtraLibraryReference>();
        foreach (ReferenceState current2 in dictionary.Values)
        {
            // A set of wanted paths in which duplicates collapse, so Values [a, a] against one
            // owned line a counts as unchanged.
            Dictionary<string, bool> dictionary2 = new Dictionary<string, bool>();
            if (current2.ProjectEntry.Values != null)
            {
                string[] values = current2.ProjectEntry.Values;
                for (int j = 0; j < values.Length; j++)
                {
                    string key = values[j];
                    dictionary2[key] = true;
                }
            }
            bool flag8 = false;
            // The entry counts as changed when the number of owned lines differs from the number
            // of distinct wanted paths, or when any owned line holds a path that is not wanted.
            if (current2.ReferenceEntries.Count != dictionary2.Count)
            {
                flag8 = true;
            }
            else
            {
                foreach (ProjectPropertyLine.ReferencePropertyLine current3 in current2.ReferenceEntries)
                {
                    if (!dictionary2.ContainsKey(current3.ReferenceValue))
                    {
                        flag8 = true;
                        break;
                    }
                }
            }
            if (flag8)
            {
                // Wanted paths overwrite owned lines in order; surplus paths become extra
                // references and surplus lines are dropped. With Values [a, b, c] and two owned
                // lines, the lines get a and b and c is appended. With [a] and three lines, the
                // first becomes a and the other two go. With null Values, all owned lines go.
                int k = 0;
                bool flag11 = current2.ProjectEntry.Values == null;
                if (!flag11)
                {
                    for (; k < current2.ProjectEntry.Values.Length; k++)
                    {
                        if (k < current2.ReferenceEntries.Count)
                        {
                            current2.ReferenceEntries[k].ReferenceValue = current2.ProjectEntry.Values[k];
                            current2.ReferenceEntries[k].IsReplaced = true;
                        }
                        else
                        {
                            list2.Add(new ExtraLibraryReference
                            {
                                ReferencePath = current2.ProjectEntry.Values[k],
                                ReferenceOwnerName = current2.ProjectEntry.Key
                            });
                        }
                    }
                }
                while (k < current2.ReferenceEntries.Count)
                {
                    current2.ReferenceEntries[k].IsUnresolved = true;
                    k++;
                }
                flag = true;
            }
        }
        if (flag)
        {
            List<string> list3 = new List<string>();
            int i = 1;
            foreach (ProjectPropertyLine current4 in list)
            {
                if (current4 is ProjectPropertyLine.PlainPropertyLine)
                {
                    list3.Add((current4 as ProjectPropertyLine.PlainPropertyLine).Text);
                }
                else
                {
                    if (current4 is ProjectPropertyLine.ReferencePropertyLine)
                    {
                        ProjectPropertyLine.ReferencePropertyLine propertyLine = current4 as ProjectPropertyLine.ReferencePropertyLine;
                        if (!propertyLine.IsUnresolved)
                        {
                            string text2 = propertyLine.Line;
                            if (propertyLine.IsReplaced)
                            {
                                // Group 2 is spliced before group 1. The index sits left of the
                                // path, so replacing the path first leaves group 1's recorded
                                // position valid.
                                text2 = text2.Substring(0, propertyLine.ReferenceMatch.Groups[2].Index) + propertyLine.ReferenceValue + text2.Substring(propertyLine.ReferenceMatch.Groups[2].Index + propertyLine.ReferenceMatch.Groups[2].Length);
                            }
                            // Kept references are renumbered 1, 2, ... in file order, owned or
                            // not: lines .3 and .7 become .1 and .2, and extra references continue
                            // from .3.
                            text2 = text2.Substring(0, propertyLine.ReferenceMatch.Groups[1].Index) + i.ToString() + text2.Substring(propertyLine.ReferenceMatch.Groups[1].Index + propertyLine.ReferenceMatch.Groups[1].Length);
                            i++;
                            if (propertyLine.ReferenceOwner != null)
                            {
                                list3.Add(string.Format("#VisualGDB reference: {0}", propertyLine.ReferenceOwner));
                            }
                            list3.Add(text2);
                        }
                    }
                }
            }
            // Extra references go after every other line, each under its owner comment, numbered
            // after the kept ones.
            foreach (ExtraLibraryReference current5 in list2)
            {
                list3.Add(string.Format("#VisualGDB reference: {0}", current5.ReferenceOwnerName));
                list3.Add(string.Format("android.library.reference.{0}={1}", i++, current5.ReferencePath));
            }
            File.WriteAllLines(projectPropertiesPath, list3.ToArray());
        }
    }

    /// <summary>
    /// Nothing to release; edits that UpdateIfNeeded did not save are lost with the object.
    /// </summary>
    public void Dispose()
    {
    }
}
