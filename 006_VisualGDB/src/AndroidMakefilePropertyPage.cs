/*
 * Edits the Android NDK build settings of a project: per-module Android.mk values (include
 * directories, libraries, flags, C++ features) and app-wide Application.mk values (ABI, toolchain
 * version, STL, flags). The factory builds the page and calls TryUpdateProjectContext, then
 * ImportSettings fills the module combo and the app fields from the project's AndroidBuildTool.
 * Module fields hold one module at a time: changing the combo selection writes the fields back
 * into the previous module's Flags and then loads the new one. ExportSettings passes modules and
 * app flags to the pending changes only when something was edited, and isLoading keeps
 * programmatic field updates from counting as edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BSPEngine;
using VisualGDB.Android;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;

internal class AndroidMakefilePropertyPage : SettingsPage, IPropertyPage, IBuildPropertyPageHost
{
    /// <summary>
    /// Kept as the last combo item, so combo index i refers to modules[i] and selecting this item
    /// opens the new-module dialog.
    /// </summary>
    private const string addModuleString = "Add new module...";
    /// <summary>
    /// Set by OnModified and cleared by ImportSettings; ExportSettings writes nothing while it is
    /// false.
    /// </summary>
    private bool modified;
    private ProjectContext3 activeProject;
    /// <summary>
    /// Filled by ImportSettings from the build tool; null until then, which SaveModuleFlags checks
    /// for.
    /// </summary>
    private List<AndroidModule> modules;
    /// <summary>
    /// Null means no Application.mk values; SaveApplicationFlags turns it back to null when every
    /// app field is blank.
    /// </summary>
    private AndroidApplicationToolFlags currentAppSettings;
    /// <summary>
    /// True while moduleList_SelectedIndexChanged copies a module into the fields, so the resulting
    /// change events leave modified unset.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// Stored in both CFLAGS and CXXFLAGS of a module to mean the launch-gdbserver checkbox is on;
    /// it is hidden from the flag text boxes.
    /// </summary>
    private const string launchFromAppFlag = "-DLAUNCH_GDBSERVER_FROM_APP";
    /// <summary>
    /// Created in TryUpdateProjectContext; while null, path edits only swap slash direction.
    /// </summary>
    private PathMapper makefileManager;

    private IContainer components;
    private SettingsGroupBox2 gbsAndroidMakefile;
    private Label lblIncludeDirectories;
    private ListEditorControl txtIncludeDirectories;
    private Label lblLibraryNames;
    private ListEditorControl txtStaticLibraryNames;
    private Label label1;
    private ListEditorControl txtSharedLibraryNames;
    private Label label2;
    private FlagTextBox txtcLDFLAGS;
    private FlagTextBox txtcCXXFLAGS;
    private FlagTextBox txtcCFLAGS;
    private Label lblLDFLAGS;
    private Label lblCXXFLAGS;
    private Label lblCFLAGS;
    private FlagTextBox txtSystemLibraryNames;
    private Label label7;
    private Label label6;
    private Label label4;
    private FlagTextBox txtAppCFLAGS;
    private FlagTextBox txtAppCXXFLAGS;
    private FlagTextBox txtAppLDFLAGS;
    private SettingsGroupBox2 settingsGroupBox1;
    private ComboBox cbSTL;
    private Label lblSTL;
    private ComboBox cbModules;
    private Label lblModule;
    private Panel grbMakefile;
    private FlagTextBox txtAppABI;
    private Label lblAPPABI;
    private Label lblNDKToolchainVersion;
    private ComboBox cbNDKToolchainVersion;
    protected Button deleteModuleButton;
    private ToolTip toolTip1;
    private FlagTextBox txtCXXFeatures;
    private Label label3;
    private CheckBox cbLaunchGdbserver;

    AutoSizeKind IPropertyPage.AutoSizeMode => AutoSizeKind.GrowOnly;

    /// <summary>
    /// Index of the module whose values the fields hold, or -1 when none do, so no module is saved
    /// over.
    /// </summary>
    private int lastModule = -1;

    public AndroidMakefilePropertyPage()
    {
        InitializeComponent();
        // Template files feed the flag boxes' suggestions; C and C++ boxes share the GCC list.
        txtcCFLAGS.TemplateFile = txtcCXXFLAGS.TemplateFile = txtAppCFLAGS.TemplateFile = txtAppCXXFLAGS.TemplateFile = KnownFiles.GccFlags.FullPath;
        txtcLDFLAGS.TemplateFile = txtAppLDFLAGS.TemplateFile = KnownFiles.LdFlags.FullPath;
        txtSystemLibraryNames.TemplateFile = KnownFiles.AndroidResources.SystemLibraries.FullPath;
        txtAppABI.TemplateFile = KnownFiles.AndroidResources.AbiProperties.FullPath;

        txtCXXFeatures.Configure(new BSPEngine.PropertyList() { PropertyGroups = new List<BSPEngine.PropertyGroup>() {
            new BSPEngine.PropertyGroup() { Name = "LOCAL_CPP_FEATURES", Properties = new List<BSPEngine.PropertyEntry>() {
                new BSPEngine.PropertyEntry.Boolean(){ UniqueID = "exceptions", Name = "exceptions", ValueForTrue = "exceptions"},
                new BSPEngine.PropertyEntry.Boolean(){ UniqueID = "rtti", Name = "rtti", ValueForTrue = "rtti"},
            }}}});
        // Selects the second toolchain entry, and only when at least two exist.
        if (cbNDKToolchainVersion.Items.Count > 1)
            cbNDKToolchainVersion.SelectedIndex = 1;

        // Before ImportSettings the combo holds only the add-module item.
        cbModules.Items.Add(addModuleString);

        ResetFields();
    }

    /// <summary>
    /// Clears only the module fields and locks their panel; the Application.mk fields are left as
    /// they are.
    /// </summary>
    protected void ResetFields()
    {
        deleteModuleButton.Visible = false;
        grbMakefile.Enabled = false;

        txtIncludeDirectories.Text = "";
        txtStaticLibraryNames.Text = "";
        txtSharedLibraryNames.Text = "";
        txtSystemLibraryNames.Text = "";
        txtcCFLAGS.Text = "";
        txtcCXXFLAGS.Text = "";
        txtcLDFLAGS.Text = "";
        txtCXXFeatures.Text = "";
    }

    /// <summary>
    /// Copies the fields into modules[MI].Flags; an out-of-range MI, such as the add-module item's
    /// index, does nothing. A property is overwritten only if it already had a value or the control
    /// holds non-blank content, so an unset property stays null instead of becoming an empty
    /// string.
    /// </summary>
    protected void SaveModuleFlags(int MI)
    {
        if (modules == null || MI < 0 || MI >= modules.Count || modules.Count == 0)
            return;

        var cfg = modules[MI].Flags;
        
        if(cfg.IncludeDirectories != null || (txtIncludeDirectories.ContentControl != null && txtIncludeDirectories.ContentControl.Length > 0))
            cfg.IncludeDirectories = txtIncludeDirectories.ContentControl;

        if(cfg.StaticLibraries != null || (txtStaticLibraryNames.ContentControl != null && txtStaticLibraryNames.ContentControl.Length > 0))
            cfg.StaticLibraries = txtStaticLibraryNames.ContentControl;

        if(cfg.SharedLibraries != null || (txtSharedLibraryNames.ContentControl != null && txtSharedLibraryNames.ContentControl.Length > 0))
            cfg.SharedLibraries = txtSharedLibraryNames.ContentControl;

        if(cfg.SystemLibraries != null || (txtSystemLibraryNames.Items != null && txtSystemLibraryNames.Items.Length > 0))
            cfg.SystemLibraries = txtSystemLibraryNames.Items;

        if(cfg.CFLAGS != null ||  (txtcCFLAGS.Text != null && txtcCFLAGS.Text.Trim() != ""))
            cfg.CFLAGS = txtcCFLAGS.Text;

        if(cfg.CXXFLAGS != null || (txtcCXXFLAGS.Text != null && txtcCXXFLAGS.Text.Trim() != ""))
            cfg.CXXFLAGS = txtcCXXFLAGS.Text;

        if(cfg.LDFLAGS != null || (txtcLDFLAGS.Text != null && txtcLDFLAGS.Text.Trim() != ""))
            cfg.LDFLAGS = txtcLDFLAGS.Text;

        if (cfg.LOCAL_CPP_FEATURES != null || (txtCXXFeatures.Text != null && txtCXXFeatures.Text.Trim() != ""))
            cfg.LOCAL_CPP_FEATURES = txtCXXFeatures.Text;

        // The flag was stripped from the text boxes when loading, so it is added back here; with
        // the box unchecked the saved text has no flag, which removes it.
        if (cbLaunchGdbserver.Checked)
        {
            cfg.CFLAGS = LoadedBSP.Combine(cfg.CFLAGS, launchFromAppFlag, " ");
            cfg.CXXFLAGS = LoadedBSP.Combine(cfg.CXXFLAGS, launchFromAppFlag, " ");
        }
    }

    /// <summary>
    /// Writes the Application.mk fields into currentAppSettings, making a new object if there is
    /// none.
    /// </summary>
    protected void SaveApplicationFlags()
    {
        // Becomes true only for a newly made object; any field written clears it, so an existing
        // object is never dropped.
        bool allEmpty = false;
        if (currentAppSettings == null)
        {
            currentAppSettings = new AndroidApplicationToolFlags();
            allEmpty = true;
        }
        
        if(currentAppSettings.APP_ABI != null ||  (txtAppABI.Text != null && txtAppABI.Text.Trim() != ""))
        {
            currentAppSettings.APP_ABI = txtAppABI.Text;
            allEmpty = false;
        }

        if(currentAppSettings.NDK_TOOLCHAIN_VERSION != null || (cbNDKToolchainVersion.Text != null && cbNDKToolchainVersion.Text.Trim() != ""))
        {
            currentAppSettings.NDK_TOOLCHAIN_VERSION = cbNDKToolchainVersion.Text;
            allEmpty = false;
        }

        if(currentAppSettings.APP_STL != null || (cbSTL.Text != null && cbSTL.Text.Trim() != ""))
        {
            currentAppSettings.APP_STL = cbSTL.Text;
            allEmpty = false;
        }

        if(currentAppSettings.CFLAGS != null ||  (txtAppCFLAGS.Text != null && txtAppCFLAGS.Text.Trim() != ""))
        {
            currentAppSettings.CFLAGS = txtAppCFLAGS.Text;
            allEmpty = false;
        }

        if(currentAppSettings.CXXFLAGS != null || (txtAppCXXFLAGS.Text != null && txtAppCXXFLAGS.Text.Trim() != ""))
        {
            currentAppSettings.CXXFLAGS = txtAppCXXFLAGS.Text;
            allEmpty = false;
        }

        if (currentAppSettings.LDFLAGS != null || (txtAppLDFLAGS.Text != null && txtAppLDFLAGS.Text.Trim() != ""))
        {
            currentAppSettings.LDFLAGS = txtAppLDFLAGS.Text;
            allEmpty = false;
        }

        // A new object with no field written is discarded, keeping the settings null.
        if(allEmpty)
            currentAppSettings = null;
    }

    private void btnConfigureTools_Click(object sender, EventArgs e)
    {
        new AndroidToolsConfigurator().ShowModal();
    }

    /// <summary>
    /// Tidies names typed into the static and shared library lists.
    /// </summary>
    private void MakeRelative(object sender, ref string file, ListEditorControl.EditorState state)
    {
        MakeBuildPropertyPage.ControllerImpl.CleanLibraryName(ref file);
    }

    /// <summary>
    /// Shared handler for every editable control's change event.
    /// </summary>
    private void OnModified(object sender, EventArgs e)
    {
        if(isLoading)
            return;
        modified = true;
        RaiseSettingsChanged(sender, e);
    }

    /// <summary>
    /// Loads the selected module into the fields, or opens the add-module dialog when the last item
    /// is picked.
    /// </summary>
    private void moduleList_SelectedIndexChanged(object sender, EventArgs e)
    {
        if(cbModules.SelectedIndex < 0 || cbModules.SelectedIndex >= cbModules.Items.Count)
            return;

        if((string)cbModules.Items[cbModules.SelectedIndex]==addModuleString)
        {
            deleteModuleButton.Visible = false;
            var module = new AndroidModuleForm();
            if(module.ShowModal() == DialogResult.OK)
            {
                var newModule = new AndroidModule() { Name = module.ModuleName, OutputType = module.OutputType };
                modules.Add(newModule);
                // The name goes in before the add-module item. Example: with 2 modules the combo
                // has 3 items; after the insert it has 4 and index 2, selected below, is
                // modules[2].
                cbModules.Items.Insert(cbModules.Items.Count - 1,string.IsNullOrEmpty(newModule.Name)? "<unnamed>" : newModule.Name);
                // Setting the index raises this handler again, which saves the previous module and
                // loads the new one.
                cbModules.SelectedIndex = cbModules.Items.Count - 2;
                OnModified(sender, e);
            }
            else
                cbModules.SelectedIndex = (lastModule >= 0 && cbModules.SelectedIndex <= cbModules.Items.Count) ? lastModule : 0 ;

            return;
        }

        // Guards against a combo index that has no module behind it.
        if (cbModules.SelectedIndex >= modules.Count)
            return;

        deleteModuleButton.Visible = true;
        grbMakefile.Enabled = true;
        // The old module must be saved before the fields are overwritten, or its edits would be
        // lost.
        if(lastModule >= 0 && lastModule < modules.Count)
            SaveModuleFlags(lastModule);

        isLoading = true;
        var current = modules[cbModules.SelectedIndex].Flags;
        txtIncludeDirectories.ContentControl = current.IncludeDirectories;
        txtStaticLibraryNames.ContentControl = current.StaticLibraries;
        txtSharedLibraryNames.ContentControl = current.SharedLibraries;
        txtSystemLibraryNames.Items = current.SystemLibraries;

        bool withOurFlag = false;
        var cflags = current.CFLAGS?.Split(' ') ?? new string[0];
        var cxxflags = current.CXXFLAGS?.Split(' ') ?? new string[0];
        // The checkbox is shown as on only when the flag is in both CFLAGS and CXXFLAGS; otherwise
        // the flags are shown unchanged.
        if(cflags.Contains(launchFromAppFlag) && cxxflags.Contains(launchFromAppFlag))
        {
            withOurFlag = true;
            cflags = cflags.Where(c => c != launchFromAppFlag).ToArray();
            cxxflags = cxxflags.Where(c => c != launchFromAppFlag).ToArray();
        }
        txtcCFLAGS.Text = string.Join(" ",cflags);
        txtcCXXFLAGS.Text = string.Join(" ", cxxflags);
        cbLaunchGdbserver.Checked = withOurFlag;

        txtcLDFLAGS.Text = current.LDFLAGS;
        txtCXXFeatures.Text = current.LOCAL_CPP_FEATURES;
        isLoading = false;

        lastModule = cbModules.SelectedIndex;
    }

    /// <summary>
    /// Turns a path typed into the include list into its stored form: relative to the sysroot when
    /// the mapper can do so, otherwise with forward slashes.
    /// </summary>
    private void OnMakeRelative(object sender, ref string file, ListEditorControl.EditorState state)
    {
        if(string.IsNullOrEmpty(file))
            return;

        if (makefileManager != null)
        {
            if (makefileManager.TryGetSysrootRelativePath(ref file, state != null && state.Handled))
                return;
        }

        file = file.Replace('\\', '/');
    }

    /// <summary>
    /// Reverse of OnMakeRelative for display: resolves sysroot paths, otherwise uses backslashes.
    /// </summary>
    private void OnNativePath(object sender, ref string file)
    {
        if (string.IsNullOrEmpty(file))
            return;

        if (makefileManager != null && makefileManager.TryResolveSysrootPath(ref file))
            return;

        file = file.Replace('/', '\\');
    }

    /// <summary>
    /// Removes the selected module from both modules and the combo, keeping their indexes aligned.
    /// </summary>
    private void btnDelete_Click(object sender, EventArgs e)
    {
        if (cbModules.SelectedIndex < 0 || cbModules.SelectedIndex >= cbModules.Items.Count || cbModules.SelectedIndex >= modules.Count)
            return;

        var oldIndex = cbModules.SelectedIndex;
        try
        {
            modules.RemoveAt(cbModules.SelectedIndex);
            // Reset so the selection changes below do not save the fields into whatever module now
            // holds that index.
            lastModule = -1;
            OnModified(sender, e);
            // Moves to the previous module; when deleting index 0, the selection is cleared and
            // restored to the new first module after the item is removed.
            if (cbModules.SelectedIndex - 1 >= 0)
                cbModules.SelectedIndex--;
            else
                if (cbModules.SelectedIndex < modules.Count)
                cbModules.SelectedIndex = -1;
            else
                ResetFields();
        }
        finally { cbModules.Items.RemoveAt(oldIndex); }
        if (oldIndex == 0 && modules.Count > 0)
            cbModules.SelectedIndex = 0;
    }

    public Control Control => this;

    /// <summary>
    /// Rebuilds the combo and the Application.mk fields from the project's build tool; it needs
    /// TryUpdateProjectContext to have set activeProject first.
    /// </summary>
    public void ImportSettings(object _basicSettings, object advancedSettings)
    {
        var basicSettings = TypedCast.Cast<AndroidNDKSettingsBase>(_basicSettings);
        if(activeProject == null)
            return;
        
        modified = false;
        cbModules.Items.Clear();

        var basicTool = activeProject.Subsystem as AndroidBuildTool;
        if(basicTool == null)
            throw new Exception("Expected an Android build settings tool");

        modules = basicTool.GetModules();
        if(modules != null && modules.Count > 0)
        {
            cbModules.Enabled = grbMakefile.Enabled = true;
            foreach(var module in modules)
                cbModules.Items.Add(string.IsNullOrEmpty(module.Name)? "<unnamed>" : module.Name);
            // Selecting index 0 raises the selection handler, which fills the fields with the
            // first module.
            cbModules.SelectedIndex = 0;
        }
        else
        {
            cbModules.Enabled = true;
            grbMakefile.Enabled = false;
        }

        cbModules.Items.Add(addModuleString);

        currentAppSettings = basicTool.GetAppFlags();
        // When the project has no app flags, the app fields keep their current text.
        if (currentAppSettings != null)
        {
            txtAppABI.Text = currentAppSettings.APP_ABI;
            cbNDKToolchainVersion.Text = currentAppSettings.NDK_TOOLCHAIN_VERSION;
            cbSTL.Text = currentAppSettings.APP_STL;
            txtAppCFLAGS.Text = currentAppSettings.CFLAGS;
            txtAppCXXFLAGS.Text = currentAppSettings.CXXFLAGS;
            txtAppLDFLAGS.Text = currentAppSettings.LDFLAGS;
        }
    }

    /// <summary>
    /// Saves the module in view and the app fields first, because edits live only in the controls
    /// until a save.
    /// </summary>
    public void ExportSettings(object _basicSettings, IProjectServiceHost pendingChanges)
    {
        if (modified)
        {
            SaveModuleFlags(cbModules.SelectedIndex);
            SaveApplicationFlags();

            var changesBlock = pendingChanges.GetPendingChangesObject<AndroidBuildContext>();
            changesBlock.Modules = modules;
            changesBlock.ToolFlags = currentAppSettings;
            // Build flags changed, so IntelliSense settings must be rebuilt.
            pendingChanges.InvalidateIntelliSenseSetup();
        }
    }

    /// <summary>
    /// Stores the project, creates the path mapper and lists toolchain versions found in the NDK
    /// folder; always returns true.
    /// </summary>
    public bool TryUpdateProjectContext(ProjectContext3 context, ComponentPair components)
    {
        activeProject = context;
        txtIncludeDirectories.DefaultValue = ((ProjectInfo2)activeProject).ProjectFolder;
        makefileManager = new PathMapper(activeProject.Toolchain2?.Location, false, this);

        cbNDKToolchainVersion.Items.Clear();
        try
        {
            // Example: a folder "arm-linux-androideabi-4.9" gives "4.9", and a folder ending
            // "-clang3.5" gives "clang3.5"; names without such a suffix are skipped.
            var versionRegex = new Regex(".*-(clang|)([0-9]+\\.[0-9]+)");
            var items = Directory.GetDirectories(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath + "\\toolchains").
                Select(dir => versionRegex.Match(Path.GetFileName(dir))).
                Where(m => m.Success).
                Select(m => $"{m.Groups[1]}{m.Groups[2]}").Distinct().OrderBy(v => v);
            cbNDKToolchainVersion.Items.AddRange(items.Cast<object>().ToArray());
        }
        catch { }
        return true;
    }

    public event SettingsChangedHandler SettingsChanged;

    /// <summary>
    /// Notifies the host with no option flags whenever an edit occurs.
    /// </summary>
    private void RaiseSettingsChanged(object sender, EventArgs e)
    {
        SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
    }

    /// <summary>
    /// This page reports no sysroot-related flags and no toolchain selection to the host.
    /// </summary>
    public IEnumerable<string> AllCompilerAndLinkerFlagsRelatedToSysroot => new string[0];
    public ManagedToolchain SelectedToolchain => null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout: every editable control's change event goes to OnModified, the include
    /// list's edit events go to the path mapping handlers, and the library lists' edit events go to
    /// MakeRelative.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AndroidMakefilePropertyPage));
        this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
        this.deleteModuleButton = new System.Windows.Forms.Button();
        this.settingsGroupBox1 = new SettingsGroupBox2();
        this.lblNDKToolchainVersion = new System.Windows.Forms.Label();
        this.cbNDKToolchainVersion = new System.Windows.Forms.ComboBox();
        this.txtAppABI = new FlagTextBox();
        this.lblAPPABI = new System.Windows.Forms.Label();
        this.lblSTL = new System.Windows.Forms.Label();
        this.cbSTL = new System.Windows.Forms.ComboBox();
        this.txtAppLDFLAGS = new FlagTextBox();
        this.txtAppCXXFLAGS = new FlagTextBox();
        this.txtAppCFLAGS = new FlagTextBox();
        this.label4 = new System.Windows.Forms.Label();
        this.label6 = new System.Windows.Forms.Label();
        this.label7 = new System.Windows.Forms.Label();
        this.gbsAndroidMakefile = new SettingsGroupBox2();
        this.grbMakefile = new System.Windows.Forms.Panel();
        this.txtIncludeDirectories = new ListEditorControl();
        this.lblIncludeDirectories = new System.Windows.Forms.Label();
        this.txtCXXFeatures = new FlagTextBox();
        this.txtcLDFLAGS = new FlagTextBox();
        this.txtStaticLibraryNames = new ListEditorControl();
        this.txtSystemLibraryNames = new FlagTextBox();
        this.lblLibraryNames = new System.Windows.Forms.Label();
        this.txtcCXXFLAGS = new FlagTextBox();
        this.lblCFLAGS = new System.Windows.Forms.Label();
        this.label2 = new System.Windows.Forms.Label();
        this.txtSharedLibraryNames = new ListEditorControl();
        this.txtcCFLAGS = new FlagTextBox();
        this.label3 = new System.Windows.Forms.Label();
        this.lblCXXFLAGS = new System.Windows.Forms.Label();
        this.lblLDFLAGS = new System.Windows.Forms.Label();
        this.label1 = new System.Windows.Forms.Label();
        this.lblModule = new System.Windows.Forms.Label();
        this.cbModules = new System.Windows.Forms.ComboBox();
        this.cbLaunchGdbserver = new System.Windows.Forms.CheckBox();
        this.settingsGroupBox1.SuspendLayout();
        this.gbsAndroidMakefile.SuspendLayout();
        this.grbMakefile.SuspendLayout();
        this.SuspendLayout();
        // 
        // deleteModuleButton
        // 
        this.deleteModuleButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.deleteModuleButton.Image = ((System.Drawing.Image)(resources.GetObject("btnDelete.Image")));
        this.deleteModuleButton.Location = new System.Drawing.Point(398, 33);
        this.deleteModuleButton.Name = "btnDelete";
        this.deleteModuleButton.Size = new System.Drawing.Size(16, 16);
        this.deleteModuleButton.TabIndex = 5;
        this.toolTip1.SetToolTip(this.deleteModuleButton, "Delete the selected module");
        this.deleteModuleButton.UseVisualStyleBackColor = true;
        this.deleteModuleButton.Click += new System.EventHandler(this.btnDelete_Click);
        // 
        // settingsGroupBox1
        // 
        this.settingsGroupBox1.Controls.Add(this.lblNDKToolchainVersion);
        this.settingsGroupBox1.Controls.Add(this.cbNDKToolchainVersion);
        this.settingsGroupBox1.Controls.Add(this.txtAppABI);
        this.settingsGroupBox1.Controls.Add(this.lblAPPABI);
        this.settingsGroupBox1.Controls.Add(this.lblSTL);
        this.settingsGroupBox1.Controls.Add(this.cbSTL);
        this.settingsGroupBox1.Controls.Add(this.txtAppLDFLAGS);
        this.settingsGroupBox1.Controls.Add(this.txtAppCXXFLAGS);
        this.settingsGroupBox1.Controls.Add(this.txtAppCFLAGS);
        this.settingsGroupBox1.Controls.Add(this.label4);
        this.settingsGroupBox1.Controls.Add(this.label6);
        this.settingsGroupBox1.Controls.Add(this.label7);
        this.settingsGroupBox1.Dock = System.Windows.Forms.DockStyle.Top;
        this.settingsGroupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.settingsGroupBox1.GroupBoxBackColor = System.Drawing.SystemColors.Control;
        this.settingsGroupBox1.Location = new System.Drawing.Point(0, 324);
        this.settingsGroupBox1.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.settingsGroupBox1.MinimumSize = new System.Drawing.Size(0, 204);
        this.settingsGroupBox1.Name = "settingsGroupBox1";
        this.settingsGroupBox1.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.settingsGroupBox1.Size = new System.Drawing.Size(420, 204);
        this.settingsGroupBox1.TabIndex = 2;
        this.settingsGroupBox1.TabStop = false;
        this.settingsGroupBox1.Text = "Application.mk";
        // 
        // lblNDKToolchainVersion
        // 
        this.lblNDKToolchainVersion.AutoSize = true;
        this.lblNDKToolchainVersion.Location = new System.Drawing.Point(7, 60);
        this.lblNDKToolchainVersion.Name = "lblNDKToolchainVersion";
        this.lblNDKToolchainVersion.Size = new System.Drawing.Size(94, 13);
        this.lblNDKToolchainVersion.TabIndex = 0;
        this.lblNDKToolchainVersion.Text = "Toolchain version:";
        this.lblNDKToolchainVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // cbNDKToolchainVersion
        // 
        this.cbNDKToolchainVersion.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.cbNDKToolchainVersion.FormattingEnabled = true;
        this.cbNDKToolchainVersion.Location = new System.Drawing.Point(126, 57);
        this.cbNDKToolchainVersion.Name = "cbNDKToolchainVersion";
        this.cbNDKToolchainVersion.Size = new System.Drawing.Size(288, 21);
        this.cbNDKToolchainVersion.TabIndex = 2;
        this.cbNDKToolchainVersion.SelectedIndexChanged += new System.EventHandler(this.OnModified);
        this.cbNDKToolchainVersion.TextChanged += new System.EventHandler(this.OnModified);
        // 
        // txtAppABI
        // 
        this.txtAppABI.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtAppABI.Location = new System.Drawing.Point(126, 28);
        this.txtAppABI.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtAppABI.Kind = FlagTextBox.TextBoxKind.WordList;
        this.txtAppABI.ControlName = "cleAPPABI";
        this.txtAppABI.Size = new System.Drawing.Size(288, 23);
        this.txtAppABI.TabIndex = 1;
        this.txtAppABI.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // lblAPPABI
        // 
        this.lblAPPABI.AutoSize = true;
        this.lblAPPABI.Location = new System.Drawing.Point(7, 32);
        this.lblAPPABI.Name = "lblAPPABI";
        this.lblAPPABI.Size = new System.Drawing.Size(82, 13);
        this.lblAPPABI.TabIndex = 0;
        this.lblAPPABI.Text = "Application ABI:";
        this.lblAPPABI.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblSTL
        // 
        this.lblSTL.AutoSize = true;
        this.lblSTL.Location = new System.Drawing.Point(7, 87);
        this.lblSTL.Name = "lblSTL";
        this.lblSTL.Size = new System.Drawing.Size(30, 13);
        this.lblSTL.TabIndex = 0;
        this.lblSTL.Text = "STL:";
        this.lblSTL.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // cbSTL
        // 
        this.cbSTL.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.cbSTL.FormattingEnabled = true;
        this.cbSTL.Items.AddRange(new object[] {
        "system",
        "gabi++_static",
        "gabi++_shared",
        "stlport_static",
        "stlport_shared",
        "gnustl_static",
        "gnustl_shared",
        "c++_static",
        "c++_shared"});
        this.cbSTL.Location = new System.Drawing.Point(126, 84);
        this.cbSTL.Name = "cbSTL";
        this.cbSTL.Size = new System.Drawing.Size(288, 21);
        this.cbSTL.TabIndex = 3;
        this.cbSTL.SelectedIndexChanged += new System.EventHandler(this.OnModified);
        this.cbSTL.TextChanged += new System.EventHandler(this.OnModified);
        // 
        // txtAppLDFLAGS
        // 
        this.txtAppLDFLAGS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtAppLDFLAGS.Location = new System.Drawing.Point(126, 169);
        this.txtAppLDFLAGS.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtAppLDFLAGS.ControlName = "cleAPPLDFLAGS";
        this.txtAppLDFLAGS.Size = new System.Drawing.Size(288, 23);
        this.txtAppLDFLAGS.TabIndex = 39;
        this.txtAppLDFLAGS.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // txtAppCXXFLAGS
        // 
        this.txtAppCXXFLAGS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtAppCXXFLAGS.Location = new System.Drawing.Point(126, 140);
        this.txtAppCXXFLAGS.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtAppCXXFLAGS.ControlName = "cleAPPCXXFLAGS";
        this.txtAppCXXFLAGS.Size = new System.Drawing.Size(288, 23);
        this.txtAppCXXFLAGS.TabIndex = 37;
        this.txtAppCXXFLAGS.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // txtAppCFLAGS
        // 
        this.txtAppCFLAGS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtAppCFLAGS.Location = new System.Drawing.Point(126, 111);
        this.txtAppCFLAGS.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtAppCFLAGS.ControlName = "cleAPPCFLAGS";
        this.txtAppCFLAGS.Size = new System.Drawing.Size(288, 23);
        this.txtAppCFLAGS.TabIndex = 36;
        this.txtAppCFLAGS.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(7, 173);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(58, 13);
        this.label4.TabIndex = 0;
        this.label4.Text = "LDFLAGS:";
        this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new System.Drawing.Point(7, 144);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(65, 13);
        this.label6.TabIndex = 0;
        this.label6.Text = "CXXFLAGS:";
        this.label6.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // label7
        // 
        this.label7.AutoSize = true;
        this.label7.Location = new System.Drawing.Point(7, 115);
        this.label7.Name = "label7";
        this.label7.Size = new System.Drawing.Size(51, 13);
        this.label7.TabIndex = 0;
        this.label7.Text = "CFLAGS:";
        this.label7.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // gbsAndroidMakefile
        // 
        this.gbsAndroidMakefile.Controls.Add(this.deleteModuleButton);
        this.gbsAndroidMakefile.Controls.Add(this.grbMakefile);
        this.gbsAndroidMakefile.Controls.Add(this.lblModule);
        this.gbsAndroidMakefile.Controls.Add(this.cbModules);
        this.gbsAndroidMakefile.Dock = System.Windows.Forms.DockStyle.Top;
        this.gbsAndroidMakefile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.gbsAndroidMakefile.GroupBoxBackColor = System.Drawing.SystemColors.Control;
        this.gbsAndroidMakefile.Location = new System.Drawing.Point(0, 0);
        this.gbsAndroidMakefile.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.gbsAndroidMakefile.MinimumSize = new System.Drawing.Size(0, 126);
        this.gbsAndroidMakefile.Name = "gbsAndroidMakefile";
        this.gbsAndroidMakefile.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.gbsAndroidMakefile.Size = new System.Drawing.Size(420, 324);
        this.gbsAndroidMakefile.TabIndex = 1;
        this.gbsAndroidMakefile.TabStop = false;
        this.gbsAndroidMakefile.Text = "Android.mk";
        // 
        // grbMakefile
        // 
        this.grbMakefile.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.grbMakefile.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
        this.grbMakefile.Controls.Add(this.cbLaunchGdbserver);
        this.grbMakefile.Controls.Add(this.txtIncludeDirectories);
        this.grbMakefile.Controls.Add(this.lblIncludeDirectories);
        this.grbMakefile.Controls.Add(this.txtCXXFeatures);
        this.grbMakefile.Controls.Add(this.txtcLDFLAGS);
        this.grbMakefile.Controls.Add(this.txtStaticLibraryNames);
        this.grbMakefile.Controls.Add(this.txtSystemLibraryNames);
        this.grbMakefile.Controls.Add(this.lblLibraryNames);
        this.grbMakefile.Controls.Add(this.txtcCXXFLAGS);
        this.grbMakefile.Controls.Add(this.lblCFLAGS);
        this.grbMakefile.Controls.Add(this.label2);
        this.grbMakefile.Controls.Add(this.txtSharedLibraryNames);
        this.grbMakefile.Controls.Add(this.txtcCFLAGS);
        this.grbMakefile.Controls.Add(this.label3);
        this.grbMakefile.Controls.Add(this.lblCXXFLAGS);
        this.grbMakefile.Controls.Add(this.lblLDFLAGS);
        this.grbMakefile.Controls.Add(this.label1);
        this.grbMakefile.Location = new System.Drawing.Point(3, 55);
        this.grbMakefile.Name = "panel1";
        this.grbMakefile.Size = new System.Drawing.Size(411, 261);
        this.grbMakefile.TabIndex = 2;
        // 
        // txtIncludeDirectories
        // 
        this.txtIncludeDirectories.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtIncludeDirectories.ListType = ListEditorControl.EditorKind.DirectoryRecursive;
        this.txtIncludeDirectories.Location = new System.Drawing.Point(121, 3);
        this.txtIncludeDirectories.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtIncludeDirectories.ControlName = "leIncludeDirectories";
        this.txtIncludeDirectories.Separator = " ";
        this.txtIncludeDirectories.Size = new System.Drawing.Size(283, 23);
        this.txtIncludeDirectories.TabIndex = 1;
        this.txtIncludeDirectories.ValueChanged += new System.EventHandler(this.OnModified);
        this.txtIncludeDirectories.Editing += new ListEditorControl.EditingHandler(this.OnMakeRelative);
        this.txtIncludeDirectories.TextTransforming += new ListEditorControl.TextTransformHandler(this.OnNativePath);
        // 
        // lblIncludeDirectories
        // 
        this.lblIncludeDirectories.AutoSize = true;
        this.lblIncludeDirectories.Location = new System.Drawing.Point(7, 7);
        this.lblIncludeDirectories.Name = "lblIncludeDirectories";
        this.lblIncludeDirectories.Size = new System.Drawing.Size(96, 13);
        this.lblIncludeDirectories.TabIndex = 0;
        this.lblIncludeDirectories.Text = "Include directories:";
        this.lblIncludeDirectories.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // txtCXXFeatures
        // 
        this.txtCXXFeatures.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtCXXFeatures.Location = new System.Drawing.Point(121, 206);
        this.txtCXXFeatures.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtCXXFeatures.Kind = FlagTextBox.TextBoxKind.WordList;
        this.txtCXXFeatures.ControlName = "cleFeatures";
        this.txtCXXFeatures.Size = new System.Drawing.Size(283, 23);
        this.txtCXXFeatures.TabIndex = 8;
        this.txtCXXFeatures.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // txtcLDFLAGS
        // 
        this.txtcLDFLAGS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtcLDFLAGS.Location = new System.Drawing.Point(121, 177);
        this.txtcLDFLAGS.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtcLDFLAGS.ControlName = "cleLDFLAGS";
        this.txtcLDFLAGS.Size = new System.Drawing.Size(283, 23);
        this.txtcLDFLAGS.TabIndex = 7;
        this.txtcLDFLAGS.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // txtStaticLibraryNames
        // 
        this.txtStaticLibraryNames.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtStaticLibraryNames.ListType = ListEditorControl.EditorKind.StringList;
        this.txtStaticLibraryNames.Location = new System.Drawing.Point(121, 32);
        this.txtStaticLibraryNames.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtStaticLibraryNames.ControlName = "leStaticLibraryNames";
        this.txtStaticLibraryNames.Separator = " ";
        this.txtStaticLibraryNames.Size = new System.Drawing.Size(283, 23);
        this.txtStaticLibraryNames.TabIndex = 2;
        this.txtStaticLibraryNames.ValueChanged += new System.EventHandler(this.OnModified);
        this.txtStaticLibraryNames.Editing += new ListEditorControl.EditingHandler(this.MakeRelative);
        // 
        // txtSystemLibraryNames
        // 
        this.txtSystemLibraryNames.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtSystemLibraryNames.Location = new System.Drawing.Point(121, 90);
        this.txtSystemLibraryNames.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtSystemLibraryNames.Kind = FlagTextBox.TextBoxKind.WordList;
        this.txtSystemLibraryNames.ControlName = "cleSystemLibraryNames";
        this.txtSystemLibraryNames.Size = new System.Drawing.Size(283, 23);
        this.txtSystemLibraryNames.TabIndex = 4;
        this.txtSystemLibraryNames.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // lblLibraryNames
        // 
        this.lblLibraryNames.AutoSize = true;
        this.lblLibraryNames.Location = new System.Drawing.Point(7, 36);
        this.lblLibraryNames.Name = "lblLibraryNames";
        this.lblLibraryNames.Size = new System.Drawing.Size(101, 13);
        this.lblLibraryNames.TabIndex = 0;
        this.lblLibraryNames.Text = "Static library names:";
        this.lblLibraryNames.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // txtcCXXFLAGS
        // 
        this.txtcCXXFLAGS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtcCXXFLAGS.Location = new System.Drawing.Point(121, 148);
        this.txtcCXXFLAGS.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtcCXXFLAGS.ControlName = "cleCXXFLAGS";
        this.txtcCXXFLAGS.Size = new System.Drawing.Size(283, 23);
        this.txtcCXXFLAGS.TabIndex = 6;
        this.txtcCXXFLAGS.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // lblCFLAGS
        // 
        this.lblCFLAGS.AutoSize = true;
        this.lblCFLAGS.Location = new System.Drawing.Point(7, 123);
        this.lblCFLAGS.Name = "lblCFLAGS";
        this.lblCFLAGS.Size = new System.Drawing.Size(51, 13);
        this.lblCFLAGS.TabIndex = 0;
        this.lblCFLAGS.Text = "CFLAGS:";
        this.lblCFLAGS.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(7, 94);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(108, 13);
        this.label2.TabIndex = 0;
        this.label2.Text = "System library names:";
        this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // txtSharedLibraryNames
        // 
        this.txtSharedLibraryNames.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtSharedLibraryNames.ListType = ListEditorControl.EditorKind.StringList;
        this.txtSharedLibraryNames.Location = new System.Drawing.Point(121, 61);
        this.txtSharedLibraryNames.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtSharedLibraryNames.ControlName = "leSharedLibraryNames";
        this.txtSharedLibraryNames.Separator = " ";
        this.txtSharedLibraryNames.Size = new System.Drawing.Size(283, 23);
        this.txtSharedLibraryNames.TabIndex = 3;
        this.txtSharedLibraryNames.ValueChanged += new System.EventHandler(this.OnModified);
        this.txtSharedLibraryNames.Editing += new ListEditorControl.EditingHandler(this.MakeRelative);
        // 
        // txtcCFLAGS
        // 
        this.txtcCFLAGS.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtcCFLAGS.Location = new System.Drawing.Point(121, 119);
        this.txtcCFLAGS.MinimumSize = new System.Drawing.Size(150, 20);
        this.txtcCFLAGS.ControlName = "cleCFLAGS";
        this.txtcCFLAGS.Size = new System.Drawing.Size(283, 23);
        this.txtcCFLAGS.TabIndex = 5;
        this.txtcCFLAGS.ValueChanged += new System.EventHandler(this.OnModified);
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(7, 210);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(73, 13);
        this.label3.TabIndex = 0;
        this.label3.Text = "C++ Features:";
        this.label3.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblCXXFLAGS
        // 
        this.lblCXXFLAGS.AutoSize = true;
        this.lblCXXFLAGS.Location = new System.Drawing.Point(7, 152);
        this.lblCXXFLAGS.Name = "lblCXXFLAGS";
        this.lblCXXFLAGS.Size = new System.Drawing.Size(65, 13);
        this.lblCXXFLAGS.TabIndex = 0;
        this.lblCXXFLAGS.Text = "CXXFLAGS:";
        this.lblCXXFLAGS.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblLDFLAGS
        // 
        this.lblLDFLAGS.AutoSize = true;
        this.lblLDFLAGS.Location = new System.Drawing.Point(7, 181);
        this.lblLDFLAGS.Name = "lblLDFLAGS";
        this.lblLDFLAGS.Size = new System.Drawing.Size(58, 13);
        this.lblLDFLAGS.TabIndex = 0;
        this.lblLDFLAGS.Text = "LDFLAGS:";
        this.lblLDFLAGS.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(7, 65);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(108, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Shared library names:";
        this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
        // 
        // lblModule
        // 
        this.lblModule.AutoSize = true;
        this.lblModule.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.lblModule.Location = new System.Drawing.Point(12, 31);
        this.lblModule.Name = "lblModule";
        this.lblModule.Size = new System.Drawing.Size(52, 13);
        this.lblModule.TabIndex = 0;
        this.lblModule.Text = "Module:";
        // 
        // cbModules
        // 
        this.cbModules.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.cbModules.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbModules.FormattingEnabled = true;
        this.cbModules.Location = new System.Drawing.Point(126, 28);
        this.cbModules.Name = "cbModules";
        this.cbModules.Size = new System.Drawing.Size(266, 21);
        this.cbModules.TabIndex = 1;
        this.cbModules.SelectedIndexChanged += new System.EventHandler(this.moduleList_SelectedIndexChanged);
        // 
        // cbLaunchGdbserver
        // 
        this.cbLaunchGdbserver.AutoSize = true;
        this.cbLaunchGdbserver.Location = new System.Drawing.Point(10, 235);
        this.cbLaunchGdbserver.Name = "cbLaunchGdbserver";
        this.cbLaunchGdbserver.Size = new System.Drawing.Size(311, 17);
        this.cbLaunchGdbserver.TabIndex = 9;
        this.cbLaunchGdbserver.Text = "Launch gdbserver from app (requires  gdbserver_launcher.c)";
        this.cbLaunchGdbserver.UseVisualStyleBackColor = true;
        this.cbLaunchGdbserver.CheckedChanged += new System.EventHandler(this.OnModified);
        // 
        // AndroidMakefilePropertyPage
        // 
        this.Controls.Add(this.settingsGroupBox1);
        this.Controls.Add(this.gbsAndroidMakefile);
        this.MinimumSize = new System.Drawing.Size(287, 517);
        this.Name = "AndroidMakefileBuildPropertyPage";
        this.Size = new System.Drawing.Size(420, 585);
        this.settingsGroupBox1.ResumeLayout(false);
        this.settingsGroupBox1.PerformLayout();
        this.gbsAndroidMakefile.ResumeLayout(false);
        this.gbsAndroidMakefile.PerformLayout();
        this.grbMakefile.ResumeLayout(false);
        this.grbMakefile.PerformLayout();
        this.ResumeLayout(false);
    }

    /// <summary>
    /// Supplies the page to the host under the title shown below.
    /// </summary>
    internal class MakefileSettingsPageFactory : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
    {
        public int SortOrder => 2097153;
        public Image Icon => VisualGDB.Properties.Resources.basic_build_32;
        public string Title => "Makefile settings";

        /// <summary>
        /// The project context is set at creation, before the host calls ImportSettings, which
        /// returns early without it.
        /// </summary>
        public IPropertyPage CreatePropertyPage(ProjectContext3 context, ComponentPair components)
        {
            var ctl = new AndroidMakefilePropertyPage();
            ctl.TryUpdateProjectContext(context, components);
            return ctl;
        }
    }
}
