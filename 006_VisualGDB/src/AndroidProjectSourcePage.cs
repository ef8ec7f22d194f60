/*
 * Builds the wizard page where the user chooses where an Android project's sources come from: an
 * NDK sample, an existing app or native library, a new app or library built from typed names, or a
 * framework sample template. The SourceMode setter shows the panel that matches the mode.
 * OnStepChanged refills the sample list and the framework combo each time the page is activated.
 * Selection handlers push the chosen ManifestInfo into ProjectData and call NotifyInputsChanged,
 * and CheckInputsAndReturnErrorIfAny validates the inputs for the current mode. On advance,
 * OnDataChanged derives WindowsPortEnabled and NativeSourceDir, and it may cancel or throw.
 * Imported projects get their ndk-build source list scanned on a worker thread, and the results
 * are posted back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Android.Frameworks;
using MeldeTia.Tools;

internal class AndroidProjectSourcePage : PageBase
{
    /// <summary>
    /// Receives the selected manifest whenever a sample, template or imported path changes, and on
    /// advance is told whether NDK options are hidden. Every use is null-checked.
    /// </summary>
    public AndroidPlatformPage ProjectData;

    /// <summary>
    /// Backing field of SourceMode. It drives validation, SelectedManifest, BuildArgs and
    /// OnDataChanged.
    /// </summary>
    private ProjectTypes.ProjectType sourceMode;

    /// <summary>
    /// Manifest parsed from the existing project path. It is reset to null on every path change,
    /// and validation checks it for app imports.
    /// </summary>
    private AndroidProjectSourcePage.ManifestInfo loadedManifest = null;

    /// <summary>
    /// Set only for gradlew.bat projects. It is "app" when the manifest was found under the app
    /// subproject, "." when CMakeLists.txt sits beside the root manifest, or the name of the first
    /// subdirectory holding CMakeLists.txt. Otherwise it stays null.
    /// </summary>
    private string subprojectName = null;

    /// <summary>
    /// In NewFromTemplate mode this picks the default template's manifest over the app/src/main
    /// one, and its value becomes WindowsPortEnabled on advance.
    /// </summary>
    internal bool useFrameworkManifest = false;

    private System.ComponentModel.IContainer components;

    private System.Windows.Forms.Panel pnlNDKSample;

    private System.Windows.Forms.Label lblSelectSample;

    private System.Windows.Forms.ListView lvSamples;

    private System.Windows.Forms.ColumnHeader columnHeader1;

    private System.Windows.Forms.ColumnHeader columnHeader2;

    private System.Windows.Forms.ColumnHeader columnHeader3;

    private System.Windows.Forms.Panel pnlExistingProject;

    private PathTextBox fsProjectPath;

    private System.Windows.Forms.Label lblProjectPath;

    private System.Windows.Forms.Label lblSourceFileHandling;

    private System.Windows.Forms.RadioButton rbBuildInPlace;

    private System.Windows.Forms.RadioButton rbCopySources;

    private System.Windows.Forms.Panel pnlNewProject;

    private System.Windows.Forms.TextBox txtLibraryName;

    private System.Windows.Forms.Label lblJNILib;

    private System.Windows.Forms.TextBox txtMainActivityName;

    private System.Windows.Forms.Label lblMainActivity;

    private System.Windows.Forms.TextBox txtAppName;

    private System.Windows.Forms.Label lblAppName;

    private System.Windows.Forms.TextBox txtPackageName;

    private System.Windows.Forms.Label lblPackageName;

    private System.Windows.Forms.Label lblProjectNames;

    private System.Windows.Forms.Label lblPrefixWarning;

    private System.Windows.Forms.ColumnHeader columnHeader4;

    private System.Windows.Forms.Label label1;

    private System.Windows.Forms.OpenFileDialog ofSourceFiles;

    private ListEditorControl lecSourceFiles;

    private System.Windows.Forms.ComboBox comboBox1;

    private System.Windows.Forms.Label label2;

    private System.Windows.Forms.TextBox txtNdkBuildArgs;

    private System.Windows.Forms.Label label3;

    private System.Windows.Forms.Panel pnlFramework;

    private System.Windows.Forms.ComboBox cbFramework;

    private System.Windows.Forms.Label label4;

    private System.Windows.Forms.Label label5;

    private System.Windows.Forms.ComboBox cbFrameworkTemplate;

    private System.Windows.Forms.CheckBox cbMakeWindowsConfigs;

    private System.Windows.Forms.PictureBox pictureBox1;

    private System.Windows.Forms.Panel pnlNoSamples;

    private System.Windows.Forms.LinkLabel linkLabel1;

    private System.Windows.Forms.Label label7;

    private System.Windows.Forms.Label label6;

    /// <summary>
    /// Backing field of NativeSourceDir. OnDataChanged resets it to "src/main/cpp" on every advance
    /// and clears it when CMakeLists.txt sits directly in the subproject.
    /// </summary>
    private string nativeSourceDir = "src/main/cpp";

    public AndroidProjectSourcePage()
    {
        this.InitializeComponent();
        // Replaces the {ProductName} placeholder in the text of these two controls.
        ControlLayout.ApplyProductName(new Control[]
        {
            this.rbCopySources, 
            this.lblProjectNames
        });
        this.Text = "Project Source";
        // Selects the app kind (index 0) so that IsLibraryProject starts false. This raises
        // OnProjectKindChanged, which sets the app-style file filter.
        this.comboBox1.SelectedIndex = 0;
    }

    public override void OnStepChanged(PageBase.ActivationMode mode)
    {
        base.OnStepChanged(mode);
        // The sample list is rebuilt on every activation, so it reflects the current samples
        // directory.
        if (mode == PageBase.ActivationMode.Activate)
        {
            try
            {
                this.lvSamples.Items.Clear();
                // Each immediate subdirectory of NdkTools.SamplesPath is a candidate. The inner
                // catch skips one whose manifest fails to load, and the outer catch swallows a
                // missing samples directory.
                string[] directories = Directory.GetDirectories(NdkTools.SamplesPath);
                for (int i = 0; i < directories.Length; i++)
                {
                    string path = directories[i];
                    string xmlPath = Path.Combine(path, "AndroidManifest.xml");
                    try
                    {
                        AndroidProjectSourcePage.ManifestInfo androidManifestInfo = new AndroidProjectSourcePage.ManifestInfo(xmlPath);
                        // The item text is the sample's folder name (from ManifestInfo.ToString),
                        // and Tag keeps the ManifestInfo so that SelectedManifest can return it.
                        ListViewItem listViewItem = this.lvSamples.Items.Add(androidManifestInfo.ToString());
                        listViewItem.Tag = androidManifestInfo;
                        listViewItem.SubItems.Add(androidManifestInfo.packageName);
                        listViewItem.SubItems.Add(androidManifestInfo.activityName);
                        listViewItem.SubItems.Add(androidManifestInfo.platformVersion);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // The "missing samples" panel appears only when no sample manifest could be loaded.
            this.pnlNoSamples.Visible = this.lvSamples.Items.Count == 0;
            this.LoadFrameworks(HostHelpers.AppServices.AppSettings.Android.Integration.FrameworksDir);
        }
    }

    public ProjectTypes.ProjectType SourceMode
    {
        get
        {
            return this.sourceMode;
        }
        set
        {
            this.sourceMode = value;
            this.pnlNDKSample.Visible = value == ProjectTypes.ProjectType.CloneNdkSample;
            this.pnlExistingProject.Visible = value == ProjectTypes.ProjectType.ImportExisting;
            // The four new-project kinds share one name panel. NewFromTemplate matches none of
            // these panels, so all four stay hidden.
            this.pnlNewProject.Visible = value == ProjectTypes.ProjectType.NewCMakeApp || value == ProjectTypes.ProjectType.NativeLibrary || value == ProjectTypes.ProjectType.NewGradleApp || value == ProjectTypes.ProjectType.NewApp;
            this.pnlFramework.Visible = value == ProjectTypes.ProjectType.FrameworkSample;
            // A native library has no app, activity or package, so those fields and their labels
            // are disabled; the library name stays editable.
            bool enabled = value != ProjectTypes.ProjectType.NativeLibrary;
            this.txtAppName.Enabled = (this.txtMainActivityName.Enabled = (this.txtPackageName.Enabled = (this.lblAppName.Enabled = (this.lblMainActivity.Enabled = (this.lblPackageName.Enabled = enabled)))));
        }
    }

    public string ProjectName
    {
        set
        {
            // For example, "MyApp.vcxproj" becomes "MyApp". Setting the text raises
            // OnAppNameChanged, which regenerates the package, activity and library names.
            this.txtAppName.Text = Path.GetFileNameWithoutExtension(value);
        }
    }

    private void LoadFrameworks(string frameworkDir)
    {
        try
        {
            FrameworkRepository repository = new FrameworkRepository(frameworkDir);
            this.cbFramework.Items.Clear();
            foreach (AndroidFramework androidFramework in repository.GetFrameworks())
            {
                // Only frameworks with at least one sample are listed.
                if (androidFramework.Samples != null && androidFramework.Samples.Length != 0)
                {
                    this.cbFramework.Items.Add(androidFramework);
                }
            }
            if (this.cbFramework.Items.Count > 0)
            {
                // Selecting index 0 raises OnFrameworkChanged, which fills the template combo for
                // that framework.
                this.cbFramework.SelectedIndex = 0;
            }
            // The installer entry is added after the selection is made, so it is never selected
            // automatically. Choosing it starts the install flow in OnFrameworkChanged.
            this.cbFramework.Items.Add(new AndroidProjectSourcePage.InstallMoreItem(repository));
        }
        catch {}
    }

    private void OnSampleSelected(object sender, System.EventArgs e)
    {
        // Passes the newly selected sample's manifest, or null when the selection is cleared.
        if (this.ProjectData != null)
        {
            this.ProjectData.Project = this.SelectedManifest;
        }
        this.NotifyInputsChanged();
    }

    /// <summary>
    /// Returns null when the inputs for the current mode are valid, otherwise a message. Modes
    /// without a case, such as NewApp and NewFromTemplate, fall to the default branch and return
    /// "Not implemented".
    /// </summary>
    public override string CheckInputsAndReturnErrorIfAny()
    {
        switch (this.sourceMode)
        {
            case ProjectTypes.ProjectType.CloneNdkSample:
                if (this.SelectedManifest == null)
                {
                    return "Please select a sample to clone";
                }
                return null;
            case ProjectTypes.ProjectType.ImportExisting:
                if (this.IsLibraryProject)
                {
                    // A native-only library import requires jni\Android.mk under the chosen path;
                    // for example, "D:\proj" checks "D:\proj\jni\Android.mk".
                    string text = this.fsProjectPath.Text + "\\jni\\Android.mk";
                    try
                    {
                        if (File.Exists(text))
                        {
                            return null;
                        }
                    }
                    catch {}
                    // An exception thrown by File.Exists also ends up here, reported as a missing
                    // file.
                    return text + " does not exist";
                }
                if (this.loadedManifest == null)
                {
                    return "AndroidManifest.xml not found or could not be loaded";
                }
                return null;
            case ProjectTypes.ProjectType.NewCMakeApp:
            case ProjectTypes.ProjectType.NewGradleApp:
                if (this.txtAppName.Text == "")
                {
                    return "Missing app name";
                }
                return null;
            case ProjectTypes.ProjectType.NativeLibrary:
                if (this.txtLibraryName.Text == "")
                {
                    return "Missing library name";
                }
                return null;
            case ProjectTypes.ProjectType.FrameworkSample:
                if (!(this.cbFramework.SelectedItem is AndroidFramework))
                {
                    return "No Android Framework Selected";
                }
                if (!(this.cbFrameworkTemplate.SelectedItem is AdvancedProjectTemplate))
                {
                    return "No Project Sample Selected";
                }
                return null;
            default:
                return "Not implemented";
        }
    }

    /// <summary>
    /// Picks the manifest by mode: the loaded or library one for imports, a template manifest for
    /// NewFromTemplate, the framework sample's manifest for FrameworkSample, and otherwise the
    /// selected NDK sample.
    /// </summary>
    public AndroidProjectSourcePage.ManifestInfo SelectedManifest
    {
        get
        {
            if (this.sourceMode == ProjectTypes.ProjectType.ImportExisting)
            {
                if (this.IsLibraryProject)
                {
                    // A native-only library has no manifest, so the parameterless defaults are
                    // returned with only projectDir filled in.
                    return new AndroidProjectSourcePage.ManifestInfo
                    {
                        projectDir = this.fsProjectPath.Text
                    };
                }
                return this.loadedManifest;
            }
            else
            {
                if (this.sourceMode == ProjectTypes.ProjectType.NewFromTemplate)
                {
                    if (this.useFrameworkManifest)
                    {
                        // A new ManifestInfo is parsed from disk on every read of this property in
                        // this mode.
                        return new AndroidProjectSourcePage.ManifestInfo(Path.Combine(AndroidTemplates.DefaultTemplate, "AndroidManifest.xml"));
                    }
                    return new AndroidProjectSourcePage.ManifestInfo(Path.Combine(AndroidTemplates.Templates, "app\\src\\main\\AndroidManifest.xml"));
                }
                else
                {
                    if (this.sourceMode == ProjectTypes.ProjectType.FrameworkSample)
                    {
                        AndroidFramework framework = this.SelectedFramework;
                        AdvancedProjectTemplate template = this.SelectedTemplate;
                        if (framework == null || template == null)
                        {
                            return null;
                        }
                        // The sample's manifest sits at the template's ProjectRoot, relative to
                        // the folder of the framework's XML file. For example, "D:\fw\fw.xml" with
                        // ProjectRoot "samples\hello" gives
                        // "D:\fw\samples\hello\AndroidManifest.xml".
                        return new AndroidProjectSourcePage.ManifestInfo(Path.Combine(Path.GetDirectoryName(framework.XMLFilePath), template.ProjectRoot) + "\\AndroidManifest.xml");
                    }
                    else
                    {
                        // MultiSelect is off, so only the first selected item can be the chosen
                        // sample.
                        if (this.lvSamples.SelectedItems.Count == 0)
                        {
                            return null;
                        }
                        ListViewItem listViewItem = this.lvSamples.SelectedItems[0];
                        if (listViewItem == null)
                        {
                            return null;
                        }
                        return listViewItem.Tag as AndroidProjectSourcePage.ManifestInfo;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Handles the path box's OnAdjustinitial event by turning the picked file into the project
    /// directory. For apps it takes the file's folder ("X\AndroidManifest.xml" gives "X"). For
    /// libraries it goes two levels up ("X\jni\Android.mk" gives "X").
    /// </summary>
    private void AdjustProjectPath(object sender, ref string path)
    {
        if (!this.IsLibraryProject)
        {
            path = Path.GetDirectoryName(path);
            return;
        }
        path = Path.GetDirectoryName(Path.GetDirectoryName(path));
    }

    private void OnProjectPathChanged(object sender, System.EventArgs e)
    {
        // Both fields are cleared first, so a path that fails to resolve leaves no stale manifest
        // or subproject behind.
        this.loadedManifest = null;
        this.subprojectName = null;
        try
        {
            string text = Path.Combine(this.fsProjectPath.Text, "AndroidManifest.xml");
            // gradlew.bat marks a Gradle project. When the root has no manifest,
            // AndroidBuildDelegate.FindManifest is asked to look in the "app" subproject.
            if (File.Exists(Path.Combine(this.fsProjectPath.Text, "gradlew.bat")))
            {
                if (!File.Exists(text))
                {
                    text = AndroidBuildDelegate.FindManifest(this.fsProjectPath.Text, "app");
                    if (text != null)
                    {
                        this.subprojectName = "app";
                    }
                }
                else
                {
                    // When the root has a manifest, CMakeLists.txt at the root gives ".";
                    // otherwise the first subdirectory containing CMakeLists.txt names the
                    // subproject.
                    if (File.Exists(Path.Combine(this.fsProjectPath.Text, "CMakeLists.txt")))
                    {
                        this.subprojectName = ".";
                    }
                    else
                    {
                        string text2 = Directory.GetDirectories(this.fsProjectPath.Text).FirstOrDefault((string p) => File.Exists(Path.Combine(p, "CMakeLists.txt")));
                        if (text2 != null)
                        {
                            this.subprojectName = Path.GetFileName(text2);
                        }
                    }
                }
            }
            // If FindManifest returned null, File.Exists(null) is false, so this takes the else
            // branch and clears the source list.
            if (File.Exists(text))
            {
                this.loadedManifest = new AndroidProjectSourcePage.ManifestInfo(text);
                if (this.ProjectData != null)
                {
                    this.ProjectData.Project = this.loadedManifest;
                }
                if (!string.IsNullOrEmpty(this.subprojectName))
                {
                    // For Gradle subprojects, projectDir keeps the chosen root instead of the
                    // manifest's own folder.
                    this.loadedManifest.projectDir = this.fsProjectPath.Text;
                }
                // ScanSourceFiles runs ndk-build, so it runs on a new thread with the path as its
                // argument, keeping the UI responsive.
                new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(this.ScanSourceFiles)).Start(this.fsProjectPath.Text);
            }
            else
            {
                this.lecSourceFiles.Items = null;
            }
        }
        catch {}
        // This runs even after a swallowed exception, so validation can still report the missing
        // manifest.
        this.NotifyInputsChanged();
    }

    private void SetSourceFiles(List<string> files)
    {
        if (files != null)
        {
            this.lecSourceFiles.Items = files.ToArray();
        }
        else
        {
            this.lecSourceFiles.Items = null;
        }
    }

    /// <summary>
    /// Runs on the worker thread. It asks ndk-build to dump the local source files of the project,
    /// splits the last output line into arguments, and keeps only entries that start with "../" or
    /// "..\".
    /// </summary>
    private void ScanSourceFiles(object path)
    {
        try
        {
            ProcessRunner runner = new ProcessRunner(NdkTools.NdkBuildPath, "DUMP_LOCAL_SRC_FILES", (string)path, null, null, true);
            List<string> list = runner.GetResult(true, false);
            if (list != null && list.Count > 0)
            {
                string[] array = SizeFormatter.SplitArguments(list[list.Count - 1]).ToArray();
                List<string> value = new List<string>();
                string projectDir = (string)path;
                foreach (string text in array)
                {
                    if (text.StartsWith("../") || text.StartsWith("..\\"))
                    {
                        // Drops the three-character prefix and rebases the rest onto the project
                        // directory; for example, path "P" and "../jni/a.c" give "P\jni/a.c".
                        string item = Path.Combine(projectDir, text.Substring(3));
                        value.Add(item);
                    }
                }
                // Controls may only be touched on the UI thread, so the list is posted there. With
                // no output, nothing is posted and the previous items remain.
                this.BeginInvoke(new System.Threading.ThreadStart(delegate
                {
                    this.SetSourceFiles(value);
                }));
            }
        }
        catch {}
    }

    /// <summary>
    /// True when the user chose to copy sources instead of building in place.
    /// </summary>
    public bool CopySourcesChosen
    {
        get
        {
            return this.rbCopySources.Checked;
        }
    }

    public bool WindowsPortRequested
    {
        get
        {
            AndroidFramework selectedFramework = this.SelectedFramework;
            // Requires both a framework that offers a Windows port and the checkbox being ticked.
            return selectedFramework != null && selectedFramework.WindowsPort != null && this.cbMakeWindowsConfigs.Checked;
        }
    }

    public List<string> SourceFiles
    {
        get
        {
            // Copies the editor's items and skips null entries.
            List<string> list = new List<string>();
            string[] items = this.lecSourceFiles.Items;
            for (int i = 0; i < items.Length; i++)
            {
                string text = items[i];
                if (text != null)
                {
                    list.Add(text);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Regenerates all three derived names on every edit of the app name, so earlier manual edits
    /// to them are overwritten.
    /// </summary>
    private void OnAppNameChanged(object sender, System.EventArgs e)
    {
        string text = this.txtAppName.Text;
        this.ApplyNameTemplate(this.txtPackageName, text);
        this.ApplyNameTemplate(this.txtMainActivityName, text);
        this.ApplyNameTemplate(this.txtLibraryName, text);
    }

    /// <summary>
    /// Each target box's Tag holds a format pattern with {0}. The app name is first made a valid
    /// identifier, then substituted into the pattern. A box without a string Tag is left unchanged.
    /// </summary>
    private void ApplyNameTemplate(TextBox textBox, string projectName)
    {
        projectName = PathUtils.MakeValidName(projectName, PathUtils.NameKind.Identifier);
        string text = textBox.Tag as string;
        if (text != null)
        {
            textBox.Text = string.Format(text, projectName);
        }
    }

    /// <summary>
    /// Maps template placeholder keys to the names entered on this page, and adds forms escaped for
    /// JNI symbols and paths.
    /// </summary>
    public Dictionary<string, string> BuildTemplateReplacements()
    {
        Dictionary<string, string> replacements = new Dictionary<string, string>();
        replacements["LIBNAME"] = this.txtLibraryName.Text;
        replacements["APPNAME"] = this.txtAppName.Text;
        replacements["MAINACTIVITY"] = this.txtMainActivityName.Text;
        string text = this.txtPackageName.Text;
        replacements["PACKAGENAME"] = text;
        // Escapes "_" as "_1" before turning "." into "_". In that order, "com.my_app" becomes
        // "com.my_1app" and then "com_my_1app"; in the reverse order the new underscores would be
        // escaped too.
        replacements["PACKAGEJNI"] = text.Replace("_", "_1").Replace('.', '_');
        replacements["MAINACTIVITYJNI"] = this.txtMainActivityName.Text.Replace("_", "_1");
        // The package becomes a relative folder path, for example "com.example.app" gives
        // "com\example\app".
        replacements["PACKAGEPATH"] = text.Replace('.', '\\');
        return replacements;
    }

    private void OnLibraryNameChanged(object sender, System.EventArgs e)
    {
        // Shows the red prefix warning while the library name starts with "lib".
        this.lblPrefixWarning.Visible = this.txtLibraryName.Text.StartsWith("lib");
    }

    public bool IsLibraryProject
    {
        get
        {
            // Index 1 is the native-only library entry of the project-type combo.
            return this.comboBox1.SelectedIndex == 1;
        }
    }

    /// <summary>
    /// Switches the path label and the browse filter between Android.mk and manifest or
    /// gradlew.bat. The current path is not re-scanned; validation reads IsLibraryProject directly.
    /// </summary>
    private void OnProjectKindChanged(object sender, System.EventArgs e)
    {
        if (this.IsLibraryProject)
        {
            this.label2.Text = "Project path (containing the JNI folder with Android.mk):";
            this.fsProjectPath.filter = "Android.mk|Android.mk|All files (*.*)|*.*";
        }
        else
        {
            this.fsProjectPath.filter = "AndroidManifest.xml/gradlew.bat|AndroidManifest.xml;gradlew.bat|All files (*.*)|*.*";
            this.label2.Text = "Project path (containing AndroidManifest.xml or gradlew.bat):";
        }
        this.NotifyInputsChanged();
    }

    public string BuildArgs
    {
        get
        {
            // Extra ndk-build arguments apply only to imported projects; every other mode gets
            // null.
            if (this.sourceMode == ProjectTypes.ProjectType.ImportExisting)
            {
                return this.txtNdkBuildArgs.Text;
            }
            return null;
        }
    }

    /// <summary>
    /// Set only by OnDataChanged on advance, and copied into ProjectData.NdkOptionsHidden.
    /// </summary>
    public bool WindowsPortEnabled
    {
        get;
        private set;
    }

    public string NativeSourceDir
    {
        get
        {
            return this.nativeSourceDir;
        }
        private set
        {
            this.nativeSourceDir = value;
        }
    }

    /// <summary>
    /// On advance, this derives the build style for the chosen source, validates it, and may throw
    /// to abort the step.
    /// </summary>
    public override void OnDataChanged(PageBase.CommitMode value)
    {
        if (value == PageBase.CommitMode.Advance)
        {
            this.WindowsPortEnabled = false;
            // Both values are reset so that results from an earlier advance do not carry over.
            this.NativeSourceDir = "src/main/cpp";
            if (this.SourceMode == ProjectTypes.ProjectType.ImportExisting)
            {
                if (!string.IsNullOrEmpty(this.subprojectName))
                {
                    // CMakeLists.txt directly in the subproject means a CMake build whose native
                    // sources sit at the subproject root, so NativeSourceDir becomes empty.
                    if (File.Exists(Path.Combine(this.fsProjectPath.Text, this.subprojectName + "\\CMakeLists.txt")))
                    {
                        this.WindowsPortEnabled = true;
                        this.NativeSourceDir = "";
                    }
                    else
                    {
                        // CMakeLists.txt under src/main/cpp also enables the CMake path but keeps
                        // the default native source directory.
                        if (File.Exists(Path.Combine(this.fsProjectPath.Text, this.subprojectName + "/src/main/cpp/CMakeLists.txt")))
                        {
                            this.WindowsPortEnabled = true;
                        }
                    }
                }
                if (this.WindowsPortEnabled)
                {
                    AppDirectories.GetToolPath(AppDirectories.BuildTypeFlag.Default, AppDirectories.ArduinoToolIds.MaySeekConfirmationFromUser);
                }
                else
                {
                    // Otherwise the project is treated as ndk-build and probed in the subproject
                    // folder (or the root when there is none) with the user's extra arguments.
                    NDKBuild ndkBuild = new NDKBuild((string.IsNullOrEmpty(this.subprojectName) ? this.fsProjectPath.Text : Path.Combine(this.fsProjectPath.Text, this.subprojectName)), this.txtNdkBuildArgs.Text);
                    bool flag = false;
                    try
                    {
                        // A non-null TARGET_CXX value shows that the makefiles could be evaluated.
                        // Any exception counts as failure.
                        flag = (ndkBuild.QueryVariable("TARGET_CXX", new Dictionary<string, bool>(), null, null, null) != null);
                    }
                    catch {}
                    if (!flag && !MessageDialogs.AskWarning("Could not detect the compiler version from your make file. You may need to specify additional build arguments (e.g. NDK_MODULE_PATH). Ignore and continue?", new object[0]))
                    {
                        // Declining the warning throws OperationCanceledException, which aborts
                        // the advance.
                        throw new OperationCanceledException();
                    }
                }
            }
            else
            {
                if (this.SourceMode == ProjectTypes.ProjectType.FrameworkSample)
                {
                    AndroidFramework androidFramework = this.SelectedFramework;
                    if (androidFramework != null && androidFramework.WindowsPort != null && this.cbMakeWindowsConfigs.Checked)
                    {
                        // The host's Major2 value must lie within the framework's
                        // MinVSVersion..MaxVSVersion range. Outside it, the thrown exception names
                        // the limit through GetVisualStudioYear.
                        int currentVisualStudioVersion = HostHelpers.AppServices.Major2;
                        if (currentVisualStudioVersion < androidFramework.WindowsPort.MinVSVersion)
                        {
                            throw new System.Exception("Creating Windows ports for this framework requires Visual Studio " + AndroidProjectSourcePage.GetVisualStudioYear(androidFramework.WindowsPort.MinVSVersion) + " or later.");
                        }
                        if (currentVisualStudioVersion > androidFramework.WindowsPort.MaxVSVersion)
                        {
                            throw new System.Exception("Creating Windows ports for this framework requires Visual Studio " + AndroidProjectSourcePage.GetVisualStudioYear(androidFramework.WindowsPort.MaxVSVersion) + " or earlier.");
                        }
                    }
                }
                else
                {
                    if (this.SourceMode == ProjectTypes.ProjectType.NewFromTemplate)
                    {
                        // A template that uses the framework manifest also takes the CMake path,
                        // which hides the NDK options.
                        this.WindowsPortEnabled = this.useFrameworkManifest;
                    }
                }
            }
            if (this.ProjectData != null)
            {
                // NDK options are hidden exactly when the CMake-based path applies.
                this.ProjectData.NdkOptionsHidden = this.WindowsPortEnabled;
            }
        }
        base.OnDataChanged(value);
    }

    /// <summary>
    /// Maps a major version number to the release year shown in error messages; for example, 10
    /// gives 2010. Numbers without a case are returned unchanged, so 16 gives 16.
    /// </summary>
    private static int GetVisualStudioYear(int vsversion)
    {
        switch (vsversion)
        {
            case 8:
                return 2005;
            case 9:
                return 2008;
            case 10:
                return 2010;
            case 11:
                return 2012;
            case 12:
                return 2013;
            case 14:
                return 2015;
            case 15:
                return 15;
            default:
                return vsversion;
        }
    }

    /// <summary>
    /// Handles both the installer entry and normal framework changes; any exception is shown
    /// through MessageDialogs.
    /// </summary>
    private void OnFrameworkChanged(object sender, System.EventArgs e)
    {
        try
        {
            if (this.cbFramework.SelectedItem is AndroidProjectSourcePage.InstallMoreItem)
            {
                AndroidProjectSourcePage.InstallMoreItem w = this.cbFramework.SelectedItem as AndroidProjectSourcePage.InstallMoreItem;
                // Clears the selection at once so that the installer entry does not stay selected.
                // This re-enters the handler with a null item, which empties the template list.
                this.cbFramework.SelectedIndex = -1;
                // A repository without a root directory first gets one chosen in
                // FrameworkDirectoryDialog. Declining either prompt returns without installing
                // anything.
                if (string.IsNullOrEmpty(w.framework.RootDirectory))
                {
                    if (!MessageDialogs.AskWarning("The framework directory is not defined. Do you want to define it now?", new object[0]))
                    {
                        return;
                    }
                    FrameworkDirectoryDialog dialog = new FrameworkDirectoryDialog(null);
                    if (dialog.ShowModal() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    w.framework = new FrameworkRepository(dialog.DirectoryPath);
                }
                // After a successful install, the framework combo is rebuilt.
                if (AndroidFrameworkInstallForm.InstallAndroidFrameworks(w.framework))
                {
                    this.LoadFrameworks(null);
                }
            }
            else
            {
                // Refills the template combo from the selected framework's samples and selects the
                // first one, which raises OnTemplateChanged.
                this.NotifyInputsChanged();
                this.cbFrameworkTemplate.Items.Clear();
                AndroidFramework androidFramework = this.cbFramework.SelectedItem as AndroidFramework;
                if (androidFramework != null && androidFramework.Samples != null)
                {
                    AdvancedProjectTemplate[] array = androidFramework.Samples;
                    for (int i = 0; i < array.Length; i++)
                    {
                        AdvancedProjectTemplate item = array[i];
                        this.cbFrameworkTemplate.Items.Add(item);
                    }
                }
                if (this.cbFrameworkTemplate.Items.Count > 0)
                {
                    this.cbFrameworkTemplate.SelectedIndex = 0;
                }
            }
        }
        catch (System.Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    private void OnTemplateChanged(object sender, System.EventArgs e)
    {
        this.NotifyInputsChanged();
        if (this.ProjectData != null)
        {
            this.ProjectData.Project = this.SelectedManifest;
        }
        // The Windows-port checkbox is shown and pre-checked only when the selected framework
        // offers a WindowsPort.
        this.cbMakeWindowsConfigs.Checked = this.cbMakeWindowsConfigs.Visible = (this.SelectedFramework != null && this.SelectedFramework.WindowsPort != null);
    }

    /// <summary>
    /// Null when nothing is selected or when the installer entry is selected.
    /// </summary>
    public AndroidFramework SelectedFramework
    {
        get
        {
            return this.cbFramework.SelectedItem as AndroidFramework;
        }
    }

    public AdvancedProjectTemplate SelectedTemplate
    {
        get
        {
            return this.cbFrameworkTemplate.SelectedItem as AdvancedProjectTemplate;
        }
    }

    /// <summary>
    /// Exposes the subproject detected by OnProjectPathChanged for Gradle imports.
    /// </summary>
    public string SubprojectName
    {
        get
        {
            return this.subprojectName;
        }
    }

    /// <summary>
    /// Opens the NDK sample instructions page through the shell. The link sits on the panel shown
    /// when no samples were found.
    /// </summary>
    private void OnInstructionsLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        Process.Start("http://docs.example/KB/ndksamples/");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
        {
            this.components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the four mode panels at the page origin, with only one made visible by SourceMode.
    /// It also wires the events: sample selection to OnSampleSelected, the path box to
    /// AdjustProjectPath and OnProjectPathChanged, and the combos to their change handlers. The
    /// string Tags on the name boxes are the patterns used by ApplyNameTemplate.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(AndroidProjectSourcePage));
        this.pnlNDKSample = new System.Windows.Forms.Panel();
        this.pnlNoSamples = new System.Windows.Forms.Panel();
        this.linkLabel1 = new System.Windows.Forms.LinkLabel();
        this.label7 = new System.Windows.Forms.Label();
        this.label6 = new System.Windows.Forms.Label();
        this.lvSamples = new System.Windows.Forms.ListView();
        this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
        this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
        this.lblSelectSample = new System.Windows.Forms.Label();
        this.pnlExistingProject = new System.Windows.Forms.Panel();
        this.txtNdkBuildArgs = new System.Windows.Forms.TextBox();
        this.label3 = new System.Windows.Forms.Label();
        this.comboBox1 = new System.Windows.Forms.ComboBox();
        this.label2 = new System.Windows.Forms.Label();
        this.lblProjectPath = new System.Windows.Forms.Label();
        this.lecSourceFiles = new ListEditorControl();
        this.fsProjectPath = new PathTextBox();
        this.label1 = new System.Windows.Forms.Label();
        this.lblSourceFileHandling = new System.Windows.Forms.Label();
        this.rbBuildInPlace = new System.Windows.Forms.RadioButton();
        this.rbCopySources = new System.Windows.Forms.RadioButton();
        this.pnlNewProject = new System.Windows.Forms.Panel();
        this.lblPrefixWarning = new System.Windows.Forms.Label();
        this.txtLibraryName = new System.Windows.Forms.TextBox();
        this.lblJNILib = new System.Windows.Forms.Label();
        this.txtMainActivityName = new System.Windows.Forms.TextBox();
        this.lblMainActivity = new System.Windows.Forms.Label();
        this.txtAppName = new System.Windows.Forms.TextBox();
        this.lblAppName = new System.Windows.Forms.Label();
        this.txtPackageName = new System.Windows.Forms.TextBox();
        this.lblPackageName = new System.Windows.Forms.Label();
        this.lblProjectNames = new System.Windows.Forms.Label();
        this.ofSourceFiles = new System.Windows.Forms.OpenFileDialog();
        this.pnlFramework = new System.Windows.Forms.Panel();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.cbMakeWindowsConfigs = new System.Windows.Forms.CheckBox();
        this.label5 = new System.Windows.Forms.Label();
        this.cbFrameworkTemplate = new System.Windows.Forms.ComboBox();
        this.cbFramework = new System.Windows.Forms.ComboBox();
        this.label4 = new System.Windows.Forms.Label();
        this.pnlNDKSample.SuspendLayout();
        this.pnlNoSamples.SuspendLayout();
        this.pnlExistingProject.SuspendLayout();
        this.pnlNewProject.SuspendLayout();
        this.pnlFramework.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.pictureBox1).BeginInit();
        base.SuspendLayout();
        this.pnlNDKSample.Controls.Add(this.pnlNoSamples);
        this.pnlNDKSample.Controls.Add(this.lvSamples);
        this.pnlNDKSample.Controls.Add(this.lblSelectSample);
        this.pnlNDKSample.Dock = System.Windows.Forms.DockStyle.Fill;
        this.pnlNDKSample.Location = new System.Drawing.Point(3, 3);
        this.pnlNDKSample.Name = "pnlNDKSample";
        this.pnlNDKSample.Padding = new System.Windows.Forms.Padding(3);
        this.pnlNDKSample.Size = new System.Drawing.Size(477, 442);
        this.pnlNDKSample.TabIndex = 0;
        this.pnlNoSamples.Anchor = System.Windows.Forms.AnchorStyles.None;
        this.pnlNoSamples.Controls.Add(this.linkLabel1);
        this.pnlNoSamples.Controls.Add(this.label7);
        this.pnlNoSamples.Controls.Add(this.label6);
        this.pnlNoSamples.Location = new System.Drawing.Point(80, 160);
        this.pnlNoSamples.Name = "pnlNoSamples";
        this.pnlNoSamples.Size = new System.Drawing.Size(309, 104);
        this.pnlNoSamples.TabIndex = 2;
        this.pnlNoSamples.Visible = false;
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Location = new System.Drawing.Point(50, 68);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new System.Drawing.Size(209, 13);
        this.linkLabel1.TabIndex = 2;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "Click here for instructions on installing them";
        this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.OnInstructionsLinkClicked);
        this.label7.Anchor = System.Windows.Forms.AnchorStyles.Top;
        this.label7.AutoSize = true;
        this.label7.Location = new System.Drawing.Point(19, 47);
        this.label7.Name = "label7";
        this.label7.Size = new System.Drawing.Size(272, 13);
        this.label7.TabIndex = 1;
        this.label7.Text = "Your Android NDK does not include the project samples.";
        this.label6.Anchor = System.Windows.Forms.AnchorStyles.Top;
        this.label6.AutoSize = true;
        this.label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
        this.label6.Location = new System.Drawing.Point(38, 12);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(222, 25);
        this.label6.TabIndex = 0;
        this.label6.Text = "Missing NDK samples";
        this.lvSamples.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.lvSamples.Columns.AddRange(new System.Windows.Forms.ColumnHeader[]
        {
            this.columnHeader1, 
            this.columnHeader2, 
            this.columnHeader3, 
            this.columnHeader4
        });
        this.lvSamples.FullRowSelect = true;
        this.lvSamples.GridLines = true;
        this.lvSamples.HideSelection = false;
        this.lvSamples.Location = new System.Drawing.Point(3, 22);
        this.lvSamples.Margin = new System.Windows.Forms.Padding(0);
        this.lvSamples.MultiSelect = false;
        this.lvSamples.Name = "lvSamples";
        this.lvSamples.Size = new System.Drawing.Size(471, 417);
        this.lvSamples.TabIndex = 1;
        this.lvSamples.UseCompatibleStateImageBehavior = false;
        this.lvSamples.View = System.Windows.Forms.View.Details;
        this.lvSamples.SelectedIndexChanged += new System.EventHandler(this.OnSampleSelected);
        this.columnHeader1.Text = "Sample";
        this.columnHeader1.Width = 120;
        this.columnHeader2.Text = "Package Name";
        this.columnHeader2.Width = 160;
        this.columnHeader3.Text = "First activity";
        this.columnHeader3.Width = 160;
        this.columnHeader4.Text = "Minimal platform";
        this.columnHeader4.Width = 93;
        this.lblSelectSample.AutoSize = true;
        this.lblSelectSample.Location = new System.Drawing.Point(3, 3);
        this.lblSelectSample.Margin = new System.Windows.Forms.Padding(3);
        this.lblSelectSample.Name = "lblSelectSample";
        this.lblSelectSample.Size = new System.Drawing.Size(194, 13);
        this.lblSelectSample.TabIndex = 0;
        this.lblSelectSample.Text = "Please select a sample project to clone:";
        this.pnlExistingProject.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.pnlExistingProject.Controls.Add(this.txtNdkBuildArgs);
        this.pnlExistingProject.Controls.Add(this.label3);
        this.pnlExistingProject.Controls.Add(this.comboBox1);
        this.pnlExistingProject.Controls.Add(this.label2);
        this.pnlExistingProject.Controls.Add(this.lblProjectPath);
        this.pnlExistingProject.Controls.Add(this.lecSourceFiles);
        this.pnlExistingProject.Controls.Add(this.fsProjectPath);
        this.pnlExistingProject.Controls.Add(this.label1);
        this.pnlExistingProject.Controls.Add(this.lblSourceFileHandling);
        this.pnlExistingProject.Controls.Add(this.rbBuildInPlace);
        this.pnlExistingProject.Controls.Add(this.rbCopySources);
        this.pnlExistingProject.Location = new System.Drawing.Point(0, 0);
        this.pnlExistingProject.Name = "pnlExistingProject";
        this.pnlExistingProject.Size = new System.Drawing.Size(480, 445);
        this.pnlExistingProject.TabIndex = 1;
        this.txtNdkBuildArgs.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.txtNdkBuildArgs.Location = new System.Drawing.Point(178, 422);
        this.txtNdkBuildArgs.Name = "txtNdkBuildArgs";
        this.txtNdkBuildArgs.Size = new System.Drawing.Size(296, 20);
        this.txtNdkBuildArgs.TabIndex = 8;
        this.label3.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(6, 425);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(166, 13);
        this.label3.TabIndex = 7;
        this.label3.Text = "Additional arguments to ndk-build:";
        this.comboBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBox1.FormattingEnabled = true;
        this.comboBox1.Items.AddRange(new object[]
        {
            "App with AndroidManifest.xml and one or more activities", 
            "Native-only library without any activities or Java code"
        });
        this.comboBox1.Location = new System.Drawing.Point(81, 6);
        this.comboBox1.Name = "comboBox1";
        this.comboBox1.Size = new System.Drawing.Size(396, 21);
        this.comboBox1.TabIndex = 6;
        this.comboBox1.SelectedIndexChanged += new System.EventHandler(this.OnProjectKindChanged);
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(9, 30);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(292, 13);
        this.label2.TabIndex = 2;
        this.label2.Text = "Project path (containing AndroidManifest.xml or gradlew.bat):";
        this.lblProjectPath.AutoSize = true;
        this.lblProjectPath.Location = new System.Drawing.Point(9, 9);
        this.lblProjectPath.Name = "lblProjectPath";
        this.lblProjectPath.Size = new System.Drawing.Size(66, 13);
        this.lblProjectPath.TabIndex = 0;
        this.lblProjectPath.Text = "Project type:";
        this.lecSourceFiles.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.lecSourceFiles.DirectoryMode = false;
        this.lecSourceFiles.Location = new System.Drawing.Point(6, 163);
        this.lecSourceFiles.MinimumSize = new System.Drawing.Size(200, 54);
        this.lecSourceFiles.Name = "lecSourceFiles";
        this.lecSourceFiles.ShellExtensionHackEnabled = true;
        this.lecSourceFiles.Size = new System.Drawing.Size(468, 253);
        this.lecSourceFiles.TabIndex = 5;
        this.fsProjectPath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.fsProjectPath.directoryMode = false;
        this.fsProjectPath.filter = "AndroidManifest.xml or gradlew.bat|AndroidManifest.xml;gradlew.bat|All files (*.*)|*.*";
        this.fsProjectPath.Location = new System.Drawing.Point(9, 46);
        this.fsProjectPath.MinimumSize = new System.Drawing.Size(300, 20);
        this.fsProjectPath.Name = "fsProjectPath";
        this.fsProjectPath.referenceForRelativePaths = null;
        this.fsProjectPath.Size = new System.Drawing.Size(465, 24);
        this.fsProjectPath.TabIndex = 1;
        this.fsProjectPath.OnAdjustinitial += new PathTextBox.PathChangedHandler(this.AdjustProjectPath);
        this.fsProjectPath.ValueChanged += new System.EventHandler(this.OnProjectPathChanged);
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(9, 139);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(231, 13);
        this.label1.TabIndex = 4;
        this.label1.Text = "Additional source files to import to Visual Studio:";
        this.lblSourceFileHandling.AutoSize = true;
        this.lblSourceFileHandling.Location = new System.Drawing.Point(9, 73);
        this.lblSourceFileHandling.Name = "lblSourceFileHandling";
        this.lblSourceFileHandling.Size = new System.Drawing.Size(103, 13);
        this.lblSourceFileHandling.TabIndex = 3;
        this.lblSourceFileHandling.Text = "Source file handling:";
        this.rbBuildInPlace.AutoSize = true;
        this.rbBuildInPlace.Checked = true;
        this.rbBuildInPlace.Location = new System.Drawing.Point(27, 112);
        this.rbBuildInPlace.Name = "rbBuildInPlace";
        this.rbBuildInPlace.Size = new System.Drawing.Size(201, 17);
        this.rbBuildInPlace.TabIndex = 2;
        this.rbBuildInPlace.TabStop = true;
        this.rbBuildInPlace.Text = "Build the project in its original location";
        this.rbBuildInPlace.UseVisualStyleBackColor = true;
        this.rbCopySources.AutoSize = true;
        this.rbCopySources.Location = new System.Drawing.Point(27, 89);
        this.rbCopySources.Name = "rbCopySources";
        this.rbCopySources.Size = new System.Drawing.Size(271, 17);
        this.rbCopySources.TabIndex = 2;
        this.rbCopySources.Text = "Copy source files to {ProductName} project directory";
        this.rbCopySources.UseVisualStyleBackColor = true;
        this.pnlNewProject.Controls.Add(this.lblPrefixWarning);
        this.pnlNewProject.Controls.Add(this.txtLibraryName);
        this.pnlNewProject.Controls.Add(this.lblJNILib);
        this.pnlNewProject.Controls.Add(this.txtMainActivityName);
        this.pnlNewProject.Controls.Add(this.lblMainActivity);
        this.pnlNewProject.Controls.Add(this.txtAppName);
        this.pnlNewProject.Controls.Add(this.lblAppName);
        this.pnlNewProject.Controls.Add(this.txtPackageName);
        this.pnlNewProject.Controls.Add(this.lblPackageName);
        this.pnlNewProject.Controls.Add(this.lblProjectNames);
        this.pnlNewProject.Dock = System.Windows.Forms.DockStyle.Fill;
        this.pnlNewProject.Location = new System.Drawing.Point(3, 3);
        this.pnlNewProject.Name = "pnlNewProject";
        this.pnlNewProject.Size = new System.Drawing.Size(477, 442);
        this.pnlNewProject.TabIndex = 2;
        this.lblPrefixWarning.AutoSize = true;
        this.lblPrefixWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
        this.lblPrefixWarning.ForeColor = System.Drawing.Color.Red;
        this.lblPrefixWarning.Location = new System.Drawing.Point(21, 144);
        this.lblPrefixWarning.Name = "lblPrefixWarning";
        this.lblPrefixWarning.Size = new System.Drawing.Size(382, 13);
        this.lblPrefixWarning.TabIndex = 5;
        this.lblPrefixWarning.Text = "Warning! The JNI library name should not contain the \"lib\" prefix..";
        this.txtLibraryName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.txtLibraryName.Location = new System.Drawing.Point(154, 111);
        this.txtLibraryName.Name = "txtLibraryName";
        this.txtLibraryName.Size = new System.Drawing.Size(320, 20);
        this.txtLibraryName.TabIndex = 4;
        this.txtLibraryName.Tag = "{0}";
        this.txtLibraryName.TextChanged += new System.EventHandler(this.OnLibraryNameChanged);
        this.lblJNILib.AutoSize = true;
        this.lblJNILib.Location = new System.Drawing.Point(21, 114);
        this.lblJNILib.Name = "lblJNILib";
        this.lblJNILib.Size = new System.Drawing.Size(85, 13);
        this.lblJNILib.TabIndex = 1;
        this.lblJNILib.Text = "JNI library name:";
        this.txtMainActivityName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.txtMainActivityName.Location = new System.Drawing.Point(154, 85);
        this.txtMainActivityName.Name = "txtMainActivityName";
        this.txtMainActivityName.Size = new System.Drawing.Size(320, 20);
        this.txtMainActivityName.TabIndex = 3;
        this.txtMainActivityName.Tag = "{0}";
        this.lblMainActivity.AutoSize = true;
        this.lblMainActivity.Location = new System.Drawing.Point(21, 88);
        this.lblMainActivity.Name = "lblMainActivity";
        this.lblMainActivity.Size = new System.Drawing.Size(98, 13);
        this.lblMainActivity.TabIndex = 1;
        this.lblMainActivity.Text = "Main activity name:";
        this.txtAppName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.txtAppName.Location = new System.Drawing.Point(154, 33);
        this.txtAppName.Name = "txtAppName";
        this.txtAppName.Size = new System.Drawing.Size(320, 20);
        this.txtAppName.TabIndex = 1;
        this.txtAppName.TextChanged += new System.EventHandler(this.OnAppNameChanged);
        this.lblAppName.AutoSize = true;
        this.lblAppName.Location = new System.Drawing.Point(21, 36);
        this.lblAppName.Name = "lblAppName";
        this.lblAppName.Size = new System.Drawing.Size(118, 13);
        this.lblAppName.TabIndex = 1;
        this.lblAppName.Text = "User-friendly app name:";
        this.txtPackageName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.txtPackageName.Location = new System.Drawing.Point(154, 59);
        this.txtPackageName.Name = "txtPackageName";
        this.txtPackageName.Size = new System.Drawing.Size(320, 20);
        this.txtPackageName.TabIndex = 2;
        this.txtPackageName.Tag = "com.visualgdb.example.{0}";
        this.lblPackageName.AutoSize = true;
        this.lblPackageName.Location = new System.Drawing.Point(21, 62);
        this.lblPackageName.Name = "lblPackageName";
        this.lblPackageName.Size = new System.Drawing.Size(82, 13);
        this.lblPackageName.TabIndex = 1;
        this.lblPackageName.Text = "Package name:";
        this.lblProjectNames.AutoSize = true;
        this.lblProjectNames.Location = new System.Drawing.Point(6, 9);
        this.lblProjectNames.Name = "lblProjectNames";
        this.lblProjectNames.Size = new System.Drawing.Size(301, 13);
        this.lblProjectNames.TabIndex = 0;
        this.lblProjectNames.Text = "{ProductName} will create a project using the following names:";
        this.ofSourceFiles.Filter = "Source files|*.c;*.cpp;*.h|All files|*.*";
        this.ofSourceFiles.Multiselect = true;
        this.pnlFramework.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.pnlFramework.Controls.Add(this.pictureBox1);
        this.pnlFramework.Controls.Add(this.cbMakeWindowsConfigs);
        this.pnlFramework.Controls.Add(this.label5);
        this.pnlFramework.Controls.Add(this.cbFrameworkTemplate);
        this.pnlFramework.Controls.Add(this.cbFramework);
        this.pnlFramework.Controls.Add(this.label4);
        this.pnlFramework.Location = new System.Drawing.Point(0, 0);
        this.pnlFramework.Name = "pnlFramework";
        this.pnlFramework.Size = new System.Drawing.Size(480, 448);
        this.pnlFramework.TabIndex = 9;
        this.pictureBox1.Image = (System.Drawing.Image)componentResourceManager.GetObject("pictureBox1.Image");
        this.pictureBox1.Location = new System.Drawing.Point(6, 71);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(32, 32);
        this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
        this.pictureBox1.TabIndex = 4;
        this.pictureBox1.TabStop = false;
        this.cbMakeWindowsConfigs.AutoSize = true;
        this.cbMakeWindowsConfigs.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f);
        this.cbMakeWindowsConfigs.Location = new System.Drawing.Point(44, 75);
        this.cbMakeWindowsConfigs.Name = "cbMakeWindowsConfigs";
        this.cbMakeWindowsConfigs.Size = new System.Drawing.Size(348, 24);
        this.cbMakeWindowsConfigs.TabIndex = 3;
        this.cbMakeWindowsConfigs.Text = "Create a Windows port additionally to Android";
        this.cbMakeWindowsConfigs.UseVisualStyleBackColor = true;
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(9, 43);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(86, 13);
        this.label5.TabIndex = 2;
        this.label5.Text = "Project template:";
        this.cbFrameworkTemplate.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.cbFrameworkTemplate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbFrameworkTemplate.FormattingEnabled = true;
        this.cbFrameworkTemplate.Location = new System.Drawing.Point(101, 39);
        this.cbFrameworkTemplate.Name = "cbFrameworkTemplate";
        this.cbFrameworkTemplate.Size = new System.Drawing.Size(373, 21);
        this.cbFrameworkTemplate.TabIndex = 1;
        this.cbFrameworkTemplate.SelectedIndexChanged += new System.EventHandler(this.OnTemplateChanged);
        this.cbFramework.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.cbFramework.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbFramework.FormattingEnabled = true;
        this.cbFramework.Location = new System.Drawing.Point(101, 6);
        this.cbFramework.Name = "cbFramework";
        this.cbFramework.Size = new System.Drawing.Size(373, 21);
        this.cbFramework.TabIndex = 1;
        this.cbFramework.SelectedIndexChanged += new System.EventHandler(this.OnFrameworkChanged);
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(9, 9);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(62, 13);
        this.label4.TabIndex = 0;
        this.label4.Text = "Framework:";
        base.Controls.Add(this.pnlNDKSample);
        base.Controls.Add(this.pnlFramework);
        base.Controls.Add(this.pnlExistingProject);
        base.Controls.Add(this.pnlNewProject);
        base.Name = "AndroidProjectSourcePage";
        base.Size = new System.Drawing.Size(483, 448);
        this.pnlNDKSample.ResumeLayout(false);
        this.pnlNDKSample.PerformLayout();
        this.pnlNoSamples.ResumeLayout(false);
        this.pnlNoSamples.PerformLayout();
        this.pnlExistingProject.ResumeLayout(false);
        this.pnlExistingProject.PerformLayout();
        this.pnlNewProject.ResumeLayout(false);
        this.pnlNewProject.PerformLayout();
        this.pnlFramework.ResumeLayout(false);
        this.pnlFramework.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.pictureBox1).EndInit();
        base.ResumeLayout(false);
    }

    /// <summary>
    /// Summary of one AndroidManifest.xml. It is used as a sample list entry and as the project
    /// description passed to ProjectData.
    /// </summary>
    public class ManifestInfo
    {
        public AndroidManifest manifestReader;

        public string projectDir;

        public string packageName;

        public string activityName;

        public string platformVersion;
        
        public override string ToString()
        {
            // Shows the project folder name; for example, "...\hello-jni" gives "hello-jni".
            return Path.GetFileName(this.projectDir);
        }

        /// <summary>
        /// Parameterless form used for native-only libraries: empty names, platform "android-3",
        /// and no manifestReader.
        /// </summary>
        public ManifestInfo()
        {
            this.platformVersion = "android-3";
            this.activityName = "";
            this.packageName = "";
        }

        /// <summary>
        /// Parses the manifest at xmlPath. projectDir is the manifest's folder, and a missing
        /// launcher activity becomes an empty string.
        /// </summary>
        public ManifestInfo(string xmlPath)
        {
            AndroidManifest manifest = new AndroidManifest(xmlPath, false);
            this.manifestReader = manifest;
            this.projectDir = Path.GetDirectoryName(xmlPath);
            this.packageName = manifest.PackageName;
            this.activityName = manifest.LauncherActivity;
            if (this.activityName == null)
            {
                this.activityName = "";
            }
            // A MinSdkVersion of 0 falls back to 3, so 0 gives "android-3" and 21 gives
            // "android-21".
            int num = manifest.MinSdkVersion;
            if (num == 0)
            {
                num = 3;
            }
            this.platformVersion = string.Format("android-{0}", num);
        }
    }
    
    /// <summary>
    /// Entry kept last in the framework combo. It holds the repository to install into, which
    /// OnFrameworkChanged may replace with one for a newly chosen directory.
    /// </summary>
    private class InstallMoreItem
    {
        public FrameworkRepository framework;

        public InstallMoreItem(FrameworkRepository sdk)
        {
            this.framework = sdk;
        }
        
        public override string ToString()
        {
            return "(install more Android frameworks)";
        }
    }
}
