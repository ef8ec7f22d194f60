/*
 * Edits CMake target definitions in response to IDE actions: adding, renaming and removing
 * sources, targets, references, source groups, compiler definitions, include directories and
 * linker settings. Most operations go through GetOrCreateEditableTarget, which resolves the target
 * with PrepareTarget, refuses edits during a refresh or on targets with a pending deletion or
 * rename, caches one EditableTarget per target UniqueID in y1, and builds its structured property
 * list once through InitializeEditableTarget. Property changes are made inside a using block on
 * the property list's a() scope. Pending renames, deletions, header-only flags and source group
 * edits are recorded in TargetEditState so that ApplyTargetChanges can overlay them on a freshly
 * loaded ProjectModel. BeginRefresh and EndRefresh bracket a refresh, and EndRefresh discards
 * every cached edit state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MeldeTia.Tools;

internal partial class CMakeEditManager : kr<ProjectModel.BuildTarget, CMakeStatement.CMakeCommandInfo>, w21<ProjectModel.BuildTarget>, IDisposable, u9
{
    /// <summary>
    /// Matches a statement named j3, compared in lower case, whose last three arguments are
    /// PROPERTIES, HEADER_FILE_ONLY and TRUE or 1, ignoring case. Statements with fewer than three
    /// arguments never match. A null argument text becomes null through the ?. and fails its
    /// comparison.
    /// </summary>
    private static bool IsHeaderFileOnlyStatement(x5 statement)
    {
        if (statement.n.ToLower() != j3)
            return false;
        // The arguments are reversed before Take(3), so lastArgs[0] is the final argument,
        // lastArgs[2] the third from the end, and the checks below read the statement tail
        // backwards.
        string[] lastArgs = Enumerable.Reverse<al2>(statement.d).Take(3).ArraySelect(arg => arg.g?.ToLower());
        if (lastArgs.Length < 3)
            return false;
        if (lastArgs[0] != "true" && lastArgs[0] != "1")
            return false;
        if (lastArgs[1] != "header_file_only")
            return false;
        if (lastArgs[2] != "properties")
            return false;
        return true;
    }

    /// <summary>
    /// Delegates to a4.k8; relative selects a path relative to the target rather than a full one.
    /// </summary>
    protected string GetSourcePath(ProjectModel.BuildTarget target, wu file, bool relative = false)
    {
        return a4.k8(target, file, relative);
    }

    /// <summary>
    /// Marks or unmarks a file as header-only by editing the matching statements in the
    /// CMakeLists.txt that defines the target, then records the flag in the target's edit state so
    /// ApplyTargetChanges can copy it onto the reloaded source entry.
    /// </summary>
    public virtual void SetHeaderFileOnly(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode item, bool headerOnly)
    {
        ProjectModel.BuildTarget target = item.g as ProjectModel.BuildTarget ?? throw new Exception("Could not locate a target that defines " + item.l);
        EditableTarget editable = GetOrCreateEditableTarget(ref target, x1.d, k.a);
        // The statements are edited in the file that defines the target, so a target without a
        // known definition location cannot be changed.
        if (target.v.c.a == null)
            throw new Exception(target.dwf.name + " does not have a known definition location");
        tf1 fileEditor = GetCMakeFileEditor(target.v.c.a);
        fileEditor.b(target.v.c.a);
        wd file = LoadCMakeProject(target.v.c.a);
        // Candidates must have a null a_4 and match IsHeaderFileOnlyStatement; the error text
        // below calls these the unconditional statements.
        x5[] statements = file.l.Where(s => s.a_4 == null).Where(IsHeaderFileOnlyStatement).ToArray();
        string path = GetSourcePath(target, item.v1, false);
        if (headerOnly)
        {
            // When marking, the first existing candidate is reused. Only when none exists is a new
            // statement created from a template of j3 with PROPERTIES HEADER_FILE_ONLY TRUE.
            x5 statement = statements.FirstOrDefault();
            if (statement == null)
            {
                kw template = default(kw);
                template.b = j3;
                template.c = new string[] { "PROPERTIES", "HEADER_FILE_ONLY", "TRUE" };
                int index;
                statement = file.g_2(h11.b, null, template, out index);
            }
            // h(path) runs before the path is inserted at position 0, so the path ends up first,
            // ahead of the PROPERTIES keywords. In the unmarking branch, a non-negative result
            // from the same call signals a match.
            statement.d.h(path);
            statement.d.e(0, path);
            ((e3<al2.i, wd>)statement).h(this);
        }
        else
        {
            // When unmarking, every candidate containing the path is updated. Finding none is an
            // error, because the file cannot be unmarked.
            bool found = false;
            foreach (x5 statement in statements)
            {
                if (statement.d.h(path) >= 0)
                {
                    found = true;
                    ((e3<al2.i, wd>)statement).h(this);
                }
            }
            if (!found)
                throw new Exception("Could not find any unconditional set_source_files_properties statements that exclude " + item.l + ".");
        }
        ((TargetEditState)editable).b.GetOrInsertNew(item.f).c = headerOnly;
        // a4.j5 is called only after the statements and the edit state are both updated.
        a4.j5();
    }

    /// <summary>
    /// Adds a find_test_framework statement to the top-level CMakeLists.txt unless one is already
    /// there, matched case-insensitively. The loop keeps the last project statement seen. With no
    /// project statement, nothing is inserted.
    /// </summary>
    public void EnsureTestFrameworkFind()
    {
        wd staticSources = LoadCMakeProject(a4.s1.h + "/CMakeLists.txt");
        x5 prop = null;

        foreach (x5 st in staticSources.l)
        {
            if (st.n.ToLower() == "find_test_framework")
                return;
            if (st.n.ToLower() == "project")
                prop = st;
        }
        if (prop != null)
        {
            int index;
            // The new statement is placed using position h11.c relative to that project statement.
            staticSources.g_2(h11.c, prop, new kw() { b = "find_test_framework" }, out index);
        }
    }

    /// <summary>
    /// The base implementation reports every source as not movable; derived classes may override
    /// this.
    /// </summary>
    public virtual bool IsSourceMovable(t13 c, bool b, string a)
    {
        return false;
    }

    /// <summary>
    /// Lets the user choose another CMakeLists.txt and references its directory with
    /// add_subdirectory from the target's directory, or from the project root when target is null.
    /// Cancelling either chooser throws OperationCanceledException.
    /// </summary>
    public void AddProjectReference(ProjectModel.BuildTarget target)
    {
        FilePath dir = ((IProjectHierarchyHost)a4).o(target?.p ?? a4.s1.h);
        string path;
        // When a4.a_6 is set, the chooser runs through an IdeHost connection and returns a host
        // path. Otherwise the local Win32 open-file dialog is used.
        if (a4.a_6 != null)
        {
            using (ge2 connection = IdeHost.h2.g1.h1(a4.w7, hf.d, null))
            {
                path = IdeHost.c(new fk2(connection.q2), null, dir.h, a4.w7.HostName, e63.v1.c, false);
                if (path == null)
                    throw new OperationCanceledException();
            }
        }
        else
        {
            // The initial directory is converted to backslashes for the Windows dialog.
            var dialog = new Microsoft.Win32.OpenFileDialog() { Filter = "CMake Project Files|CMakeLists.txt", InitialDirectory = dir.n.Replace('/', '\\'), Title = "Add a reference to a CMake directory" };
            if (dialog.ShowDialog() != true)
                throw new OperationCanceledException();
            path = dialog.FileName;
        }

        string final = AddSubdirectoryStatement(path, target);
        MessageService.h("Successfully added a reference to " + final + " to " + dir.h + ". Please save your project to update the Solution Explorer contents.");
    }

    /// <summary>
    /// Computes the relative path from the referencing directory to the directory containing path
    /// and appends an add_subdirectory statement to that directory's CMakeLists.txt. Returns the
    /// relative path used.
    /// </summary>
    protected string AddSubdirectoryStatement(string path, ProjectModel.BuildTarget target)
    {
        FilePath dir = ((IProjectHierarchyHost)a4).o(target?.p ?? a4.s1.h);
        string relative;
        // With a4.a_6 set, the path is handled by PathNames helpers. Otherwise
        // Path.GetDirectoryName and PathUtils are used, and the result is converted to forward
        // slashes for CMake.
        if (a4.a_6 != null)
            relative = PathNames.c(dir.h, PathNames.n(path), true);
        else
            relative = PathUtils.GetRelativePath(dir.n, Path.GetDirectoryName(path), false).Replace('\\', '/');

        IDeviceCatalog model = a4.c_2;
        FilePath listsFile = ((IProjectHierarchyHost)a4).o(dir.h + "/CMakeLists.txt");
        c8 list = ((dp1)model).a_4(listsFile.p(), true);

        // CMake requires an explicit binary directory when the source directory lies outside the
        // current tree. Relative paths starting with ".." therefore get PathNames.a of the path as
        // a second argument.
        if (relative.StartsWith(".."))
            list.l_2(new string[] { "add_subdirectory(" + relative + " " + PathNames.a(relative) + ")" });
        else
            list.l_2(new string[] { "add_subdirectory(" + relative + ")" });
        return relative;
    }

    /// <summary>
    /// Shows the resource folder window and, unless it returns null, appends the chosen reference
    /// to the target-specific settings stored in a4.j under the target ID.
    /// </summary>
    public void AddResourceDirectory(ProjectModel.BuildTarget target)
    {
        string targetID = ProjectItem.i(target);
        VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings settings = a4.j.GetOrDefault(targetID);
        if (settings.ResourceDirectories == null)
            settings.ResourceDirectories = new List<VisualGDB.Core.CMakeClient.ResourceDirectoryReference>();

        VisualGDB.Core.CMakeClient.ResourceDirectoryReference reference = VisualGDB.WPF.CMake.NewResourceFolderWindow.Run(a4.w7, target.p);
        if (reference != null)
        {
            settings.ResourceDirectories.Add(reference);
            settings.TargetID = targetID;
            // The settings value is written back with its TargetID, so an entry produced by
            // GetOrDefault is also stored. a4.p1 and a4.o3 run only when something was added.
            a4.j[targetID] = settings;
            a4.p1();
            a4.o3(true);
        }
    }

    /// <summary>
    /// Appends each definition to the target's cc.defines list property inside one a() scope. A
    /// target whose definition lacks that property cannot take definitions.
    /// </summary>
    public void AddCompileDefinitions(ProjectModel.BuildTarget target, params string[] definitions)
    {
        jn2 properties = GetOrCreateEditableTarget(ref target, x1.d, k.a).a;
        z11.o prop = properties.o("cc.defines", false) as z11.o;
        if (prop == null)
            throw new Exception(target.dwf?.name + " does not provide a property called 'cc.defines'");
        using (properties.a())
        {
            foreach (string definition in definitions)
                prop.f_2(null, h11.c, definition);
        }
    }

    public virtual void OnRefreshStarted()
    {
    }

    /// <summary>
    /// Adds auto-discovered include directories to cc.includedirs, rewriting each BuildPath into a
    /// form CMake can evaluate relative to the target directory c.p. All additions happen inside
    /// one a() scope, followed by a single a4.c_2.c_2 call.
    /// </summary>
    public void AddIncludeDirectories(ProjectModel.BuildTarget c, string root, IEnumerable<GalleRio.CppEngine.AutoDiscoveredDirectory> list)
    {
        jn2 editorSettings = GetOrCreateEditableTarget(ref c, x1.d, k.a).a;
        z11.o prop = editorSettings.o("cc.includedirs", false) as z11.o;
        if (prop == null)
            throw new Exception(c.dwf?.name + " does not provide a property called 'cc.includedirs'");
        using (editorSettings.a())
        {
            foreach (var t in list)
            {
                var path = t.BuildPath;
                // Example: "=/usr/include" becomes "${CMAKE_SYSROOT}/usr/include", because
                // Substring(1) drops only the leading '='. A $(ToolchainDir) prefix is mapped to
                // the environment-variable form $ENV{ToolchainDir}.
                if (path.StartsWith("=/"))
                    path = "${CMAKE_SYSROOT}" + path.Substring(1);
                else if (path.StartsWith("$(ToolchainDir)"))
                    path = path.Replace("$(ToolchainDir)", "$ENV{ToolchainDir}");
                else
                {
                    string sourceFolder;
                    bool isAbsoluteFilePath;
                    // Paths accepted by PathNames.l are combined with root. A root with a drive
                    // letter at index 1 is resolved with Path.GetFullPath as a Windows path; other
                    // roots use PathNames.e and m.
                    if (PathNames.l(path))
                    {
                        if (root.Length >= 2 && root[1] == ':')
                        {
                            sourceFolder = Path.GetFullPath(Path.Combine(root, path));
                            isAbsoluteFilePath = true;
                        }
                        else
                        {
                            sourceFolder = PathNames.m(PathNames.e(root, path));
                            isAbsoluteFilePath = false;
                        }
                    }
                    else
                    {
                        // Other paths are used as given and count as Windows paths only when they
                        // carry a drive letter.
                        sourceFolder = path;
                        isAbsoluteFilePath = sourceFolder.Length >= 2 && sourceFolder[1] == ':';
                    }

                    // Windows-style paths are made relative with PathUtils, others with
                    // PathNames.c, and every result is converted to forward slashes before being
                    // added.
                    if (isAbsoluteFilePath)
                        path = PathUtils.GetRelativePath(c.p, sourceFolder, false).Replace('\\', '/');
                    else
                        path = PathNames.c(c.p, sourceFolder, true);
                }

                prop.f_2(null, h11.c, path.Replace('\\', '/'));
            }
        }

        a4.c_2.c_2(s => true);
    }

    /// <summary>
    /// Built-in target definitions, used as the base set by UpdateTargetDefinitions; derived
    /// classes may supply another set.
    /// </summary>
    protected virtual PropertyRuleSet GetDefaultTargetDefinitions()
    {
        PropertyRuleSet definitions = a4.g2.a;
        return definitions;
    }

    public bool IsRefreshing { get; private set; }

    protected virtual bool HasTargets
    {
        get
        {
            // True when at least one target has a cached edit state in y1.
            return y1.Count > 0;
        }
    }

    /// <summary>
    /// Only sets IsRefreshing when edit states are cached. With none cached, editing stays allowed
    /// during the refresh and EndRefresh has nothing to clear.
    /// </summary>
    public void BeginRefresh()
    {
        if (!HasTargets)
            return;
        IsRefreshing = true;
    }

    /// <summary>
    /// Returns null when called on any thread other than b1, the thread ThrowIfNotGuiThread also
    /// requires. Otherwise it looks up the cached state by UniqueID without creating one.
    /// </summary>
    public TargetEditState FindEditState(ProjectModel.BuildTarget target)
    {
        if (Thread.CurrentThread != b1)
            return null;
        return y1.GetOrDefault(target.UniqueID);
    }

    /// <summary>
    /// Parses a CMake file and returns null on any exception after logging it, so callers must
    /// handle a missing result.
    /// </summary>
    private static wd TryParseFile(IDeviceCatalog model, SourcedPath p)
    {
        try
        {
            return new wd(model, p);
        }
        catch (Exception ex)
        {
            eo2.x.n(ex, "failed to parse " + p.ToString());
            return null;
        }
    }

    private void ThrowIfNotGuiThread()
    {
        if (Thread.CurrentThread != b1)
            throw new Exception("CMake Edit Manager should only be used from the GUI thread");
    }

    /// <summary>
    /// Ensures the target's edit state exists using reason x1.b, then calls e() on the b of its
    /// cached target info.
    /// </summary>
    public void ReloadTarget(ProjectModel.BuildTarget target, ed2 reason)
    {
        EditableTarget editable = GetOrCreateEditableTarget(ref target, x1.b, k.a);
        editable.g.b.e();
    }

    /// <summary>
    /// Returns the cached target info, or default(ng2) when no editable target is returned. When no
    /// definition matches, InitializeEditableTarget throws TargetDefinitionException; info is then
    /// built directly, without a property list. Other exceptions propagate.
    /// </summary>
    public ng2 GetTargetInfo(ProjectModel.BuildTarget target)
    {
        ng2 result;
        try
        {
            EditableTarget editable = GetOrCreateEditableTarget(ref target, x1.f, k.a);
            if (editable == null)
                result = default(ng2);
            else
                result = editable.g;
        }
        catch (TargetDefinitionException)
        {
            PropertyRuleSet.RuleEntry definition;
            result = BuildTargetInfo(target, out definition);
        }
        return result;
    }

    /// <summary>
    /// Lets PrepareTarget replace the target before its directory p is read.
    /// </summary>
    protected virtual string GetTargetDirectory(ProjectModel.BuildTarget target)
    {
        PrepareTarget(ref target, x1.a);
        return target.p;
    }

    /// <summary>
    /// Central entry point for editing a target; the order of checks matters. PrepareTarget may
    /// swap the target, refreshes block edits, the edit state is created at most once per UniqueID,
    /// targets queued for deletion or with unsaved name changes are rejected, and the property list
    /// is built unless a.k() is true or mode includes k.b.
    /// </summary>
    protected EditableTarget GetOrCreateEditableTarget(ref ProjectModel.BuildTarget target, x1 reason, k mode = k.a)
    {
        PrepareTarget(ref target, reason);
        if (IsRefreshing)
            throw new Exception("The CMake project is currently being refreshed and cannot be edited");

        // A ref parameter cannot be captured by a lambda in C#, so the resolved target is copied
        // into a local for the factory below.
        ProjectModel.BuildTarget resolvedTarget = target;
        EditableTarget editable = y1.GetOrInsert(target.UniqueID, id => new EditableTarget(resolvedTarget, GetTargetDirectory(resolvedTarget), a4.w7));
        if (((TargetEditState)editable).g)
            throw new UnsavedChangesException("Cannot modify a target that is queued for deletion.");
        if (((TargetEditState)editable).e != null)
            throw new UnsavedChangesException("Cannot modify a target that has unsaved name changes.");
        if (target.z.IsNullOrEmpty())
            ProjectBase.m();
        // A null property list also triggers initialization, since a?.k() is then null.
        // Initialization assigns the fields only after every step succeeds, so a failed attempt is
        // retried on the next call.
        if (editable.a?.k() != true && (mode & k.b) == 0)
            InitializeEditableTarget(editable);
        return editable;
    }

    protected virtual bool SupportsSourceEditing(ProjectModel.BuildTarget target)
    {
        return false;
    }

    /// <summary>
    /// Returns the editable target together with its target.sources list property, throwing when
    /// the definition lacks one.
    /// </summary>
    protected EditableTarget GetSourcesProperty(ref ProjectModel.BuildTarget target, out z11.o sources)
    {
        EditableTarget editable = GetOrCreateEditableTarget(ref target, x1.i, k.a);
        sources = editable.a?.o("target.sources", true) as z11.o;
        if (sources == null)
            throw new Exception("Could not locate the 'target.sources' property for " + target.dwf.name + ". Please check the target definition.");
        return editable;
    }

    /// <summary>
    /// Hook that may substitute a resolved target; the base implementation leaves it unchanged.
    /// </summary>
    public virtual void PrepareTarget(ref ProjectModel.BuildTarget target, x1 reason)
    {
    }

    /// <summary>
    /// Adds files to the target's source list, skipping files that are already part of the target
    /// or already added in this edit session. Headers may be skipped according to the header
    /// discovery mode. The added files are also recorded in the virtual folder and, for a
    /// source-group folder, in that group's statement.
    /// </summary>
    public virtual void AddSourceFiles(ProjectModel.BuildTarget c, wu[] f, pk2 context, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder folder, n02 r = n02.b)
    {
        z11.o list;
        EditableTarget dd = GetSourcesProperty(ref c, out list);

        List<wm2> added = new List<wm2>();
        var map = new SourceFileMapper(c, list);

        added.AddRange(f.Select(file => new wm2(file.s, GetSourcePath(c, file, true))));
        // Duplicates are dropped before any edit. i-- after RemoveAt keeps the loop from skipping
        // the element that moves into the removed slot.
        for (int i = 0; i < added.Count; i++)
        {
            if (map.ContainsSource(added[i].ToString()) || ((TargetEditState)dd).c.Contains(added[i].ToString()))
                added.RemoveAt(i--);
        }

        if (added.Count == 0)
        {
            // The n02.c flag suppresses the message when every file was already present.
            if ((r & n02.c) == 0)
                MessageService.h("All selected sources are already added to the target");
            return;
        }

        List<string> FlatList = new List<string>();

        using (dd.a.a())
        {
            // The target-specific header discovery mode from a4.j overrides the global default
            // only when it differs from the enum's default value.
            var effectiveMode = a4.r1.DefaultHeaderDiscoveryMode;
            VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings properties;
            if (a4.j.TryGetValue(ProjectItem.i(c), out properties) && properties.HeaderDiscoveryMode != default(VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode))
                effectiveMode = properties.HeaderDiscoveryMode;
            foreach (var e in added)
            {
                if (!ShouldSkipHeader(e, c, dd, effectiveMode))
                {
                    // e.b is used when set. Otherwise SourceFileMapper translates the path into
                    // the directory layout already used by the existing list entries.
                    var addedToken = e.b ?? map.ResolveRenamedSource(e);
                    FlatList.Add(addedToken);
                    list.f_2(null, h11.c, addedToken);
                }
            }
        }

        ((TargetEditState)dd).c.AddRange(added.Select(t => t.ToString()));

        // The session list c above records all non-duplicate files, including skipped headers, so
        // a repeated add of those files also counts as a duplicate.
        if (folder != null)
        {
            foreach (var e in f)
                folder.Files.Add(e.s);

            cq1 g = folder as cq1;
            if (g != null)
            {
                // GetSourceGroupEditor reassigns dd through its out parameter. The plan's c call
                // receives only the tokens actually written to the list.
                au2 editor = GetSourceGroupEditor(c, out dd);
                au2.b plan = editor.e(g.b, false);
                if (plan.hbb)
                {
                    plan.c(FlatList, true);
                    if (((TargetEditState)dd).d == null)
                        ((TargetEditState)dd).d = new ProjectModel.SourceGroupEditList();
                    ((TargetEditState)dd).d.Edits.Add(new ProjectModel.SourceGroupEdit(ProjectModel.SourceGroupEditKind.a, plan.i) { Files = f.Select(t => t.s).ToArray() });
                }
            }
        }
        a4.j5();
    }

    /// <summary>
    /// Skips a file when IProjectHierarchyHost.o1 accepts its name a.c and the discovery mode is
    /// anything but None.
    /// </summary>
    protected virtual bool ShouldSkipHeader(wm2 a, ProjectModel.BuildTarget b, EditableTarget d, VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode c)
    {
        if (IProjectHierarchyHost.o1(a.c) && c != VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None)
            return true;
        return false;
    }

    /// <summary>
    /// Renames a source when k is non-empty and deletes it when k is null or empty. The source-list
    /// token, the virtual folders, the source groups and the pending edit state are all updated.
    /// The returned FileOperation describes the matching disk change.
    /// </summary>
    public virtual FileOperation RenameSourceFile(ProjectModel.BuildTarget c, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode r, string k)
    {
        var baseName = r.f;
        var stripped = GetSourcePath(c, r.v1, true) ?? baseName;

        z11.o sources;
        EditableTarget dd = GetSourcesProperty(ref c, out sources);

        // A file already renamed or deleted in this session cannot be edited again until the
        // project is saved. Both the old name (key of b) and the new name (entry in f) are
        // checked.
        if (((TargetEditState)dd).b.ContainsKey(baseName) || ((TargetEditState)dd).f.Contains(baseName))
            throw new Exception(baseName + " was already renamed or deleted. Please save the project before modifying it further.");

        z11.h existing = FindSourceFileToken(c, baseName, stripped, sources);

        VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder parent;
        // Virtual folder references are renamed, or removed when k is null, recursively from the
        // folder returned by a4.x6.
        if (a4.x6(c, IProjectHierarchyHost.o2.b, out parent, false) && parent != null)
            parent.RemoveOrRenameAllReferencesToFileRecursively(r.f, k);
        if (a4.x6(c, IProjectHierarchyHost.o2.c, out parent, false) && existing != null)
        {
            var prevTokenName = existing.b_2;
            EditableTarget groupTarget;
            au2 rs = GetSourceGroupEditor(c, out groupTarget);
            if (((TargetEditState)groupTarget).d == null)
                ((TargetEditState)groupTarget).d = new ProjectModel.SourceGroupEditList();
            // Every group listing the old token records a removal edit (kind d) and, when
            // renaming, an add edit (kind a) carrying the new file name built by PathNames.k.
            foreach (au2.b plan in rs.c)
            {
                var files = plan.d;
                if (files != null && files.Contains(prevTokenName))
                {
                    plan.a(prevTokenName, k, true);
                    ((TargetEditState)groupTarget).d.Edits.Add(new ProjectModel.SourceGroupEdit(ProjectModel.SourceGroupEditKind.d, plan.i) { Files = new string[] { r.f } });
                    if (k != null)
                        ((TargetEditState)groupTarget).d.Edits.Add(new ProjectModel.SourceGroupEdit(ProjectModel.SourceGroupEditKind.a, plan.i) { Files = new string[] { PathNames.k(r.f, k) } });
                }
            }
        }

        FileOperation rv;
        if (!k.IsNullOrEmpty())
        {
            var newReference = new wm2(baseName, null);
            newReference.c = k;

            rv = default(FileOperation);
            // The operation holds the old path in c and the new path in b. The d operation from
            // a4.p2 is filled in only when a4.a_6 is null.
            rv.c = ((IProjectHierarchyHost)a4).o(c.p + "/" + baseName);
            rv.b = ((IProjectHierarchyHost)a4).o(c.p + "/" + newReference.ToString());
            if (a4.a_6 == null)
                rv.d = a4.p2(rv.c.n, rv.b.n);

            if (existing != null)
            {
                // The token keeps its directory part; only c is replaced by k before it is
                // converted back to text.
                var newToken = new wm2(existing.b_2, null);
                newToken.c = k;
                existing.b_2 = newToken.ToString();
            }
            ((TargetEditState)dd).b.GetOrInsertNew(baseName).b = newReference.ToString();
            r.c(newReference.ToString(), true);
            ((TargetEditState)dd).f.Add(newReference.ToString());
            return rv;
        }
        else
        {
            rv = default(FileOperation);
            rv.c = ((IProjectHierarchyHost)a4).o(c.p + "/" + baseName);
            // Deletion leaves b as the default path and requests a4.k1 with m91.d on the old path
            // when a4.a_6 is null.
            rv.b = default(FilePath);
            if (a4.a_6 == null)
                rv.d = a4.k1(m91.d, new string[] { rv.c.n });

            if (existing != null)
            {
                // Tokens of type z11.f remove themselves through a(). Others are removed from the
                // list, and a failed removal throws.
                z11.f nl = existing as z11.f;
                if (nl != null)
                    nl.a();
                else if (!sources.g_2(existing))
                    throw new Exception("Failed to delete the matching source file reference");
            }
            ((TargetEditState)dd).b.GetOrInsertNew(baseName).a = true;
            a4.j5();
            return rv;
        }
    }

    /// <summary>
    /// Finds the single source-list token for a file: first by exact path, then by PathNames.a of
    /// both names. More than one match at either stage throws. No match throws unless o1 accepts
    /// the name and header discovery is enabled; null is then returned, and callers skip the token
    /// edit.
    /// </summary>
    protected virtual z11.h FindSourceFileToken(ProjectModel.BuildTarget c, string sourceName, string sourceTokenPath, z11.o source)
    {
        z11.h[] y = source.b_2.ArrayWhere(t => t.b_2 == sourceTokenPath);
        if (y.Length > 1)
            throw new Exception(string.Format("Found {0} files matching {1}. Automatic deletion/rename is not possible.", y.Length, sourceName));

        if (y.Length == 0)
        {
            var baseName = PathNames.a(sourceName);
            y = source.b_2.ArrayWhere(t => PathNames.a(t.b_2) == baseName);
        }

        if (y.Length > 1)
            throw new Exception("Unable to uniquely identify " + sourceName + " inside the source file list for " + c.dwf.name + ". Automatic deletion/rename is not possible.");

        if (y.Length == 0)
        {
            if (!IProjectHierarchyHost.o1(sourceName) || a4.r1.DefaultHeaderDiscoveryMode == VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None)
                throw new Exception(sourceName + " is not explicitly referenced in the CMakeLists.txt and cannot be removed");
        }
        return y.TryGet(0);
    }

    /// <summary>
    /// Creates a new target from a statement template. If the target directory's r1 file is not yet
    /// read by CMake, it is created if needed and referenced with add_subdirectory from the nearest
    /// known parent. The template's source and extra files are then created and the expanded
    /// statement is appended.
    /// </summary>
    public void AddTargetDependency(FilePath dir, string targetName, string statementTemplate, SourceArgument[] sources, SourceArgument[] extraFiles, TemplateExpansionMode flags = TemplateExpansionMode.Default)
    {
        FilePath listsFile = dir.o(r1);
        StringComparer comparer;
        // Paths are compared case-insensitively when listsFile.e equals ue3.a, and
        // case-sensitively otherwise.
        if (listsFile.e == ue3.a)
            comparer = StringComparer.InvariantCultureIgnoreCase;
        else
            comparer = StringComparer.InvariantCulture;

        Dictionary<string, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode> knownFiles = a4.h7.ToOverridingDictionary(t => PathNames.m(t.l), comparer);

        if (!knownFiles.ContainsKey(listsFile.h))
        {
            bool exists = a4.l1(listsFile);
            FilePath parentLists = default(FilePath);
            FilePath root = a4.s1;
            // Walks upward from the parent of dir through b() while k(root) holds, stopping at the
            // first r1 file that CMake already reads.
            for (FilePath d = dir.b(); d.k(root); d = d.b())
            {
                FilePath candidate = d.o(r1);
                if (knownFiles.ContainsKey(candidate.h))
                {
                    parentLists = candidate;
                    break;
                }
            }
            // When no known parent is found, the root r1 file is used. It must itself be known to
            // CMake.
            if (!parentLists.c)
                parentLists = root.o(r1);

            if (!knownFiles.ContainsKey(parentLists.h))
                throw new Exception(parentLists.h + " is not read by CMake. Please check your settings.");

            // The SkipConfirmation flag skips the confirmation.
            if ((flags & TemplateExpansionMode.SkipConfirmation) == 0)
            {
                string question;
                if (exists)
                    question = listsFile.h + " is not referenced from the current CMakeLists.txt files. Do you want to reference it from " + parentLists.h + "?";
                else
                    question = listsFile.h + " does not exist. Do you want to create it and reference it from " + parentLists.h + "?";
                if (!MessageService.v(question))
                    throw new OperationCanceledException();
            }

            // The directory's r1 file is created empty before the parent references it, so the
            // add_subdirectory statement points at an existing file.
            if (!exists)
                a4.e3(dir, r1, "", false, true);

            c8 parentStatements = ((dp1)a4.c_2).a_4(parentLists.p(), false);
            string relativeDir = PathNames.c(parentLists.b().h, dir.h, true);
            parentStatements.l_2(new string[] { "", "add_subdirectory(" + relativeDir + ")" });
        }

        // Each source name has c3 replaced by the target name, and the names are joined with
        // spaces. The template later substitutes this list for $$TARGETSOURCES$$.
        string sourceList = string.Join(" ", sources.EnsureNotNull().ArraySelect(s => s.a.Replace(c3, targetName)));
        var template = new TargetSourcesTemplate(targetName, sourceList);
        string firstFile = null;
        foreach (SourceArgument file in sources.EnsureNotNull().Concat(extraFiles.EnsureNotNull()))
        {
            string path = template.ApplyTemplate(file.a);
            string created = a4.e3(dir, path, template.ApplyTemplate(file.b), false, true);
            // Only the first created file is opened, and only when the OpenCreatedFile flag is set.
            if (firstFile == null)
                firstFile = created;
        }

        c8 statements = ((dp1)a4.c_2).a_4(listsFile.p(), false);
        statements.l_2(new string[] { "", template.ApplyTemplate(statementTemplate) });
        a4.c_2.c_2(null);
        if (firstFile != null && (flags & TemplateExpansionMode.OpenCreatedFile) != 0)
            a4.c_2.a_2(new SourcedPath(firstFile), true);
    }

    /// <summary>
    /// Deletes a target's primary statement together with statements that reference it and matching
    /// tokens in other targets' reference lists. The user is asked to confirm when b is true and
    /// the target has a name.
    /// </summary>
    public void RemoveTarget(ProjectModel.BuildTarget c, bool b = true)
    {
        EditableTarget dd = GetOrCreateEditableTarget(ref c, x1.h, k.a);
        jn2 st = dd.a;

        z11.n v = st.o("target.name", false) as z11.n;
        z11.c decl = st.o("target.decl", false);
        // The primary statement comes from target.decl, then target.name, then target.remove_stmt.
        // It must own exactly one k element, which is the one deleted.
        kl statement = (decl as kl.f)?.b;
        if (statement == null)
            statement = (v as kl.f)?.b;
        if (statement == null)
            statement = (st.o("target.remove_stmt", false) as kl.f)?.b;
        if (statement == null || statement.k?.Length != 1)
            throw new Exception("Unable to uniquely identify the primary statement belonging to " + c.dwf?.name);

        var name = v?.n;
        using (st.a())
        {
            HashSet<zw1> referencesToUpdate = new HashSet<zw1>();
            List<KeyValuePair<z11.o, z11.h>> propsToUpdate = new List<KeyValuePair<z11.o, z11.h>>();

            if (name != null)
            {
                // Per-statement failures are logged and skipped, so one unreadable statement or
                // one uneditable target does not abort the removal.
                ai.i[] statements = dd.b?.g.j ?? new ai.i[0];
                foreach (ai.i st2 in statements)
                {
                    try
                    {
                        kl rvCMLoopForThisTarget = dd.d.b(st2, w3, dd.g, this, null) as kl;
                        if (rvCMLoopForThisTarget != null)
                        {
                            foreach (var r2 in rvCMLoopForThisTarget.k)
                                referencesToUpdate.Add(r2);
                        }
                    }
                    catch (Exception ex)
                    {
                        eo2.x.n(ex, "failed to update target references");
                    }
                }
                foreach (var c2 in a4.x1.Select(t => t.h).Where(t => !ReferenceEquals(t, c)))
                {
                    try
                    {
                        k3 e2 = GetTargetSourceLists(c2);
                        foreach (var f2 in e2.a.EnsureNotNull())
                        {
                            // A copy of each token list is scanned; matching tokens are deleted
                            // only after confirmation.
                            foreach (var g2 in f2.b_2.ToArray())
                            {
                                if (g2.b_2 == name)
                                    propsToUpdate.Add(new KeyValuePair<z11.o, z11.h>(f2, g2));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        eo2.x.n(ex, "failed to update target references for " + c2.dwf?.name);
                    }
                }
                // The count adds 1 for the primary statement. Example: 2 related statements and 3
                // foreign references show "3 statements ... and 3 references".
                if (b && !MessageService.v(string.Format("{0} will be removed from project.\n{1} statements related to this target and {2} references from other targets will be removed.\nContinue?", name, referencesToUpdate.Count + 1, propsToUpdate.Count)))
                    throw new OperationCanceledException();
            }
            ((TargetEditState)dd).g = true;
            // The deletion flag g is set before the statements are removed, so any later
            // GetOrCreateEditableTarget on this target throws UnsavedChangesException.
            statement.k[0].l1();
            foreach (var t in referencesToUpdate)
                t.l1();
            foreach (var t in propsToUpdate)
                t.Key.g_2(t.Value);
        }

        a4.c_2.c_2(null);
    }

    /// <summary>
    /// Collects the list properties named by the definition's g.k that exist on the target. Returns
    /// default(k3), with a null array, when there is no definition or property list; callers guard
    /// with EnsureNotNull or IsNullOrEmpty.
    /// </summary>
    public k3 GetTargetSourceLists(ProjectModel.BuildTarget target)
    {
        EditableTarget editable = GetOrCreateEditableTarget(ref target, x1.k, k.a);
        string[] propertyNames = editable.b?.g.k;
        if (propertyNames == null || editable.a == null)
            return default(k3);

        List<z11.o> properties = new List<z11.o>();
        foreach (string propertyName in editable.b.g.k)
        {
            z11.o property = editable.a.o(propertyName, false) as z11.o;
            if (property != null)
                properties.Add(property);
        }
        return new k3() { b = target, a = properties.ToArray() };
    }

    /// <summary>
    /// Renames a target by rewriting its name property, references in its own definition's
    /// statements, and matching tokens in other targets' lists. A PendingRename is stored so
    /// ApplyTargetChanges can map the reloaded target back to the old item.
    /// </summary>
    public void RenameTarget(ProjectModel.BuildTarget c, string a)
    {
        EditableTarget dd = GetOrCreateEditableTarget(ref c, x1.h, k.a);
        jn2 n = dd.a;

        z11.n prevProjName = n.o("target.name", false) as z11.n;
        if (prevProjName == null)
            throw new Exception("Failed to locate the name declaration for " + c.dwf?.name);
        string existingName = prevProjName.n;
        using (n.a())
        {
            ai.i[] statements = dd.b?.g.j ?? new ai.i[0];
            foreach (ai.i st in statements)
            {
                try
                {
                    kl rvCMLoopForThisTarget = dd.d.b(st, w3, dd.g, this, null) as kl;
                    if (rvCMLoopForThisTarget != null)
                    {
                        foreach (zw1 p in rvCMLoopForThisTarget.k)
                        {
                            zw1.k reference = p.c();
                            // Only references whose text equals the old name exactly are
                            // rewritten.
                            if (reference?.b_2 == existingName)
                                reference.b_2 = a;
                        }
                    }
                }
                catch (Exception ex)
                {
                    eo2.x.n(ex, "failed to update target references");
                }
            }
            foreach (var c2 in a4.k2.Where(t => !ReferenceEquals(t, c)))
            {
                try
                {
                    k3 e2 = GetTargetSourceLists(c2);
                    foreach (var f2 in e2.a.EnsureNotNull())
                    {
                        foreach (var g2 in f2.b_2)
                        {
                            if (g2.b_2 == existingName)
                                g2.b_2 = a;
                        }
                    }
                }
                catch (Exception ex)
                {
                    eo2.x.n(ex, "failed to update target references for " + c2.dwf?.name);
                }
            }
        }
        prevProjName.n = a;
        // The rename is keyed by the definition's source location, because the reloaded target
        // will have a different UniqueID.
        f = new PendingRename() { b = new ProjectModel.SourceLocation(dd.g.b.a), a = a, c = c };
        a4.c_2.c_2(null);
    }

    /// <summary>
    /// Returns the target.name property value, falling back to dwf.name when the property or the
    /// list is missing.
    /// </summary>
    public string GetTargetName(ProjectModel.BuildTarget target)
    {
        jn2 properties = GetOrCreateEditableTarget(ref target, x1.e, k.a).a;
        z11.n nameProperty = properties?.o("target.name", true) as z11.n;
        return nameProperty?.n ?? target.dwf.name;
    }

    /// <summary>
    /// Builds the reference list shown in the references window, keyed by name. Later sources
    /// overwrite earlier ones: other targets start unselected, existing model references are
    /// selected and read-only, and tokens in the reference lists are selected and editable.
    /// Executables and empty names are excluded, and entries are sorted by name.
    /// </summary>
    public void ManageReferences(ProjectModel.BuildTarget c)
    {
        var currentReferences = new Dictionary<string, EditableTargetReference>();
        foreach (ProjectModel.BuildTarget t in a4.x1.Select(p => p.h))
        {
            if (!ReferenceEquals(t, c))
                currentReferences[t.dwf.name] = new EditableTargetReference(t, asw.d, false) { IsEditable = true };
        }

        foreach (ProjectModel.TargetReference t in (c.j1?.b).EnsureNotNull())
        {
            if (t.c != null)
                currentReferences[t.c.dwf.name] = new EditableTargetReference(t.c, asw.b, true) { IsEditable = false };
        }

        EditableTarget b = GetOrCreateEditableTarget(ref c, x1.k, k.a);
        // The edit state must exist before this lookup, so GetOrCreateEditableTarget runs first.
        // Off the GUI thread FindEditState returns null and this throws.
        TargetEditState editorSettings = FindEditState(c) ?? throw new Exception("Could not get editable settings object for target");
        k3 prop = GetTargetSourceLists(c);
        if (prop.a.IsNullOrEmpty())
            throw new Exception(c.dwf?.name + " does not define a list of properties containing references to other targets");

        foreach (z11.o p in prop.a)
        {
            foreach (z11.h t in p.b_2)
                currentReferences[t.b_2] = new EditableTargetReference(p, t, currentReferences.GetOrDefault(t.b_2));
        }

        var w = new ReferenceManagerModel()
        {
            a = currentReferences.Values
                .Where(t => t.TargetType != "EXECUTABLE" && t.Name != "")
                .OrderBy(t => t.Name)
                .ToArray()
        };

        ManageReferencesSupplyArgs(c, ref w);
        // Nothing is saved when the window returns false.
        if (!VisualGDB.Common_GUI.WPF.ManageReferencesWindow.Run(w, ManageReferencesFinishedLinking))
            return;

        var referencesChanged = false;
        using (b.a.a())
        {
            ManageReferencesSaveChanges(c, b, editorSettings, prop, w, ref referencesChanged);
        }
        // A change to references triggers a4.h3; otherwise a4.o3(false) is called.
        if (referencesChanged)
        {
            a4.h3();
            return;
        }
        a4.o3(false);
    }

    protected virtual void ManageReferencesFinishedLinking(ReferenceManagerModel args)
    {
    }

    protected virtual void ManageReferencesSupplyArgs(ProjectModel.BuildTarget c, ref ReferenceManagerModel args)
    {
    }

    /// <summary>
    /// Applies changed, non-special entries. A deselected token is blanked, its target's c_2 goes
    /// into editor.a and its pending reference is dropped. A newly selected target is appended to
    /// the first reference list and recorded as a pending TargetReference. A zs2 tag contributes
    /// its a text instead.
    /// </summary>
    protected virtual void ManageReferencesSaveChanges(ProjectModel.BuildTarget project, EditableTarget s, TargetEditState editor, k3 lists, ReferenceManagerModel args, ref bool referencesChanged)
    {
        foreach (var r in args.a)
        {
            if (r.HasChanged && !r.UsesSpecialSyntax)
            {
                var referencedProject = r.Tag as ProjectModel.BuildTarget;
                if (r.Token != null && !r.IsSelected)
                {
                    if (referencedProject != null)
                        editor.a.Add(referencedProject.c_2);
                    editor.h.Remove(r.Name);
                    r.Token.b_2 = null;
                }
                else if (r.Token == null && r.IsSelected)
                {
                    if (referencedProject != null)
                    {
                        lists.a[0].f_2(null, h11.c, r.Name);
                        editor.h[r.Name] = new ProjectModel.TargetReference()
                        {
                            g = referencedProject.dwf.nameOnDisk,
                            c = referencedProject,
                            d = project,
                        };
                    }
                    else
                    {
                        zs2 or = r.Tag as zs2;
                        if (or != null && or.a != null)
                            lists.a[0].f_2(null, h11.c, or.a);
                    }
                }
            }
        }
    }

    public bool IsEmpty
    {
        get
        {
            // True when no target has a cached edit state.
            return y1.Count == 0;
        }
    }

    protected virtual void ClearEditStates()
    {
        y1.Clear();
    }

    /// <summary>
    /// Clears edit states only when a refresh was started, so a refresh begun with no states leaves
    /// later edits in place.
    /// </summary>
    public void EndRefresh()
    {
        if (IsRefreshing)
        {
            IsRefreshing = false;
            ClearEditStates();
        }
    }

    /// <summary>
    /// Refreshes target definitions, then overlays pending edits on the newly loaded model. Returns
    /// a replacer when a renamed target reappears under a new UniqueID at the same definition
    /// location; otherwise returns null. The pending rename in f is read but not cleared here.
    /// </summary>
    public virtual ProjectItemReplacer ApplyTargetChanges(ProjectModel model, out BuildRequest2 changes)
    {
        changes = null;
        ProjectItemReplacer replacer = null;
        UpdateTargetDefinitions(model);
        if (!IsEmpty || f != null)
        {
            foreach (ProjectModel.BuildTarget target in model.b)
            {
                if (f != null)
                {
                    CMakeStatement.CMakeCommandInfo handle = target.v;
                    if (handle != null)
                    {
                        ProjectModel.SourceLocation location = new ProjectModel.SourceLocation(handle.dvw.a);
                        if (location.Equals(f.b) && f.c.UniqueID != target.UniqueID)
                            replacer = new ProjectItemReplacer() { c = f.c, a = target };
                    }
                }

                TargetEditState editState = FindEditState(target);
                if (editState != null)
                {
                    foreach (ProjectModel.TargetSources.SourceFile source in target.e.h.EnsureNotNull())
                    {
                        if (source.a != null)
                        {
                            // Per-file edits are keyed by the file path s. A new name rewrites the
                            // path, a deletion clears source.a, and a header-only value sets
                            // source.e.
                            PendingTargetEdit edit = editState.b.GetOrDefault(source.a.s);
                            if (edit != null)
                            {
                                if (edit.b != null)
                                    source.a = source.a.b.g(edit.b);
                                else if (edit.a)
                                    source.a = null;

                                if (edit.c.HasValue)
                                    source.e = edit.c.Value;
                            }
                        }
                    }

                    // Rebuilds the file list: files without an edit are kept, files with a new
                    // name are replaced, and files with an edit but no new name are left out.
                    // Example: u = [x.c, y.c], with x.c renamed to z.c and y.c deleted, gives
                    // [z.c].
                    if (target.u != null && editState.b.Count > 0)
                    {
                        List<wu> files = new List<wu>();
                        foreach (wu file in target.u)
                        {
                            PendingTargetEdit edit;
                            if (editState.b.TryGetValue(file.s, out edit))
                            {
                                if (edit != null && edit.b != null)
                                    files.Add(new wu(file.b, edit.b));
                            }
                            else
                                files.Add(file);
                        }
                        target.u = files.ToArray();
                    }
                    target.b1 = editState.d;
                }
            }
        }
        return replacer;
    }

    /// <summary>
    /// Reloads the definition set when none is cached or the custom definition directory setting
    /// changed. A custom directory that exists overrides the defaults and falls back to them. Load
    /// failures are logged and the defaults are kept. Otherwise the cached set is refreshed when
    /// l() reports false.
    /// </summary>
    private void UpdateTargetDefinitions(ProjectModel model)
    {
        if (d3 == null || j != a4.r1.CustomTargetDefinitionDirectory)
        {
            // j is updated before loading, so a failing directory is not retried until the setting
            // changes again.
            j = a4.r1.CustomTargetDefinitionDirectory;
            PropertyRuleSet definitions = GetDefaultTargetDefinitions();
            try
            {
                if (!string.IsNullOrEmpty(a4.r1.CustomTargetDefinitionDirectory))
                {
                    // The custom directory is expanded by a4.c4 and resolved against the directory
                    // of a4.d_6.
                    string customDir = Path.Combine(Path.GetDirectoryName(a4.d_6), a4.c4(a4.r1.CustomTargetDefinitionDirectory));
                    if (Directory.Exists(customDir))
                        definitions = new PropertyRuleSet(customDir, definitions);
                }
            }
            catch (Exception ex)
            {
                eo2.x.n(ex, "failed to load target defnitions");
            }
            d3 = definitions;
        }
        else if (d3?.l() == false)
            d3.e();

        i2.e(model, d3);
    }

    public wd LoadCMakeProject(string path)
    {
        return w3.b(path);
    }

    /// <summary>
    /// Builds the target info used by property descriptors: display name, statement reference,
    /// parent statements, directory and definition variables. The definition is returned through
    /// the out parameter, or null when the target has no handle.
    /// </summary>
    private ng2 BuildTargetInfo(ProjectModel.BuildTarget target, out PropertyRuleSet.RuleEntry definition)
    {
        CMakeStatement.CMakeCommandInfo handle = target.v;
        string directory = GetTargetDirectory(target);
        definition = handle?.d;

        j2 statementRef;
        if (target.z == null)
            statementRef = default(j2);
        else
            statementRef = target.z.FirstOrDefault().ToStatementReference();
        // A valid dvw on the handle takes precedence over the first entry of target.z.
        if (handle != null && handle.dvw.c)
            statementRef = handle.dvw;

        string name = definition?.g.o ?? target.dwf.name;
        Match match = definition?.g.dwn?.Match(target.dwf.name ?? "");
        // If the definition's pattern matches dwf.name, capture group 1 replaces the name. For a
        // pattern like ^lib(.*)$, "libfoo" would give "foo".
        if (match != null && match.Success)
            name = match.Groups[1].Value;

        var resolver = a4.f5;
        j2[] parentStatements = handle?.e?.ArraySelect(t => t.a);

        VisualGDBProjectHelpers.PropertyDictionary.KeyValue[] defaultVariables = definition?.g.g;
        // Each default variable has {target} replaced by dwf.name and is resolved through a4.f5.
        // Later duplicate keys overwrite earlier ones, and a null resolver yields null values.
        Dictionary<string, string> variables = defaultVariables?.ToOverridingDictionary(kv => kv.Key, kv => resolver?.e(kv.Value.Replace("{target}", target.dwf.name)), (IEqualityComparer<string>)null);

        return new ng2(name, target.z, statementRef, parentStatements, a4.w7, directory, variables);
    }

    /// <summary>
    /// Builds the structured property list for a target from its definition. Fields are assigned
    /// only after every step succeeds. A missing definition raises TargetDefinitionException, which
    /// GetTargetInfo catches; the other failures raise plain exceptions.
    /// </summary>
    private void InitializeEditableTarget(EditableTarget editable)
    {
        ProjectModel.BuildTarget target = editable.c;
        PropertyRuleSet.RuleEntry definition;
        ng2 info = BuildTargetInfo(target, out definition);
        if (definition == null)
            throw new TargetDefinitionException("Failed to locate target type definition for " + target.dwf?.name);

        HashSet<string> keywords = GetTargetStatementKeywords(target);
        jf1<x5, kw> statementDescriptors = definition.i(keywords, true);
        if (statementDescriptors == null)
            throw new Exception("Failed to load statement descriptors for " + target.dwf?.name);

        w83 propertyDescriptors = definition.c(keywords, null);
        if (propertyDescriptors == null)
            throw new Exception("Failed to load property descriptors for " + target.dwf?.name);

        jn2 properties = propertyDescriptors.m<x5, kw>(info, w3, null, statementDescriptors, this, os.c);
        if (properties == null)
            throw new Exception("Failed to instantiate structured properties for " + target.dwf?.name);

        eo2.x.d("Created property list for " + target.dwf?.name + " using " + statementDescriptors.g_2.FirstOrDefault().a + " and " + propertyDescriptors.g_2.FirstOrDefault().a);
        // Both the properties' m entries and the statement descriptors' a entries are passed to
        // the base class's static d.
        kr<ProjectModel.BuildTarget, CMakeStatement.CMakeCommandInfo>.d(Enumerable.Concat<uw1>(properties.m.EnsureNotNull<uw1>(), statementDescriptors.a));

        editable.b = definition;
        editable.a = properties;
        editable.g = info;
        editable.d = statementDescriptors;
    }

    /// <summary>
    /// Selects definition variants by target type. OBJECT_LIBRARY shares the STATIC_LIBRARY
    /// keyword, and GCC and CMAKE are added for every type. Example: SHARED_LIBRARY gives
    /// {SHARED_LIBRARY, GCC, CMAKE}, and an unknown or null type gives only {GCC, CMAKE}.
    /// </summary>
    protected virtual HashSet<string> GetTargetStatementKeywords(ProjectModel.BuildTarget a)
    {
        HashSet<string> rv = new HashSet<string>();
        switch (a.dwf?.type)
        {
            case "EXECUTABLE":
                rv.Add("EXECUTABLE");
                break;
            case "STATIC_LIBRARY":
            case "OBJECT_LIBRARY":
                rv.Add("STATIC_LIBRARY");
                break;
            case "SHARED_LIBRARY":
                rv.Add("SHARED_LIBRARY");
                break;
        }
        rv.Add("GCC");
        rv.Add("CMAKE");
        return rv;
    }

    public void OnTargetChanged(ProjectModel.BuildTarget target)
    {
    }

    public void Dispose()
    {
        // Disposes w3, which LoadCMakeProject and the property lists rely on.
        w3.Dispose();
    }

    /// <summary>
    /// Returns the target's cached property list when a is null. For a single file, a fresh list is
    /// built on every call with the extra SINGLE_FILE keyword and the file's full path. It is null
    /// when the definition has no g.m.
    /// </summary>
    protected override jn2 CreateProperties(IFileSource<ProjectModel.BuildTarget> c, wu a)
    {
        var p = c.f_2;
        EditableTarget backend = GetOrCreateEditableTarget(ref p, x1.d, k.a);

        if (backend == null)
            return null;

        if (a != null)
        {
            if (backend.b?.g.m == null)
                return null;

            PropertyRuleSet.RuleEntry definition = backend.b;
            var flags = GetTargetStatementKeywords(p);
            flags.Add("SINGLE_FILE");

            var file = GetSourcePath(p, a, false);

            var fileLocationDescriptor = definition.i(flags, true) ?? throw new Exception("Failed to load statement descriptors for " + a);
            var rules = definition.c(flags, a) ?? throw new Exception("Failed to load property descriptors for " + a);
            jn2 rv = rules.m<x5, kw>(backend.g, w3, file, fileLocationDescriptor, this, os.c) ?? throw new Exception("Failed to instantiate structured properties for " + a);
            return rv;
        }
        else
            return backend.a;
    }

    /// <summary>
    /// Returns null descriptors and handle for a null target. The descriptors come from the
    /// handle's definition and use the target keywords without SINGLE_FILE.
    /// </summary>
    protected override w83 GetPropertyDescriptors(IFileSource<ProjectModel.BuildTarget> c, wu a, out CMakeStatement.CMakeCommandInfo d)
    {
        var p = c.f_2;
        if (p == null)
        {
            d = null;
            return null;
        }
        PrepareTarget(ref p, x1.g);
        d = p.v;
        var flags = GetTargetStatementKeywords(p);
        return d?.d?.c(flags, a);
    }

    /// <summary>
    /// Appends linker inputs, directories and libraries, then sets named properties from v.a.b in
    /// one a() scope. Only bool and string values are supported; any other type throws.
    /// </summary>
    public virtual void ApplyLinkerSettings(ProjectModel.BuildTarget p, yy v)
    {
        jn2 ed = GetOrCreateEditableTarget(ref p, x1.d, k.a).a;

        using (ed.a())
        {
            // Sysroot expansion applies to inputs and directories but not to library names.
            SetListProperty(ed, "ld.inputs", v.f.h, true);
            SetListProperty(ed, "ld.dirs", v.f.e, true);
            SetListProperty(ed, "ld.libs", v.f.d, false);
            if (v.a?.b != null)
            {
                foreach (cm2 t in v.a.b)
                {
                    z11.c property = ed.o(t.b, true);
                    object value = t.a;
                    if (value is bool)
                        ScriptWriter.a(property, (bool)value);
                    else
                    {
                        string text = t.a as string;
                        if (text != null)
                            ScriptWriter.b(property, text);
                        else
                            throw new Exception(string.Format("Don't know how to set {0} to {1}", t.b, t.a));
                    }
                }
            }
        }
        a4.c_2.c_2(s => true);
    }

    /// <summary>
    /// Appends values to a list property by rewriting the whole list with j_2; duplicates are not
    /// filtered. Null or empty values return before the lookup, so a missing property only matters
    /// when there is something to add. Example: ["m"] plus "=/lib" with expansion gives ["m",
    /// "${CMAKE_SYSROOT}/lib"].
    /// </summary>
    private static void SetListProperty(jn2 properties, string name, string[] values, bool expandSysroot)
    {
        if (values.IsNullOrEmpty())
            return;

        z11.o property = properties.o(name, false) as z11.o ?? throw new Exception("The selected target does not provide a property called '" + name + "'");
        List<string> newValues = property.b_2.Select(t => t.b_2).ToList();
        foreach (string value in values)
        {
            string adjusted = value;
            if (expandSysroot && adjusted.StartsWith("=/"))
                adjusted = "${CMAKE_SYSROOT}" + adjusted.Substring(1);
            newValues.Add(adjusted);
        }
        property.j_2(newValues.ToArray());
    }

    public virtual tf1 GetCMakeFileEditor(string path)
    {
        // Base implementation returns the default value; derived classes may provide an editor.
        return default(tf1);
    }

    /// <summary>
    /// Source group statements live in the file that defines the target, given by target.v.c.a. The
    /// file is loaded after the editor's b call on the same path.
    /// </summary>
    private au2 GetSourceGroupEditor(ProjectModel.BuildTarget target, out EditableTarget editable)
    {
        editable = GetOrCreateEditableTarget(ref target, x1.j, k.a);
        string path = target.v?.c.a;
        if (path == null)
            throw new Exception("Could not find the source file defining " + target.dwf.name);

        GetCMakeFileEditor(path).b(path);
        wd file = LoadCMakeProject(path);
        return new au2(file);
    }

    /// <summary>
    /// Creates a source group named k, or "New Source Group" when k is null, under group f when
    /// given. Returns the full name. Example: f.b "Src" and k null give "Src/New Source Group". The
    /// edit records the parent name and the short name.
    /// </summary>
    public string AddSourceGroup(ProjectModel.BuildTarget c, cq1 f, string k)
    {
        EditableTarget dd;
        au2 e = GetSourceGroupEditor(c, out dd);
        if (k == null)
            k = "New Source Group";
        string a = k;
        if (f != null)
            a = f.b + "/" + k;
        e.e(a, true);
        if (((TargetEditState)dd).d == null)
            ((TargetEditState)dd).d = new ProjectModel.SourceGroupEditList();
        ((TargetEditState)dd).d.Edits.Add(new ProjectModel.SourceGroupEdit(ProjectModel.SourceGroupEditKind.c, f?.b) { NewName = k });
        a4.j5();
        return a;
    }

    /// <summary>
    /// Renames group f and all its subgroups to k, or deletes their statements when k is null. Each
    /// changed statement is saved, and one kind b edit is recorded.
    /// </summary>
    public void MoveSourcesToGroup(ProjectModel.BuildTarget p, cq1 f, string k)
    {
        string a = f.b.Replace('\\', '/');
        // The trailing slash prevents prefix matches on sibling groups: "Src2" does not start with
        // "Src/".
        string b = a + "/";

        EditableTarget dd;
        au2 src = GetSourceGroupEditor(p, out dd);
        if (((TargetEditState)dd).d == null)
            ((TargetEditState)dd).d = new ProjectModel.SourceGroupEditList();

        foreach (au2.b v in src.c)
        {
            string g = v.i.Replace('\\', '/');
            if (g.StartsWith(b) || g == a)
            {
                if (k != null)
                {
                    // Keeps the name up to and including the separator after f.h.b, or nothing
                    // when that is null. Example: f.h.b "Src", f.b "Src/Old", group "Src/Old/Sub"
                    // and k "New" give "Src/" + "New" + "/Sub". Lengths from the normalized a fit
                    // v.i because Replace keeps the length.
                    int replacedPrefixLength = (f.h?.b?.Length ?? -1) + 1;
                    var newGroupName = v.i.Substring(0, replacedPrefixLength) + k + v.i.Substring(a.Length);
                    v.e(newGroupName);
                }
                else
                    v.g.l1();
                ((e3<al2.i, wd>)v.g).h(this);
            }
        }
        ((TargetEditState)dd).d.Edits.Add(new ProjectModel.SourceGroupEdit(ProjectModel.SourceGroupEditKind.b, a) { NewName = k });
    }

    /// <summary>
    /// Adds files to the source group whose name matches p.b under xi2.c and removes them from
    /// every other group. Each addition and removal is recorded as a group edit, and only the other
    /// groups that lost files are saved here.
    /// </summary>
    public void AddFilesToSourceGroup(ProjectModel.BuildTarget c, cq1 p, wu[] f)
    {
        EditableTarget dd;
        au2 e = GetSourceGroupEditor(c, out dd);
        if (((TargetEditState)dd).d == null)
            ((TargetEditState)dd).d = new ProjectModel.SourceGroupEditList();

        wm2[] toks = f.ArraySelect(file => new wm2(file.s, GetSourcePath(c, file, true)));

        au2.b item = e.c.FirstOrDefault(u => xi2.c.Equals(u.i, p.b));
        // hbb is false on the default value FirstOrDefault returns when no group matches.
        if (!item.hbb)
            throw new Exception("Could not find any source_group statements for " + p.Name);
        item.c(toks.Select(tok => tok.b ?? tok.ToString()), true);
        ProjectModel.SourceGroupEdit command = new ProjectModel.SourceGroupEdit(ProjectModel.SourceGroupEditKind.a, item.i);
        command.Files = toks.ArraySelect(u => u.ToString());
        ((TargetEditState)dd).d.Edits.Add(command);

        foreach (au2.b g in e.c)
        {
            if (!xi2.c.Equals(g.i, p.b))
            {
                bool removed = false;
                foreach (var d in toks)
                {
                    // Group entries are compared using the token's b when set, otherwise its text
                    // form, the same form that was just added.
                    var name = d.b ?? d.ToString();
                    if (g.d != null && g.d.Contains(name))
                    {
                        g.a(name, null, false);
                        removed = true;
                        command = new ProjectModel.SourceGroupEdit(ProjectModel.SourceGroupEditKind.d, g.i);
                        command.Files = new string[] { d.ToString() };
                        ((TargetEditState)dd).d.Edits.Add(command);
                    }
                }
                if (removed)
                    ((e3<al2.i, wd>)g.g).h(this);
            }
        }
        a4.j5();
    }

    /// <summary>
    /// Imports a folder chosen in the import window as a new static library. It writes a new
    /// CMakeLists.txt there, listing every file relative to the folder, and references it from the
    /// project root.
    /// </summary>
    public void ImportFolder(string b, string a)
    {
        if (a4.a_6 != null)
            throw new NotImplementedException("Recursive folder importing is not implemented for projects accessed via SSH. Please contact support.");
        var w = VisualGDB.Common_GUI.WPF.FolderImportWindow.Run(a4.w7, a, b, new VisualGDB.Common_GUI.WPF.FolderImportWindow.CMakeContext()
        {
            TargetName = b,
            CreateNewTarget = true,
        });
        var cmakeFile = PathUtils.NormalizePath(w.FinalPath + "/CMakeLists.txt");
        if (File.Exists(cmakeFile) && !MessageService.v(cmakeFile + " already exists. Replace?"))
            throw new OperationCanceledException();
        // An existing CMakeLists.txt is replaced with an empty file only after the user confirms.
        File.WriteAllText(cmakeFile, "");

        IDeviceCatalog model = a4.c_2;
        FilePath listsFile = ((IProjectHierarchyHost)a4).o(cmakeFile);
        c8 listOfCMakeStatements = ((dp1)model).a_4(listsFile.p(), true);
        var files = w.Contents.AllFilesRecursively.ArraySelect(t => PathUtils.GetRelativePath(w.FinalPath, t, false).Replace('\\', '/'));
        // Include directories are the distinct directory parts of the relative file paths, used
        // only when the window's AutoAddIncludes is set.
        var includeDirs = files.Select(t => PathNames.n(t)).Distinct().ToArray();
        if (files.Length == 0)
            throw new Exception("No sources found in the imported folder");
        WriteTargetStatement(listOfCMakeStatements, w.CMakeTargetName, files, w.AutoAddIncludes ? includeDirs : null);

        AddSubdirectoryStatement(cmakeFile, null);
        a4.h3();
    }

    /// <summary>
    /// Writes the target statement with one file per tab-indented line, closing the parenthesis on
    /// the last line. Example: a "foo" and b ["a.c", "b.c"] give "add_library(foo STATIC", "\ta.c",
    /// "\tb.c)". An empty b closes the opening line itself.
    /// </summary>
    protected virtual void WriteTargetStatement(c8 c, string a, string[] b, string[] d)
    {
        List<string> lines = new List<string>();
        lines.Add(BuildAddLibraryStatement(a));

        foreach (var e in b)
            lines.Add("\t" + e);
        lines[lines.Count - 1] += ")";

        // A non-empty d adds a blank line and a target_include_directories PRIVATE block closed
        // the same way.
        if (!d.IsNullOrEmpty())
        {
            lines.Add("");
            lines.Add("target_include_directories(" + a + " PRIVATE");
            foreach (var t in d)
                lines.Add("\t" + t);
            lines[lines.Count - 1] += ")";
        }

        c.l_2(lines.ToArray());
    }

    protected virtual string BuildAddLibraryStatement(string a)
    {
        // Deliberately left open; WriteTargetStatement appends the files and the closing
        // parenthesis.
        return "add_library(" + a + " STATIC";
    }

    public jn2 GetTargetProperties(ProjectModel.BuildTarget target)
    {
        // Returns the cached whole-target property list, creating the edit state if needed.
        return GetOrCreateEditableTarget(ref target, x1.d, k.a).a;
    }

    public partial class PendingTargetEdit
    {
    }

    public partial class CMakeStatementEditor
    {
        public al2.i Statement { get; private set; }

        /// <summary>
        /// Statement is parsed immediately, so a constructed editor always holds a statement or has
        /// thrown.
        /// </summary>
        public CMakeStatementEditor(tl source, TextRange context)
        {
            l = context;
            a = source;
            Reparse();
        }

        /// <summary>
        /// An index beyond the command count appends, so the default int.MaxValue appends. Negative
        /// indices insert at 0.
        /// </summary>
        public al2.w AddCommand(string text, int index = int.MaxValue)
        {
            al2.w command = new al2.w(text, true);
            if (index > Statement.a.Count)
                Statement.a.Add(command);
            else
                Statement.a.Insert(Math.Max(0, index), command);
            return command;
        }

        public IEnumerable<al2> Statements
        {
            get
            {
                return Statement.a;
            }
        }

        public int RemoveStatements(string name)
        {
            // Returns how many commands with g exactly equal to name were removed.
            return Statement.a.RemoveAll(t => t.g == name);
        }

        /// <summary>
        /// Serializes the statement with a writer built from o, captured on the first Reparse, and
        /// writes the text back through a. Fails after Delete.
        /// </summary>
        public void Apply()
        {
            if (k)
                throw new Exception("The CMake statement has been deleted");
            al2.s writer = new al2.s(o);
            Statement.h_2(writer);
            a.b_2(writer.g());
        }

        /// <summary>
        /// Marks the editor deleted before asking the source to delete, so a later Apply throws.
        /// </summary>
        public void Delete()
        {
            k = true;
            a.e_2(true);
        }

        /// <summary>
        /// Re-reads the source lines and parses the statement at a.a_2, throwing when none is
        /// found. o is set only on the first parse, so later reparses keep the original writer
        /// setting.
        /// </summary>
        public void Reparse()
        {
            string[] lines = a.g_2();
            wb1.d parsed = wb1.c(a.d_2.b_2, lines, a.a_2);
            al2.i statement = parsed.e(a.a_2);
            Statement = statement ?? throw new Exception(string.Format("Failed to reparse statement at {0}:{1}", a.d_2.b_2, a.a_2));
            if (o == null)
                o = statement.d();
        }
    }

    public partial class TargetEditState
    {
        /// <summary>
        /// Every collection starts empty, so an edit state can record changes immediately after
        /// creation.
        /// </summary>
        public TargetEditState()
        {
            c = new List<string>();
            b = new Dictionary<string, PendingTargetEdit>();
            f = new HashSet<string>();
            a = new HashSet<string>();
            h = new Dictionary<string, ProjectModel.TargetReference>();
            d = new ProjectModel.SourceGroupEditList();
        }
    }

    protected partial class EditableTarget : TargetEditState
    {
        public EditableTarget(ProjectModel.BuildTarget target, string directory, ZalmeZa.Commands.RemoteHostSettings host)
        {
            // Keeps the target directory, host settings and target for later initialization and
            // editing.
            f = directory;
            e = host;
            c = target;
        }
    }

    public class UnsavedChangesException : Exception
    {
        /// <summary>
        /// Appends a fixed request to save the project to the given message.
        /// </summary>
        public UnsavedChangesException(string message)
            : base(message + " Please save your project first.")
        {
        }
    }

    private partial class SourceFileMapper
    {
        /// <summary>
        /// Builds a directory translation from the actual file locations to the directories used in
        /// the target's source list. A target file is mapped only when exactly one list entry has
        /// the same PathNames.a key and the directories differ. Exceptions are swallowed, leaving
        /// any partial maps usable.
        /// </summary>
        public SourceFileMapper(ProjectModel.BuildTarget target, z11.o sources)
        {
            b = new HashSet<string>();
            a = new Dictionary<string, string>();
            d = sources.b_2.Select(t => t.b_2).WhereNotNull().ToLookup(t => PathNames.a(t));
            g = target;
            try
            {
                foreach (wu file in target.h)
                {
                    b.Add(file.c);
                    string fileName = file.e;
                    string[] matches = d[fileName].ToArray();
                    if (matches.Length == 1)
                    {
                        string actualDir = PathNames.n(file.s.Replace('\\', '/'));
                        string listedDir = PathNames.n(matches[0].Replace('\\', '/'));
                        if (actualDir != listedDir)
                            a[actualDir] = listedDir;
                    }
                }
            }
            catch
            {
            }
        }

        public bool ContainsSource(string path)
        {
            // The path is joined to the target directory and normalized before being checked
            // against the target's known files.
            return b.Contains(PathNames.m(g.p + "/" + path));
        }

        /// <summary>
        /// Rewrites a source path into the listed directory layout. It tries d, then each result of
        /// a(), until one is mapped; it stops at an empty d. Without a mapping, the unchanged text
        /// form is returned.
        /// </summary>
        public string ResolveRenamedSource(wm2 source)
        {
            if (a.Count != 0)
            {
                wm2 current = source;
                while (true)
                {
                    string mappedDir;
                    if (a.TryGetValue(current.d ?? "", out mappedDir))
                        return mappedDir + "/" + current.c;
                    if (current.d.IsNullOrEmpty())
                        break;
                    current = current.a();
                }
            }
            return source.ToString();
        }
    }

    private partial class TargetSourcesTemplate
    {
        public TargetSourcesTemplate(string targetName, string sources)
        {
            a = targetName;
            b = sources;
        }

        public string ApplyTemplate(string text)
        {
            // Substitutes the target name for c3 and the source list for $$TARGETSOURCES$$; null
            // text stays null.
            return text?.Replace(c3, a)?.Replace("$$TARGETSOURCES$$", b);
        }
    }

    public partial class EditableTargetReference : INotifyPropertyChanged
    {
        public bool HasChanged
        {
            get
            {
                // True when the selection differs from the value given at construction.
                return IsSelected != WasSelectedInitially;
            }
        }

        /// <summary>
        /// Entry for a project target: its name, type and tag come from the target, and the on-disk
        /// name becomes a parenthesized hint. Targets accepted by ProjectBase.l4 get the test
        /// framework icon.
        /// </summary>
        public EditableTargetReference(ProjectModel.BuildTarget target, asw source, bool isSelected)
        {
            Source = source;
            Name = target.dwf.name;
            IsSelected = WasSelectedInitially = isSelected;
            Tag = target;
            TargetType = target.dwf.type;
            if (target.dwf.nameOnDisk != null)
                PathHint = "(" + target.dwf.nameOnDisk + ")";
            if (ProjectBase.l4(target))
                Icon = ProjectReferenceIcon.TestFramework;
        }

        /// <summary>
        /// Entry not tied to a target, with source asw.d and an optional tag.
        /// </summary>
        public EditableTargetReference(string name, string pathHint, bool isSelected, object tag = null)
        {
            Source = asw.d;
            Name = name;
            IsSelected = WasSelectedInitially = isSelected;
            PathHint = pathHint;
            Tag = tag;
        }

        /// <summary>
        /// Entry for an existing reference-list token, which starts selected and editable with
        /// source asw.c. Type, hint, tag and icon are copied from the earlier target entry of the
        /// same name when one exists.
        /// </summary>
        public EditableTargetReference(z11.o prop, z11.h tok, EditableTargetReference linkedReference)
        {
            Source = asw.c;
            IsEditable = true;
            IsSelected = WasSelectedInitially = true;
            Name = tok.b_2;
            Property = prop;
            Token = tok;
            if (linkedReference != null)
            {
                TargetType = linkedReference.TargetType;
                PathHint = linkedReference.PathHint;
                Tag = linkedReference.Tag;
                Icon = linkedReference.Icon;
            }
        }

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                _IsSelected = value;
                // PropertyChanged fires on every assignment, even when the value is unchanged.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            return Name;
        }
    }

    public partial class ReferenceManagerModel
    {
    }

    private partial class PendingRename
    {
    }

    public partial class ProjectItemReplacer
    {
        /// <summary>
        /// Replaces the first occurrence of the old item's o with the new item's o in each folder's
        /// Contents and recurses into Subfolders. Returns true if any folder at any depth changed.
        /// </summary>
        public bool ReplaceItemInFolders(IEnumerable<VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders)
        {
            bool replaced = false;
            foreach (var folder in folders)
            {
                int index = folder.Contents.IndexOf(c.o);
                if (index != -1)
                {
                    folder.Contents[index] = a.o;
                    replaced = true;
                }
                replaced |= ReplaceItemInFolders(folder.Subfolders);
            }
            return replaced;
        }
    }

    /// <summary>
    /// Raised when no target type definition matches; GetTargetInfo catches it to fall back to
    /// basic target info.
    /// </summary>
    public class TargetDefinitionException : Exception
    {
        public TargetDefinitionException(string message)
            : base(message)
        {
        }
    }
}
