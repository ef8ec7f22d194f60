/*
 * Drives ESP-IDF component edits on the project's CMake files: adding new, existing or
 * Arduino-core components, removing them, editing their dependencies, creating test subcomponents
 * and adding SPIFFS partition statements. Most operations start from the main source directory
 * taken from _context.c and load that directory's CMakeLists.txt through the base
 * CMakeEditManager. They then change its EXTRA_COMPONENT_DIRS list or its statements. Added
 * component folders and created test components are queued in two sets, handed out by
 * ApplyTargetChanges and emptied by ClearEditStates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.Embedded;

internal class IdfComponentManager : CMakeEditManager
{
    /// <summary>
    /// Selects the AddComponent path: NewComponent and ArduinoCore both create a folder under a
    /// chosen base directory, while ExistingComponent asks the user to pick an existing
    /// CMakeLists.txt.
    /// </summary>
    public enum ComponentAddMode
    {
        NewComponent,
        ExistingComponent,
        ArduinoCore,
    }

    /// <summary>
    /// Folders of components added since the last ClearEditStates; they are reported by
    /// ApplyTargetChanges and also make HasTargets true.
    /// </summary>
    private readonly HashSet<string> _addedComponentDirs;
    /// <summary>
    /// Names of test components created by FindEditState, reported and cleared together with
    /// _addedComponentDirs.
    /// </summary>
    private readonly HashSet<string> _testComponents;
    private readonly EspIdfCMakeSubsystem _context;

    public IdfComponentManager(EspIdfCMakeSubsystem context) : base(context)
    {
        _addedComponentDirs = new HashSet<string>();
        _testComponents = new HashSet<string>();
        _context = context;
    }

    protected override PropertyRuleSet GetDefaultTargetDefinitions()
    {
        // Target definitions come from an "espidf" subfolder of _context.g2.a.c, layered over the
        // base class definitions.
        return new PropertyRuleSet(Path.Combine(_context.g2.a.c, "espidf"), base.GetDefaultTargetDefinitions());
    }

    public override void PrepareTarget(ref ProjectModel.BuildTarget target, CMakeEditManager.x1 mode)
    {
        // Reference comparison: only the exact object held in _context.c?.k is swapped for
        // _context.c?.h, and every other target passes through unchanged.
        if ((object)target == (object)_context.c?.k)
        {
            ProjectModel.BuildTarget mainComponent = _context.c?.h;
            if (mainComponent == null)
                throw new Exception("Failed to locate main ESP-IDF component");
            target = mainComponent;
        }
    }

    public z11.o GetExtraComponentDirs()
    {
        string mainSourceDir = _context.c?.n;
        if (mainSourceDir == null)
            throw new Exception("Unknown main source directory");
        qd3 mainDir = new qd3(mainSourceDir, xj.a);
        wd project = LoadCMakeProject(string.Format("{0}/{1}", mainDir, "CMakeLists.txt"));
        z11.o extraDirs = project.c("EXTRA_COMPONENT_DIRS", "include", h11.c, false);
        return extraDirs;
    }

    public void AddComponent(ComponentAddMode mode)
    {
        string mainSourceDir = _context.c?.n;
        if (mainSourceDir == null)
            throw new Exception("Unknown main source directory");
        qd3 mainDir = new qd3(mainSourceDir, xj.a);
        z11.o extraDirs = GetExtraComponentDirs();
        string[] existingDirs = extraDirs.b_2.ArraySelect(d => d.b_2).WhereNotNullArray();
        string componentPath;

        if (mode == ComponentAddMode.NewComponent || mode == ComponentAddMode.ArduinoCore)
        {
            // The base folder is the first EXTRA_COMPONENT_DIRS entry, resolved against the main
            // directory, that contains no "$" (a CMake variable reference) and exists on disk. For
            // example, entries "${X}/libs" and "../libs" give ../libs when that folder exists;
            // with no match, the main directory's "components" folder is used.
            string baseDir = existingDirs?
                .Where(d => !d.Contains("$"))
                .Select(d => ((IProjectHierarchyHost)_context).o(mainDir.c(d)).n)
                .FirstOrDefault(DirectoryExists);
            if (baseDir == null)
                baseDir = ((IProjectHierarchyHost)_context).o(mainDir.c("components")).n;

            if (mode == ComponentAddMode.NewComponent)
            {
                var items = new AddNewProjectItemWindow.Item[]
                {
                    new AddNewProjectItemWindow.Item { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" }
                };
                AddNewProjectItemWindow.RunResult result = AddNewProjectItemWindow.Run(items, baseDir, new jj<EspIdfCMakeSubsystem>(_context));
                string componentDir = Path.Combine(result.Location, result.FinalName);
                Directory.CreateDirectory(componentDir);
                string cmakeFile = Path.Combine(componentDir, "CMakeLists.txt");
                // An existing CMakeLists.txt aborts before any file is written into the folder, so
                // an existing component is not overwritten.
                if (File.Exists(cmakeFile))
                    throw new Exception(cmakeFile + " already exists");

                string sourceFile = Path.Combine(componentDir, result.FinalName + ".cpp");
                File.WriteAllText(sourceFile, "//TODO: add code for your component here");
                _context.c_2.a_2(new SourcedPath(sourceFile), true);

                string header = "#Created by VisualKernel. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n";
                // Follows the project's CMake style: idf_component_register when any listing
                // already uses it, otherwise COMPONENT_SRCS and COMPONENT_ADD_INCLUDEDIRS followed
                // by register_component(). For the name Led, the first form is
                // idf_component_register(SRCS "Led.cpp" INCLUDE_DIRS ".").
                if (UsesComponentRegister)
                    File.WriteAllText(cmakeFile, header + "\nidf_component_register(SRCS \"" + result.FinalName + ".cpp\" INCLUDE_DIRS \".\")\n");
                else
                    File.WriteAllText(cmakeFile, header + "\nset(COMPONENT_SRCS \"" + result.FinalName + ".cpp\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\n\nregister_component()\n");

                // Kept relative to the main directory with forward slashes, so it can be compared
                // with and written into EXTRA_COMPONENT_DIRS.
                componentPath = ToRelativeCMakePath(((IProjectHierarchyHost)_context).o(mainDir.b).n, componentDir);
            }
            else
            {
                string arduinoDir = Path.Combine(baseDir, "arduino");
                // Cloning into an existing "arduino" folder is refused; baseDir is created first
                // because the clone below is given baseDir and writes its "arduino" folder there.
                if (Directory.Exists(arduinoDir))
                    throw new Exception(arduinoDir + " already exists");

                Directory.CreateDirectory(baseDir);
                // Without a toolchain in _context.e an exception is thrown before anything is
                // cloned.
                ZalmeZa.Commands.CommandLineAction action = IDFCheckoutSelector.BuildGitAction(new EspressifToolchainInfo(_context.e ?? throw new Exception("No toolchain")), baseDir, "clone --recursive https://github.com/espressif/arduino-esp32.git arduino");
                vd1.c(action, "Cloning Arduino Core", "Failed to clone Arduino core. Check git output.", null);
                if (MessageService.v("ESP32 Arduino core cloned and referenced successfully. Do you want to view the instructions on integrating it into the project?", new object[0]))
                    cb.c(cb.b.v1);

                componentPath = ToRelativeCMakePath(((IProjectHierarchyHost)_context).o(mainDir.b).n, arduinoDir);
            }
        }
        else
        {
            string[] unused;
            // The picker starts in the main directory's "components" folder; cancelling or picking
            // nothing throws OperationCanceledException, so no CMake change is made.
            wu[] selected = _context.r(((IProjectHierarchyHost)_context).o(mainDir.c("components")), "CMake files|CMakeLists.txt", ((IProjectHierarchyHost)_context).o(mainDir.b), out unused);
            string selectedPath = selected?.FirstOrDefault()?.s;
            if (selectedPath == null)
                throw new OperationCanceledException();
            componentPath = PathNames.n(selectedPath).Replace('\\', '/');
        }

        string componentsDir = PathNames.n(componentPath);
        // A value of "components" needs no entry; any other value is appended to
        // EXTRA_COMPONENT_DIRS unless it is already listed, so two components from one folder
        // produce one entry.
        if (componentsDir != "components")
        {
            if (existingDirs == null || !existingDirs.Contains(componentsDir))
                extraDirs.f_2(null, h11.c, componentsDir);
        }

        _addedComponentDirs.Add(PathNames.a(componentPath));
        _context.h3();
    }

    private static bool DirectoryExists(string path)
    {
        try
        {
            return Directory.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    public void AddSubdirectory(string path)
    {
        string mainSourceDir = _context.c?.n;
        if (mainSourceDir == null)
            throw new Exception("Unknown main source directory");
        qd3 mainDir = new qd3(mainSourceDir, xj.a);
        wd project = LoadCMakeProject(string.Format("{0}/{1}", mainDir, "CMakeLists.txt"));
        // The path goes to the first statement named project in the main CMakeLists.txt; a file
        // without one throws before any change is made.
        x5 projectStatement = project.l.FirstOrDefault(s => s.n == "project") ?? throw new Exception("Failed to locate the project statement");
        projectStatement.d.d(new al2[] { new al2.w(path, true) });
        ((e3<al2.i, wd>)projectStatement).h(null);
    }

    /// <summary>
    /// Returns the normalized source directory rather than a short name, or null when the target
    /// has none; EditDependencies uses that null to skip such targets.
    /// </summary>
    private static string GetComponentName(ProjectModel.BuildTarget component)
    {
        string sourceDir = component.p;
        if (sourceDir == null)
            return sourceDir;
        return PathUtils.NormalizePath(sourceDir);
    }

    public void EditDependencies(ProjectModel.BuildTarget component)
    {
        EditableTarget target = GetOrCreateEditableTarget(ref component, CMakeEditManager.x1.k, CMakeEditManager.k.a);
        z11.o requires = (z11.o)(object)target.a.o("component.requires", true);
        z11.o privateRequires = (z11.o)(object)target.a.o("component.priv_requires", true);
        string componentName = GetComponentName(component) ?? throw new Exception("Failed to determine component name");
        // Candidates are all other targets in _context.c.o, except those for which i81.a is true,
        // those without a source directory, and the component itself, compared by normalized path.
        string[] otherComponents = _context.c.o
            .Where(c => !i81.a(c))
            .Select(GetComponentName)
            .Where(n => n != null && n != componentName)
            .ToArray();
        ManageIDFDependenciesWindow.Run(componentName, requires, privateRequires, otherComponents);
    }

    /// <summary>
    /// Pending added folders or test components count as targets even when the base class reports
    /// none.
    /// </summary>
    protected override bool HasTargets => base.HasTargets || _addedComponentDirs.Count > 0 || _testComponents.Count > 0;

    private bool UsesComponentRegister
    {
        get
        {
            // True when any item in _context.x1 has an idf_component_register statement in h.z; an
            // item whose z is null counts as not using it.
            return _context.x1.FirstOrDefault(item => item.h.z?.FirstOrDefault(e => e.StatementName == "idf_component_register").StatementName != null) != null;
        }
    }

    private string ToRelativeCMakePath(string baseDir, string path)
    {
        // A still-rooted result means no relative path was produced, and it is handed to
        // _context.s instead; otherwise components\led becomes components/led.
        string relativePath = PathUtils.GetRelativePath(baseDir, path, false);
        if (Path.IsPathRooted(relativePath))
            return _context.s(relativePath);
        return relativePath.Replace('\\', '/');
    }

    public void RemoveComponent(ProjectModel.BuildTarget component, bool deleteFiles)
    {
        string mainSourceDir = _context.c?.n;
        if (mainSourceDir == null)
            throw new Exception("Unknown main source directory");
        qd3 mainDir = new qd3(mainSourceDir, xj.a);
        wd project = LoadCMakeProject(string.Format("{0}/{1}", mainDir, "CMakeLists.txt"));
        string componentDir = ((IProjectHierarchyHost)_context).o(component.p).n;
        string componentsDir = PathNames.n(ToRelativeCMakePath(((IProjectHierarchyHost)_context).o(mainDir.b).n, componentDir));
        z11.o extraDirs = project.c("EXTRA_COMPONENT_DIRS", null, h11.c, false);
        IEnumerable<z11.h> entries = extraDirs.b_2;
        z11.h entry = entries?.FirstOrDefault(d => d.b_2 == componentsDir);

        // Without deleteFiles, the component's folder value must match an EXTRA_COMPONENT_DIRS
        // entry exactly; components found elsewhere can only be removed with deleteFiles set.
        if (!deleteFiles && entry == null)
            throw new Exception("EXTRA_COMPONENT_DIRS does not contain " + componentsDir + ". Please try removing the component manually or delete it physically.");

        // mc3.o runs on the component folder before any CMake change, and only when deleteFiles is
        // set.
        if (deleteFiles)
            mc3.o(componentDir);

        if (entry != null)
        {
            // Counts sibling folders that contain a CMakeLists.txt, comparing full paths
            // case-insensitively to skip the component itself. For example, removing led from a
            // parent holding led, motor and docs, where only docs lacks the file, gives 1.
            int otherComponentCount = 0;
            string parentDir = Path.GetDirectoryName(componentDir);
            foreach (string dir in Directory.GetDirectories(parentDir))
            {
                if (Path.GetFullPath(dir).ToLower() != Path.GetFullPath(componentDir).ToLower() && File.Exists(Path.Combine(dir, "CMakeLists.txt")))
                    otherComponentCount++;
            }

            bool removeEntry;
            // The entry covers the whole parent folder. With no other components it is removed;
            // with deleteFiles it is kept so the siblings stay in the build; otherwise the user
            // must confirm removing the siblings too, and declining returns before any further
            // change.
            if (otherComponentCount == 0)
                removeEntry = true;
            else if (deleteFiles)
                removeEntry = false;
            else
            {
                if (!MessageService.v(string.Format("Removing this component from the project will remove {0} other components in {1} as well.\nProceed with the removal?", otherComponentCount, parentDir), new object[0]))
                    return;
                removeEntry = true;
            }

            if (removeEntry)
                extraDirs.g_2(entry);
        }

        // The edit state's g is set whether or not the EXTRA_COMPONENT_DIRS entry was removed.
        EditableTarget target = GetOrCreateEditableTarget(ref component, CMakeEditManager.x1.h, CMakeEditManager.k.a);
        ((TargetEditState)target).g = true;
        _context.h3();
    }

    public override ProjectItemReplacer ApplyTargetChanges(ProjectModel project, out BuildRequest2 changes)
    {
        ProjectItemReplacer replacer = base.ApplyTargetChanges(project, out changes);
        // The changes from the base class are replaced by a g12 holding copies (ToArray,
        // ToHashSet) of the pending sets, so later clearing of the sets leaves them intact.
        changes = new g12 { a = _addedComponentDirs.ToArray(), b = _testComponents.ToHashSet(null) };
        return replacer;
    }

    protected override void ClearEditStates()
    {
        base.ClearEditStates();
        _addedComponentDirs.Clear();
        _testComponents.Clear();
    }

    protected override bool SupportsSourceEditing(ProjectModel.BuildTarget target)
    {
        // Only targets of type UTILITY allow source editing.
        return target.dwf.type == "UTILITY";
    }

    public void FindEditState(ProjectModel.BuildTarget component)
    {
        if (IsRefreshing)
            throw new Exception("The ESP-IDF project is currently being refreshed and cannot be edited");

        string sourceDir = component?.p;
        if (sourceDir == null)
            throw new Exception("Unknown source directory");

        // The component name is the last folder of its source directory; an existing "test"
        // subfolder aborts before anything is created.
        string componentName = Path.GetFileName(sourceDir);
        string testDir = Path.Combine(sourceDir, "test");
        if (Directory.Exists(testDir))
            throw new Exception(testDir + " already exists");

        Directory.CreateDirectory(testDir);
        string testFile = "test_" + componentName;
        // The test file is .cpp when any entry of component.e.h satisfies a.f(".cpp", true), else
        // .c. For example, component led gives test/test_led.c with one Unity TEST_CASE
        // "led_test".
        if (component.e.h?.FirstOrDefault(s => s.a?.f(".cpp", true) ?? false) != null)
            testFile += ".cpp";
        else
            testFile += ".c";

        File.WriteAllText(Path.Combine(testDir, testFile), "#include <unity.h>\r\n\r\nTEST_CASE(\"" + componentName + "_test\", \"\")\r\n{\r\n\tTEST_ASSERT_EQUAL(2 * 2, 4);\r\n}");

        // Uses the same CMake style choice as AddComponent; the test component requires unity and
        // the tested component by name.
        if (UsesComponentRegister)
            File.WriteAllText(Path.Combine(testDir, "CMakeLists.txt"), "idf_component_register(SRCS " + testFile + "\r\n\tREQUIRES unity " + componentName + ")");
        else
            File.WriteAllText(Path.Combine(testDir, "CMakeLists.txt"), "set(COMPONENT_SRCS \"" + testFile + "\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\nset(COMPONENT_REQUIRES unity " + componentName + ")\n\nregister_component()\n");

        _testComponents.Add(componentName);
        _context.a(new string[] { componentName }, true);
        ((IProjectHierarchyHost)_context).p();
        _context.h3();
    }

    public void CreateSpiffsPartition(string partitionName, string directory, bool flashInProject)
    {
        ProjectModel.BuildTarget mainComponent = _context.c.h ?? throw new Exception("Unknown main component");
        // The partition folder is written relative to the path _context.o8 gives for the main
        // component, using forward slashes.
        string relativeDir = PathUtils.GetRelativePath(_context.o8(mainComponent, null, false), directory, false).Replace('\\', '/');
        wd project = LoadCMakeProject(mainComponent.v.dvw.a.RawFilePath);
        kw statement = new kw
        {
            b = "spiffs_create_partition_image",
            c = new string[] { partitionName, relativeDir, flashInProject ? "FLASH_IN_PROJECT" : null }.WhereNotNullArray()
        };

        int index;
        project.g_2(h11.c, null, statement, out index);
        _context.h3();
        // The folder is created only after the statement is added and h3 is called, so an earlier
        // exception leaves no folder.
        Directory.CreateDirectory(directory);
    }
}
