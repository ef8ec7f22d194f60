/*
 * A Windows Forms settings page that copies Android debug settings between an
 * AndroidDebugSubsystemSettings object and its controls. ImportSettings fills the controls while
 * m_LoadingSettings is raised, and ExportSettings reads them back into the same kind of object.
 * Control events go through preChange, which raises SettingsChanged, and some handlers also enable
 * or disable dependent controls. TryUpdateProjectContext fills the activity list from the project
 * manifest and shows either the app group or the executable group. The nested provider builds the
 * page and calls TryUpdateProjectContext before handing it out.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;

internal class AndroidDebugPropertyPage : SettingsPage, IPropertyPage
{
    protected ProjectContext3 ProjectContext;
    /// <summary>
    /// True only while ImportSettings runs, so handlers fired by programmatic value changes can
    /// skip their message dialogs.
    /// </summary>
    private bool m_LoadingSettings;
    /// <summary>
    /// Run-as workaround value as last imported; ExportSettings compares against it to detect an
    /// off-to-on switch.
    /// </summary>
    private bool m_InitialRunAsSetting;
    private System.ComponentModel.IContainer components;
    private SettingsGroupBox2 gbsLogCat;
    private System.Windows.Forms.CheckBox cbShowLogCat;
    private SettingsGroupBox2 gbsAndroidDevice;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.Label label7;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Label label11;
    private System.Windows.Forms.Label label5;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.NumericUpDown numDelay;
    private System.Windows.Forms.NumericUpDown numTimeout;
    private System.Windows.Forms.NumericUpDown numLocalPort;
    private System.Windows.Forms.CheckBox cbDefaultInstallDir;
    private System.Windows.Forms.ComboBox cbAlreadyRunningDecision;
    private System.Windows.Forms.CheckBox cbDoubleSlashWorkaround;
    private System.Windows.Forms.CheckBox cbParseThreadNames;
    private System.Windows.Forms.NumericUpDown numRemotePort;
    private SettingsGroupBox2 gbsDebug;
    private System.Windows.Forms.ComboBox cbGDBToolchain;
    private System.Windows.Forms.Label label16;
    private System.Windows.Forms.TextBox txtAMStartParameters;
    private System.Windows.Forms.Label lblAMStartParameters;
    private System.Windows.Forms.Label lblActivity;
    private System.Windows.Forms.ToolTip toolTip1;
    private System.Windows.Forms.ComboBox cbLaunchActivityName;
    private PathTextBox afsGDBServer;
    private System.Windows.Forms.Label lblGDBServer;
    private AndroidDeviceSelector androidDeviceSelector1;
    private SettingsGroupBox2 gbsApp;
    private SettingsGroupBox2 gbsExe;
    private System.Windows.Forms.TextBox txtExeArgs;
    private FolderSelector fsExeWorkingDir;
    private FolderSelector fsExeDeployDir;
    private System.Windows.Forms.Label label8;
    private System.Windows.Forms.Label label6;
    private System.Windows.Forms.Label label1;
    private ListEditorControl eeExeEnvironment;
    private System.Windows.Forms.Label label9;
    private System.Windows.Forms.CheckBox cbLaunchAsPackage;
    private System.Windows.Forms.TextBox txtExePackage;
    private System.Windows.Forms.ComboBox cbStartMode;
    private System.Windows.Forms.CheckBox cbRunAsRoot;
    private System.Windows.Forms.Label label10;
    private System.Windows.Forms.TextBox txtServiceName;
    private System.Windows.Forms.CheckBox cbAttachToService;
    private System.Windows.Forms.ComboBox cbLinkerWorkaroundMode;
    private System.Windows.Forms.Label label12;
    private System.Windows.Forms.ComboBox cbAppProcess;
    private System.Windows.Forms.Label label13;
    private ListEditorControl leSearchPath;
    private System.Windows.Forms.Label label14;
    private System.Windows.Forms.ComboBox cbRunAs;
    private System.Windows.Forms.Label label15;
    private System.Windows.Forms.Panel panel2;
    private System.Windows.Forms.Panel pnlGDBSettings;
    private System.Windows.Forms.Panel panel3;
    private System.Windows.Forms.Label label17;
    private System.Windows.Forms.ComboBox cbDebuggerType;
    private System.Windows.Forms.TextBox txtInstallArgs;
    private System.Windows.Forms.Label label18;

    AutoSizeKind IPropertyPage.AutoSizeMode => AutoSizeKind.GrowOnly;

    public AndroidDebugPropertyPage()
    {
        InitializeComponent();
    }

    public Control Control => this;

    public void ImportSettings(object ps, object origxmlNode)
    {
        try
        {
            // Raised before any control is touched because each assignment below can fire a change
            // handler; the finally block clears it even if the cast or a later assignment throws.
            m_LoadingSettings = true;
            AndroidDebugSubsystemSettings node = TypedCast.Cast<AndroidDebugSubsystemSettings>(ps);
            // Index 0 is the GDB item and 1 the LLDB item, in the order the designer adds them to
            // cbDebuggerType.
            cbDebuggerType.SelectedIndex = node.UseLLDB ? 1 : 0;
            androidDeviceSelector1.ScaleMode = node.PreferredDevice;

            cbDefaultInstallDir.Checked = node.UseDefaultInstallDir;
            // NumericUpDown.Value throws if the stored number lies outside the control's Minimum
            // and Maximum (ports 1 to 65536, timeout and delay 0 to 3600000); the import then
            // stops part way.
            numRemotePort.Value = node.RemotePort;
            numLocalPort.Value = node.LocalPort;
            numTimeout.Value = node.GDBServerStartupTimeout;
            numDelay.Value = node.AdditionalGDBServerStartupDelay;
            cbDoubleSlashWorkaround.Checked = node.DoubleSlashWorkaround;
            // The enum's integer value is used directly as the item index, so the combo items must
            // stay in the same order as the enum members; the same holds for the link workaround,
            // app_process and start mode combos.
            cbAlreadyRunningDecision.SelectedIndex = (int)node.AlreadyRunningDecision;
            cbShowLogCat.Checked = node.ShowLogCat;
            cbParseThreadNames.Checked = node.EnableThreadNameWatcher;
            txtAMStartParameters.Text = node.LaunchAMStartParameters;
            cbLaunchActivityName.Text = node.StartupActivity;
            afsGDBServer.Text = node.GDBServer;
            cbRunAs.SelectedIndex = node.EnableRunAsWorkaround ? 1 : 0;
            m_InitialRunAsSetting = node.EnableRunAsWorkaround;
            // Start from "(detect automatically)"; the toolchain block further down may move the
            // selection to a named toolchain.
            cbGDBToolchain.SelectedIndex = 0;
            cbLinkerWorkaroundMode.SelectedIndex = (int)node.SharedLibraryBreakpointWorkaroundMode;
            leSearchPath.Text = node.AdditionalSearchPath;
            cbAppProcess.SelectedIndex = (int)node.AppProcess;

            // When no service is stored, the checkbox is cleared but the text box keeps any
            // earlier text; ExportSettings then writes null because the checkbox is off.
            if (string.IsNullOrEmpty(node.ServiceProcessToAttach))
                cbAttachToService.Checked = false;
            else
            {
                cbAttachToService.Checked = true;
                txtServiceName.Text = node.ServiceProcessToAttach;
            }

            fsExeDeployDir.Text = node.StandaloneExeSettings.DeploymentDirectory;
            txtExeArgs.Text = node.StandaloneExeSettings.CommandLineArguments;
            fsExeWorkingDir.Text = node.StandaloneExeSettings.WorkingDirectory;
            // A null environment is shown as empty text.
            eeExeEnvironment.Text = node.StandaloneExeSettings.Environment == null ? "" : node.StandaloneExeSettings.Environment.ToString();
            cbRunAsRoot.Checked = node.StandaloneExeSettings.StartGDBServerAsRoot;
            cbStartMode.SelectedIndex = (int)node.StandaloneExeSettings.LaunchMode;

            if (string.IsNullOrEmpty(node.StandaloneExeSettings.RunAsPackage))
                cbLaunchAsPackage.Checked = false;
            else
            {
                cbLaunchAsPackage.Checked = true;
                txtExePackage.Text = node.StandaloneExeSettings.RunAsPackage;
            }

            // A count of one means only the designer's "(detect automatically)" item is present,
            // so NDK toolchain folders are listed on the first import only; later imports take the
            // else branch and only ensure the saved name is present.
            if (cbGDBToolchain.Items.Count == 1)
                try
                {
                    bool defined = false;
                    // Any exception while reading the NDK folders is swallowed, leaving whatever
                    // items were added before the failure.
                    var ndk = new ToolchainRegistry(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath);
                    foreach (string s in ndk.ToolchainDirectories)
                    {
                        string name = System.IO.Path.GetFileName(s);
                        cbGDBToolchain.Items.Add(name);
                        // Only the last path segment is compared, so a folder ending in
                        // "arm-linux-androideabi-4.9" matches a saved name of exactly that text.
                        if (name == node.ToolchainWithGDB)
                        {
                            cbGDBToolchain.SelectedIndex = cbGDBToolchain.Items.Count - 1;
                            defined = true;
                        }
                    }
                    // A saved toolchain that is not among the NDK folders is appended and
                    // selected, so exporting writes it back unchanged.
                    if (!string.IsNullOrEmpty(node.ToolchainWithGDB) && !defined)
                    {
                        cbGDBToolchain.Items.Add(node.ToolchainWithGDB);
                        cbGDBToolchain.SelectedIndex = cbGDBToolchain.Items.Count - 1;
                    }
                }
                catch
                {
                }
            else if (!string.IsNullOrEmpty(node.ToolchainWithGDB))
            {
                int toolchainIndex = cbGDBToolchain.Items.IndexOf(node.ToolchainWithGDB);
                if (toolchainIndex < 0)
                    toolchainIndex = cbGDBToolchain.Items.Add(node.ToolchainWithGDB);
                cbGDBToolchain.SelectedIndex = toolchainIndex;
            }

            txtInstallArgs.Text = node.ExtraInstallFlags;
        }
        finally
        {
            m_LoadingSettings = false;
        }
    }

    public void ExportSettings(object ps, IProjectServiceHost pendingChanges)
    {
        AndroidDebugSubsystemSettings node = TypedCast.Cast<AndroidDebugSubsystemSettings>(ps);

        node.UseLLDB = cbDebuggerType.SelectedIndex == 1;
        node.PreferredDevice = androidDeviceSelector1.ScaleMode;
        node.UseDefaultInstallDir = cbDefaultInstallDir.Checked;
        node.RemotePort = (int)numRemotePort.Value;
        node.LocalPort = (int)numLocalPort.Value;
        node.GDBServerStartupTimeout = (int)numTimeout.Value;
        node.AdditionalGDBServerStartupDelay = (int)numDelay.Value;
        node.DoubleSlashWorkaround = cbDoubleSlashWorkaround.Checked;
        node.AlreadyRunningDecision = (AlreadyRunningDecision)cbAlreadyRunningDecision.SelectedIndex;
        node.ShowLogCat = cbShowLogCat.Checked;
        node.EnableThreadNameWatcher = cbParseThreadNames.Checked;
        node.LaunchAMStartParameters = txtAMStartParameters.Text;
        node.StartupActivity = cbLaunchActivityName.Text;
        node.GDBServer = afsGDBServer.Text;
        node.AppProcess = (AppProcessExecutableType)cbAppProcess.SelectedIndex;
        node.AdditionalSearchPath = leSearchPath.Text;
        node.EnableRunAsWorkaround = cbRunAs.SelectedIndex == 1;
        node.SharedLibraryBreakpointWorkaroundMode = (AndroidDebugSubsystemSettings.LinkerWorkaroundMode)cbLinkerWorkaroundMode.SelectedIndex;

        // Index 0 ("(detect automatically)") and no selection (-1) both store null; any named
        // toolchain stores its text.
        if (cbGDBToolchain.SelectedIndex >= 1)
            node.ToolchainWithGDB = cbGDBToolchain.Text;
        else
            node.ToolchainWithGDB = null;

        // An unchecked box stores null even when the text box still holds a name.
        node.ServiceProcessToAttach = cbAttachToService.Checked ? txtServiceName.Text : null;
        node.StandaloneExeSettings.DeploymentDirectory = fsExeDeployDir.Text;
        node.StandaloneExeSettings.CommandLineArguments = txtExeArgs.Text;
        node.StandaloneExeSettings.WorkingDirectory = fsExeWorkingDir.Text;
        node.StandaloneExeSettings.Environment = ModifiedEnvirionment.FromSingleString(eeExeEnvironment.Text);
        node.StandaloneExeSettings.RunAsPackage = cbLaunchAsPackage.Checked ? txtExePackage.Text : null;
        // With no selection (-1) the previously stored launch mode is left as it was.
        if (cbStartMode.SelectedIndex != -1)
            node.StandaloneExeSettings.LaunchMode = (AndroidDebugSubsystemSettings.StandaloneExeDebugSettings.DebugStartMode)cbStartMode.SelectedIndex;
        node.StandaloneExeSettings.StartGDBServerAsRoot = cbRunAsRoot.Checked;

        // Only a switch from the automatic 'run-as' option to the manual one, relative to the
        // imported value, marks the launcher as pending; switching back or keeping the manual
        // option sets nothing.
        if (cbRunAs.SelectedIndex == 1 && !m_InitialRunAsSetting)
        {
            var pr = pendingChanges.GetPendingChangesObject<AndroidDebugSubsystemPendingChanges>();
            if (pr != null)
                pr.GdbLauncherAddPending = true;
        }
        node.ExtraInstallFlags = txtInstallArgs.Text;
    }

    /// <summary>
    /// Returns true in every case, including when reading the manifest or the project data throws.
    /// </summary>
    public bool TryUpdateProjectContext(ProjectContext3 wrapper, ComponentPair currSettings)
    {
        ProjectContext = wrapper;
        try
        {
            string manifest = System.IO.Path.Combine(((ProjectInfo2)ProjectContext).ProjectFolder, "AndroidManifest.xml");
            if (System.IO.File.Exists(manifest))
            {
                AndroidManifest mxml = new AndroidManifest(manifest, false);
                // The activity list is cleared only when a manifest exists; otherwise it keeps its
                // earlier items.
                cbLaunchActivityName.Items.Clear();
                foreach (string s in mxml.ActivityNames)
                    cbLaunchActivityName.Items.Add(s);
            }

            {
                var ndkSubsys = wrapper.TryGetGlobalData<AndroidNDKBuildSubsystem>(false);
                // Exactly one of the two groups is visible: the executable group when the NDK
                // build data reports an executable module, the app group otherwise.
                bool hasExecutableModule = ndkSubsys != null && ndkSubsys.FindExecutableModule(wrapper) != null;
                gbsApp.Visible = !hasExecutableModule;
                gbsExe.Visible = hasExecutableModule;
            }
            return true;
        }
        catch { }
        return true;
    }

    /// <summary>
    /// Shared handler for most value controls; it only notifies listeners and does not record which
    /// control changed.
    /// </summary>
    void preChange(object sender, EventArgs e) { SettingsChanged?.Invoke(this, ProjectOptionFlags.None); }

    private void cbLaunchAsPackage_CheckedChanged(object sender, EventArgs e)
    {
        txtExePackage.Enabled = cbLaunchAsPackage.Checked;
        preChange(sender, e);
    }

    private void cbStartMode_SelectedIndexChanged(object sender, EventArgs e)
    {
        preChange(sender, e);
        // Deploy folder, arguments, working folder and environment controls stay enabled only for
        // index 0 ("Launch new instance"); both attach modes disable them.
        label1.Enabled = fsExeDeployDir.Enabled = label6.Enabled = txtExeArgs.Enabled = label8.Enabled = fsExeWorkingDir.Enabled = label9.Enabled = eeExeEnvironment.Enabled = cbStartMode.SelectedIndex == 0;
    }

    public event SettingsChangedHandler SettingsChanged;

    private void preChangeUpdateUI(object sender, EventArgs e)
    {
        preChange(sender, e);
        updateUIState();
    }

    void updateUIState()
    {
        // Service attach is offered only for index 2, "Attach to a running app or service"; the
        // name box also needs the checkbox ticked.
        cbAttachToService.Enabled = cbAlreadyRunningDecision.SelectedIndex == 2;
        txtServiceName.Enabled = cbAttachToService.Enabled && cbAttachToService.Checked;
    }

    private void updateUIPreChange(object sender, EventArgs e)
    {
        // Same work as preChangeUpdateUI with the two steps swapped, so the enabled states are
        // already updated when SettingsChanged listeners run.
        updateUIState();
        preChange(sender, e);
    }

    private void preChangeWithRunAsSanityCheck(object sender, EventArgs e)
    {
        // The prompt appears only when the manual option is picked by the user, not while
        // ImportSettings sets the index.
        if (cbRunAs.SelectedIndex == 1 && !m_LoadingSettings && MessageDialogs.AskYesNo("Please ensure that the gdbserver_launcher.c is included in your main library and that LAUNCH_GDBSERVER_FROM_APP is defined. Display more information?", new object[0]))
            System.Diagnostics.Process.Start("http://help.example/KB/runas");
        preChange(sender, e);
    }

    private void cbDebuggerType_SelectedIndexChanged(object sender, EventArgs e)
    {
        // The toolchain and library-load settings panel is shown only for index 0, the GDB item.
        pnlGDBSettings.Visible = cbDebuggerType.SelectedIndex == 0;
        preChange(sender, e);
        if (!m_LoadingSettings)
            MessageDialogs.ShowInfo("Please rebuild your project after changing this setting in order to include gdbserver/lldb-server in the APK file.", new object[0]);
    }

    protected override void Dispose(bool disposing)
    {
        // The components container owns the tooltip created with it in InitializeComponent.
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Creates and lays out the controls; almost every value control is wired to preChange, while
    /// the debugger type, run-as, start mode, package, already-running and service checkbox
    /// controls have handlers that also update other controls or show messages.
    /// </summary>
    private void InitializeComponent()
    {
            this.components = new System.ComponentModel.Container();
            this.gbsLogCat = new SettingsGroupBox2();
            this.cbShowLogCat = new System.Windows.Forms.CheckBox();
            this.gbsAndroidDevice = new SettingsGroupBox2();
            this.androidDeviceSelector1 = new AndroidDeviceSelector();
            this.label2 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.numDelay = new System.Windows.Forms.NumericUpDown();
            this.numTimeout = new System.Windows.Forms.NumericUpDown();
            this.numLocalPort = new System.Windows.Forms.NumericUpDown();
            this.cbDefaultInstallDir = new System.Windows.Forms.CheckBox();
            this.cbAlreadyRunningDecision = new System.Windows.Forms.ComboBox();
            this.cbDoubleSlashWorkaround = new System.Windows.Forms.CheckBox();
            this.cbParseThreadNames = new System.Windows.Forms.CheckBox();
            this.numRemotePort = new System.Windows.Forms.NumericUpDown();
            this.gbsDebug = new SettingsGroupBox2();
            this.panel2 = new System.Windows.Forms.Panel();
            this.txtInstallArgs = new System.Windows.Forms.TextBox();
            this.leSearchPath = new ListEditorControl();
            this.lblGDBServer = new System.Windows.Forms.Label();
            this.afsGDBServer = new PathTextBox();
            this.cbAppProcess = new System.Windows.Forms.ComboBox();
            this.label18 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.pnlGDBSettings = new System.Windows.Forms.Panel();
            this.label16 = new System.Windows.Forms.Label();
            this.cbGDBToolchain = new System.Windows.Forms.ComboBox();
            this.label12 = new System.Windows.Forms.Label();
            this.cbLinkerWorkaroundMode = new System.Windows.Forms.ComboBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.label17 = new System.Windows.Forms.Label();
            this.cbDebuggerType = new System.Windows.Forms.ComboBox();
            this.cbLaunchActivityName = new System.Windows.Forms.ComboBox();
            this.lblActivity = new System.Windows.Forms.Label();
            this.lblAMStartParameters = new System.Windows.Forms.Label();
            this.txtAMStartParameters = new System.Windows.Forms.TextBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.gbsApp = new SettingsGroupBox2();
            this.txtServiceName = new System.Windows.Forms.TextBox();
            this.cbAttachToService = new System.Windows.Forms.CheckBox();
            this.cbRunAs = new System.Windows.Forms.ComboBox();
            this.label15 = new System.Windows.Forms.Label();
            this.gbsExe = new SettingsGroupBox2();
            this.cbStartMode = new System.Windows.Forms.ComboBox();
            this.cbRunAsRoot = new System.Windows.Forms.CheckBox();
            this.cbLaunchAsPackage = new System.Windows.Forms.CheckBox();
            this.eeExeEnvironment = new ListEditorControl();
            this.label9 = new System.Windows.Forms.Label();
            this.txtExePackage = new System.Windows.Forms.TextBox();
            this.txtExeArgs = new System.Windows.Forms.TextBox();
            this.fsExeWorkingDir = new FolderSelector();
            this.fsExeDeployDir = new FolderSelector();
            this.label8 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.gbsLogCat.SuspendLayout();
            this.gbsAndroidDevice.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDelay)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTimeout)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numLocalPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numRemotePort)).BeginInit();
            this.gbsDebug.SuspendLayout();
            this.panel2.SuspendLayout();
            this.pnlGDBSettings.SuspendLayout();
            this.panel3.SuspendLayout();
            this.gbsApp.SuspendLayout();
            this.gbsExe.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbsLogCat
            // 
            this.gbsLogCat.Controls.Add(this.cbShowLogCat);
            this.gbsLogCat.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsLogCat.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsLogCat.GroupBoxBackColor = System.Drawing.SystemColors.Control;
            this.gbsLogCat.Location = new System.Drawing.Point(0, 795);
            this.gbsLogCat.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsLogCat.MinimumSize = new System.Drawing.Size(0, 57);
            this.gbsLogCat.Name = "gbsLogCat";
            this.gbsLogCat.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
            this.gbsLogCat.Size = new System.Drawing.Size(455, 57);
            this.gbsLogCat.TabIndex = 3;
            this.gbsLogCat.TabStop = false;
            this.gbsLogCat.Text = "LogCat";
            // 
            // cbShowLogCat
            // 
            this.cbShowLogCat.AutoSize = true;
            this.cbShowLogCat.Location = new System.Drawing.Point(15, 28);
            this.cbShowLogCat.Name = "chbShowLogCat";
            this.cbShowLogCat.Size = new System.Drawing.Size(237, 17);
            this.cbShowLogCat.TabIndex = 100;
            this.cbShowLogCat.Text = "Show LogCat window during debug sessions";
            this.cbShowLogCat.UseVisualStyleBackColor = true;
            this.cbShowLogCat.CheckedChanged += new System.EventHandler(this.preChange);
            // 
            // gbsAndroidDevice
            // 
            this.gbsAndroidDevice.Controls.Add(this.androidDeviceSelector1);
            this.gbsAndroidDevice.Controls.Add(this.label2);
            this.gbsAndroidDevice.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsAndroidDevice.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsAndroidDevice.GroupBoxBackColor = System.Drawing.SystemColors.Control;
            this.gbsAndroidDevice.Location = new System.Drawing.Point(0, 0);
            this.gbsAndroidDevice.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsAndroidDevice.MinimumSize = new System.Drawing.Size(0, 63);
            this.gbsAndroidDevice.Name = "gbsAndroidDevice";
            this.gbsAndroidDevice.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
            this.gbsAndroidDevice.Size = new System.Drawing.Size(455, 63);
            this.gbsAndroidDevice.TabIndex = 1;
            this.gbsAndroidDevice.TabStop = false;
            this.gbsAndroidDevice.Text = "Android device";
            // 
            // androidDeviceSelector1
            // 
            this.androidDeviceSelector1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.androidDeviceSelector1.Location = new System.Drawing.Point(177, 28);
            this.androidDeviceSelector1.MinimumSize = new System.Drawing.Size(150, 20);
            this.androidDeviceSelector1.Name = "androidDeviceSelector1";
            this.androidDeviceSelector1.Size = new System.Drawing.Size(272, 23);
            this.androidDeviceSelector1.TabIndex = 1;
            this.androidDeviceSelector1.SettingsChanged += new System.EventHandler(this.preChange);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(15, 33);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(156, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Preferred Android device name:";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(15, 31);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(122, 13);
            this.label7.TabIndex = 0;
            this.label7.Text = "If app is already running:";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(244, 6);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(112, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "and on Windows side:";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(244, 32);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(117, 13);
            this.label11.TabIndex = 0;
            this.label11.Text = "msec + additional delay";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(3, 32);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(152, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "GDBSERVER startup time-out:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(3, 6);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(154, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "GDB port on Device/Simulator:";
            // 
            // numDelay
            // 
            this.numDelay.Location = new System.Drawing.Point(364, 30);
            this.numDelay.Maximum = new decimal(new int[] {
            3600000,
            0,
            0,
            0});
            this.numDelay.Name = "numDelay";
            this.numDelay.Size = new System.Drawing.Size(73, 20);
            this.numDelay.TabIndex = 15;
            this.numDelay.ValueChanged += new System.EventHandler(this.preChange);
            // 
            // numTimeout
            // 
            this.numTimeout.Location = new System.Drawing.Point(165, 30);
            this.numTimeout.Maximum = new decimal(new int[] {
            3600000,
            0,
            0,
            0});
            this.numTimeout.Name = "numTimeout";
            this.numTimeout.Size = new System.Drawing.Size(73, 20);
            this.numTimeout.TabIndex = 14;
            this.numTimeout.Value = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.numTimeout.ValueChanged += new System.EventHandler(this.preChange);
            // 
            // numLocalPort
            // 
            this.numLocalPort.Location = new System.Drawing.Point(364, 4);
            this.numLocalPort.Maximum = new decimal(new int[] {
            65536,
            0,
            0,
            0});
            this.numLocalPort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numLocalPort.Name = "numLocalPort";
            this.numLocalPort.Size = new System.Drawing.Size(73, 20);
            this.numLocalPort.TabIndex = 13;
            this.numLocalPort.Value = new decimal(new int[] {
            5039,
            0,
            0,
            0});
            this.numLocalPort.ValueChanged += new System.EventHandler(this.preChange);
            // 
            // cbDefaultInstallDir
            // 
            this.cbDefaultInstallDir.AutoSize = true;
            this.cbDefaultInstallDir.Location = new System.Drawing.Point(15, 108);
            this.cbDefaultInstallDir.Name = "cbDefaultInstallDir";
            this.cbDefaultInstallDir.Size = new System.Drawing.Size(210, 17);
            this.cbDefaultInstallDir.TabIndex = 34;
            this.cbDefaultInstallDir.Text = "Do not auto-detect installation directory";
            this.cbDefaultInstallDir.UseVisualStyleBackColor = true;
            this.cbDefaultInstallDir.CheckedChanged += new System.EventHandler(this.preChange);
            // 
            // cbAlreadyRunningDecision
            // 
            this.cbAlreadyRunningDecision.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbAlreadyRunningDecision.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAlreadyRunningDecision.FormattingEnabled = true;
            this.cbAlreadyRunningDecision.Items.AddRange(new object[] {
            "Ask for action",
            "Relaunch app",
            "Attach to a running app or service"});
            this.cbAlreadyRunningDecision.Location = new System.Drawing.Point(177, 28);
            this.cbAlreadyRunningDecision.Name = "cbAlreadyRunningDecision";
            this.cbAlreadyRunningDecision.Size = new System.Drawing.Size(272, 21);
            this.cbAlreadyRunningDecision.TabIndex = 30;
            this.cbAlreadyRunningDecision.SelectedIndexChanged += new System.EventHandler(this.updateUIPreChange);
            // 
            // cbDoubleSlashWorkaround
            // 
            this.cbDoubleSlashWorkaround.AutoSize = true;
            this.cbDoubleSlashWorkaround.Location = new System.Drawing.Point(6, 56);
            this.cbDoubleSlashWorkaround.Name = "cbDoubleSlashWorkaround";
            this.cbDoubleSlashWorkaround.Size = new System.Drawing.Size(334, 17);
            this.cbDoubleSlashWorkaround.TabIndex = 16;
            this.cbDoubleSlashWorkaround.Text = "Enable workaround for double slashes in jni paths (project//jni/...)";
            this.cbDoubleSlashWorkaround.UseVisualStyleBackColor = true;
            this.cbDoubleSlashWorkaround.CheckedChanged += new System.EventHandler(this.preChange);
            // 
            // cbParseThreadNames
            // 
            this.cbParseThreadNames.AutoSize = true;
            this.cbParseThreadNames.Location = new System.Drawing.Point(15, 131);
            this.cbParseThreadNames.Name = "cbParseThreadNames";
            this.cbParseThreadNames.Size = new System.Drawing.Size(329, 17);
            this.cbParseThreadNames.TabIndex = 35;
            this.cbParseThreadNames.Text = "Display meaningful thread names set with pthread_setname_np()";
            this.cbParseThreadNames.UseVisualStyleBackColor = true;
            this.cbParseThreadNames.CheckedChanged += new System.EventHandler(this.preChange);
            // 
            // numRemotePort
            // 
            this.numRemotePort.Location = new System.Drawing.Point(165, 4);
            this.numRemotePort.Maximum = new decimal(new int[] {
            65536,
            0,
            0,
            0});
            this.numRemotePort.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numRemotePort.Name = "numRemotePort";
            this.numRemotePort.Size = new System.Drawing.Size(73, 20);
            this.numRemotePort.TabIndex = 12;
            this.numRemotePort.Value = new decimal(new int[] {
            5039,
            0,
            0,
            0});
            this.numRemotePort.ValueChanged += new System.EventHandler(this.preChange);
            // 
            // gbsDebug
            // 
            this.gbsDebug.AutoSize = true;
            this.gbsDebug.Controls.Add(this.panel2);
            this.gbsDebug.Controls.Add(this.pnlGDBSettings);
            this.gbsDebug.Controls.Add(this.panel3);
            this.gbsDebug.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsDebug.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsDebug.GroupBoxBackColor = System.Drawing.SystemColors.Control;
            this.gbsDebug.Location = new System.Drawing.Point(0, 63);
            this.gbsDebug.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsDebug.Name = "gbsDebug";
            this.gbsDebug.Padding = new System.Windows.Forms.Padding(12, 12, 3, 12);
            this.gbsDebug.Size = new System.Drawing.Size(455, 278);
            this.gbsDebug.TabIndex = 2;
            this.gbsDebug.TabStop = false;
            this.gbsDebug.Text = "Common debugging settings";
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.label3);
            this.panel2.Controls.Add(this.leSearchPath);
            this.panel2.Controls.Add(this.label4);
            this.panel2.Controls.Add(this.lblGDBServer);
            this.panel2.Controls.Add(this.label11);
            this.panel2.Controls.Add(this.afsGDBServer);
            this.panel2.Controls.Add(this.label5);
            this.panel2.Controls.Add(this.cbAppProcess);
            this.panel2.Controls.Add(this.numDelay);
            this.panel2.Controls.Add(this.label14);
            this.panel2.Controls.Add(this.numTimeout);
            this.panel2.Controls.Add(this.label13);
            this.panel2.Controls.Add(this.numLocalPort);
            this.panel2.Controls.Add(this.numRemotePort);
            this.panel2.Controls.Add(this.cbDoubleSlashWorkaround);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel2.Location = new System.Drawing.Point(12, 108);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(440, 158);
            this.panel2.TabIndex = 38;
            // 
            // txtInstallArgs
            // 
            this.txtInstallArgs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtInstallArgs.Location = new System.Drawing.Point(214, 206);
            this.txtInstallArgs.Name = "txtInstallArgs";
            this.txtInstallArgs.Size = new System.Drawing.Size(235, 20);
            this.txtInstallArgs.TabIndex = 18;
            this.txtInstallArgs.TextChanged += new System.EventHandler(this.preChange);
            // 
            // leSearchPath
            // 
            this.leSearchPath.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.leSearchPath.ListType = ListEditorControl.EditorKind.Directory;
            this.leSearchPath.Location = new System.Drawing.Point(165, 128);
            this.leSearchPath.MinimumSize = new System.Drawing.Size(150, 20);
            this.leSearchPath.ControlName = "leSearchPath";
            this.leSearchPath.Separator = ";";
            this.leSearchPath.Size = new System.Drawing.Size(272, 23);
            this.leSearchPath.TabIndex = 12;
            this.leSearchPath.ValueChanged += new System.EventHandler(this.preChange);
            // 
            // lblGDBServer
            // 
            this.lblGDBServer.AutoSize = true;
            this.lblGDBServer.Location = new System.Drawing.Point(3, 83);
            this.lblGDBServer.Name = "lblGDBServer";
            this.lblGDBServer.Size = new System.Drawing.Size(186, 13);
            this.lblGDBServer.TabIndex = 0;
            this.lblGDBServer.Text = "Alternative GDBServer to use instead:";
            this.toolTip1.SetToolTip(this.lblGDBServer, "Specify an alternative GDBServer to use on the Android device here.\r\nUnless speci" +
        "fied the GDBServer from the APK file is used.\r\n");
            // 
            // afsGDBServer
            // 
            this.afsGDBServer.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.afsGDBServer.IsOptional = true;
            this.afsGDBServer.KeepForwardSlashes = false;
            this.afsGDBServer.Location = new System.Drawing.Point(205, 79);
            this.afsGDBServer.MinimumSize = new System.Drawing.Size(100, 20);
            this.afsGDBServer.ControlName = "afsGDBServer";
            this.afsGDBServer.OpenFileFilter = null;
            this.afsGDBServer.Size = new System.Drawing.Size(232, 23);
            this.afsGDBServer.TabIndex = 17;
            this.afsGDBServer.SettingsChanged += new System.EventHandler(this.preChange);
            // 
            // cbAppProcess
            // 
            this.cbAppProcess.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbAppProcess.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbAppProcess.FormattingEnabled = true;
            this.cbAppProcess.Items.AddRange(new object[] {
            "Detect from device EABI",
            "app_process",
            "app_process32",
            "app_process64"});
            this.cbAppProcess.Location = new System.Drawing.Point(165, 104);
            this.cbAppProcess.Name = "cbAppProcess";
            this.cbAppProcess.Size = new System.Drawing.Size(272, 21);
            this.cbAppProcess.TabIndex = 11;
            this.cbAppProcess.SelectedIndexChanged += new System.EventHandler(this.preChange);
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(12, 209);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(147, 13);
            this.label18.TabIndex = 0;
            this.label18.Text = "Additional \"install\" arguments:";
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(3, 132);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(150, 13);
            this.label14.TabIndex = 0;
            this.label14.Text = "Additional symbol search path:";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(3, 107);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(126, 13);
            this.label13.TabIndex = 0;
            this.label13.Text = "app_process executable:";
            // 
            // pnlGDBSettings
            // 
            this.pnlGDBSettings.Controls.Add(this.label16);
            this.pnlGDBSettings.Controls.Add(this.cbGDBToolchain);
            this.pnlGDBSettings.Controls.Add(this.label12);
            this.pnlGDBSettings.Controls.Add(this.cbLinkerWorkaroundMode);
            this.pnlGDBSettings.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlGDBSettings.Location = new System.Drawing.Point(12, 55);
            this.pnlGDBSettings.Name = "pnlGDBSettings";
            this.pnlGDBSettings.Size = new System.Drawing.Size(440, 53);
            this.pnlGDBSettings.TabIndex = 38;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(2, 5);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(135, 13);
            this.label16.TabIndex = 0;
            this.label16.Text = "Toolchain containing GDB:";
            // 
            // cbGDBToolchain
            // 
            this.cbGDBToolchain.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbGDBToolchain.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbGDBToolchain.FormattingEnabled = true;
            this.cbGDBToolchain.Items.AddRange(new object[] {
            "(detect automatically)"});
            this.cbGDBToolchain.Location = new System.Drawing.Point(165, 2);
            this.cbGDBToolchain.Name = "cbGDBToolchain";
            this.cbGDBToolchain.Size = new System.Drawing.Size(275, 21);
            this.cbGDBToolchain.TabIndex = 10;
            this.cbGDBToolchain.SelectedIndexChanged += new System.EventHandler(this.preChange);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(2, 32);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(144, 13);
            this.label12.TabIndex = 0;
            this.label12.Text = "Library load bug workaround:";
            // 
            // cbLinkerWorkaroundMode
            // 
            this.cbLinkerWorkaroundMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbLinkerWorkaroundMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLinkerWorkaroundMode.FormattingEnabled = true;
            this.cbLinkerWorkaroundMode.Items.AddRange(new object[] {
            "(detect automatically)",
            "Disabled",
            "Enabled (method 1)",
            "Enabled (method 2)"});
            this.cbLinkerWorkaroundMode.Location = new System.Drawing.Point(165, 29);
            this.cbLinkerWorkaroundMode.Name = "cbLinkerWorkaroundMode";
            this.cbLinkerWorkaroundMode.Size = new System.Drawing.Size(275, 21);
            this.cbLinkerWorkaroundMode.TabIndex = 11;
            this.cbLinkerWorkaroundMode.SelectedIndexChanged += new System.EventHandler(this.preChange);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.label17);
            this.panel3.Controls.Add(this.cbDebuggerType);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel3.Location = new System.Drawing.Point(12, 25);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(440, 30);
            this.panel3.TabIndex = 39;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point(2, 6);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(103, 13);
            this.label17.TabIndex = 0;
            this.label17.Text = "Low-level debugger:";
            // 
            // cbDebuggerType
            // 
            this.cbDebuggerType.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbDebuggerType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbDebuggerType.FormattingEnabled = true;
            this.cbDebuggerType.Items.AddRange(new object[] {
            "GDB (legacy)",
            "LLDB (experimental)"});
            this.cbDebuggerType.Location = new System.Drawing.Point(165, 3);
            this.cbDebuggerType.Name = "cbDebuggerType";
            this.cbDebuggerType.Size = new System.Drawing.Size(275, 21);
            this.cbDebuggerType.TabIndex = 10;
            this.cbDebuggerType.SelectedIndexChanged += new System.EventHandler(this.cbDebuggerType_SelectedIndexChanged);
            // 
            // cbLaunchActivityName
            // 
            this.cbLaunchActivityName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbLaunchActivityName.FormattingEnabled = true;
            this.cbLaunchActivityName.Location = new System.Drawing.Point(214, 154);
            this.cbLaunchActivityName.Name = "cbLaunchActivityName";
            this.cbLaunchActivityName.Size = new System.Drawing.Size(235, 21);
            this.cbLaunchActivityName.TabIndex = 36;
            this.cbLaunchActivityName.SelectedIndexChanged += new System.EventHandler(this.preChange);
            this.cbLaunchActivityName.TextChanged += new System.EventHandler(this.preChange);
            // 
            // lblActivity
            // 
            this.lblActivity.AutoSize = true;
            this.lblActivity.Location = new System.Drawing.Point(12, 157);
            this.lblActivity.Name = "lblActivity";
            this.lblActivity.Size = new System.Drawing.Size(196, 13);
            this.lblActivity.TabIndex = 0;
            this.lblActivity.Text = "Activity to launch when starting the app:";
            this.toolTip1.SetToolTip(this.lblActivity, "Unless otherwise specified\r\nthe first main launch activity name is used.");
            // 
            // lblAMStartParameters
            // 
            this.lblAMStartParameters.AutoSize = true;
            this.lblAMStartParameters.Location = new System.Drawing.Point(12, 183);
            this.lblAMStartParameters.Name = "lblAMStartParameters";
            this.lblAMStartParameters.Size = new System.Drawing.Size(173, 13);
            this.lblAMStartParameters.TabIndex = 0;
            this.lblAMStartParameters.Text = "Additional parameters to \"am start\":";
            this.toolTip1.SetToolTip(this.lblAMStartParameters, "Specify additional flags here.\r\nThe basic flags to start the app and activity\r\non the device are used automatically.");
            // 
            // txtAMStartParameters
            // 
            this.txtAMStartParameters.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtAMStartParameters.Location = new System.Drawing.Point(214, 180);
            this.txtAMStartParameters.Name = "txtAMStartParameters";
            this.txtAMStartParameters.Size = new System.Drawing.Size(235, 20);
            this.txtAMStartParameters.TabIndex = 37;
            this.txtAMStartParameters.TextChanged += new System.EventHandler(this.preChange);
            // 
            // gbsApp
            // 
            this.gbsApp.Controls.Add(this.txtInstallArgs);
            this.gbsApp.Controls.Add(this.txtServiceName);
            this.gbsApp.Controls.Add(this.cbAttachToService);
            this.gbsApp.Controls.Add(this.cbRunAs);
            this.gbsApp.Controls.Add(this.label15);
            this.gbsApp.Controls.Add(this.cbAlreadyRunningDecision);
            this.gbsApp.Controls.Add(this.label7);
            this.gbsApp.Controls.Add(this.cbLaunchActivityName);
            this.gbsApp.Controls.Add(this.cbParseThreadNames);
            this.gbsApp.Controls.Add(this.label18);
            this.gbsApp.Controls.Add(this.lblActivity);
            this.gbsApp.Controls.Add(this.cbDefaultInstallDir);
            this.gbsApp.Controls.Add(this.lblAMStartParameters);
            this.gbsApp.Controls.Add(this.txtAMStartParameters);
            this.gbsApp.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsApp.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsApp.GroupBoxBackColor = System.Drawing.SystemColors.Control;
            this.gbsApp.Location = new System.Drawing.Point(0, 341);
            this.gbsApp.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsApp.Name = "gbsApp";
            this.gbsApp.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
            this.gbsApp.Size = new System.Drawing.Size(455, 229);
            this.gbsApp.TabIndex = 4;
            this.gbsApp.TabStop = false;
            this.gbsApp.Text = "App debugging settings";
            // 
            // txtServiceName
            // 
            this.txtServiceName.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtServiceName.Location = new System.Drawing.Point(177, 81);
            this.txtServiceName.Name = "txtServiceName";
            this.txtServiceName.Size = new System.Drawing.Size(272, 20);
            this.txtServiceName.TabIndex = 33;
            this.txtServiceName.TextChanged += new System.EventHandler(this.preChange);
            // 
            // cbAttachToService
            // 
            this.cbAttachToService.AutoSize = true;
            this.cbAttachToService.Location = new System.Drawing.Point(15, 83);
            this.cbAttachToService.Name = "cbAttachToService";
            this.cbAttachToService.Size = new System.Drawing.Size(158, 17);
            this.cbAttachToService.TabIndex = 32;
            this.cbAttachToService.Text = "Attach to a service process:";
            this.cbAttachToService.UseVisualStyleBackColor = true;
            this.cbAttachToService.CheckedChanged += new System.EventHandler(this.preChangeUpdateUI);
            // 
            // cbRunAs
            // 
            this.cbRunAs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbRunAs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbRunAs.FormattingEnabled = true;
            this.cbRunAs.Items.AddRange(new object[] {
            "Automatically using \'run-as\' command (recommended)",
            "Manually from the app (workaround for \'run-as\' problems)"});
            this.cbRunAs.Location = new System.Drawing.Point(177, 55);
            this.cbRunAs.Name = "cbRunAs";
            this.cbRunAs.Size = new System.Drawing.Size(272, 21);
            this.cbRunAs.TabIndex = 31;
            this.cbRunAs.SelectedIndexChanged += new System.EventHandler(this.preChangeWithRunAsSanityCheck);
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(15, 58);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(82, 13);
            this.label15.TabIndex = 0;
            this.label15.Text = "Start gdbserver:";
            // 
            // gbsExe
            // 
            this.gbsExe.Controls.Add(this.cbStartMode);
            this.gbsExe.Controls.Add(this.cbRunAsRoot);
            this.gbsExe.Controls.Add(this.cbLaunchAsPackage);
            this.gbsExe.Controls.Add(this.eeExeEnvironment);
            this.gbsExe.Controls.Add(this.label9);
            this.gbsExe.Controls.Add(this.txtExePackage);
            this.gbsExe.Controls.Add(this.txtExeArgs);
            this.gbsExe.Controls.Add(this.fsExeWorkingDir);
            this.gbsExe.Controls.Add(this.fsExeDeployDir);
            this.gbsExe.Controls.Add(this.label8);
            this.gbsExe.Controls.Add(this.label6);
            this.gbsExe.Controls.Add(this.label10);
            this.gbsExe.Controls.Add(this.label1);
            this.gbsExe.Dock = System.Windows.Forms.DockStyle.Top;
            this.gbsExe.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
            this.gbsExe.GroupBoxBackColor = System.Drawing.SystemColors.Control;
            this.gbsExe.Location = new System.Drawing.Point(0, 570);
            this.gbsExe.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
            this.gbsExe.Name = "gbsExe";
            this.gbsExe.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
            this.gbsExe.Size = new System.Drawing.Size(455, 225);
            this.gbsExe.TabIndex = 5;
            this.gbsExe.TabStop = false;
            this.gbsExe.Text = "Executable debugging settings";
            // 
            // cbStartMode
            // 
            this.cbStartMode.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.cbStartMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbStartMode.FormattingEnabled = true;
            this.cbStartMode.Items.AddRange(new object[] {
            "Launch new instance",
            "Automatically attach to existing instance",
            "Attach to process manually"});
            this.cbStartMode.Location = new System.Drawing.Point(180, 26);
            this.cbStartMode.Name = "cbStartMode";
            this.cbStartMode.Size = new System.Drawing.Size(269, 21);
            this.cbStartMode.TabIndex = 60;
            this.cbStartMode.SelectedIndexChanged += new System.EventHandler(this.cbStartMode_SelectedIndexChanged);
            // 
            // cbRunAsRoot
            // 
            this.cbRunAsRoot.AutoSize = true;
            this.cbRunAsRoot.Location = new System.Drawing.Point(12, 199);
            this.cbRunAsRoot.Name = "cbRunAsRoot";
            this.cbRunAsRoot.Size = new System.Drawing.Size(131, 17);
            this.cbRunAsRoot.TabIndex = 67;
            this.cbRunAsRoot.Text = "Run gdbserver as root";
            this.cbRunAsRoot.UseVisualStyleBackColor = true;
            this.cbRunAsRoot.CheckedChanged += new System.EventHandler(this.preChange);
            // 
            // cbLaunchAsPackage
            // 
            this.cbLaunchAsPackage.AutoSize = true;
            this.cbLaunchAsPackage.Location = new System.Drawing.Point(12, 171);
            this.cbLaunchAsPackage.Name = "cbLaunchAsPackage";
            this.cbLaunchAsPackage.Size = new System.Drawing.Size(124, 17);
            this.cbLaunchAsPackage.TabIndex = 65;
            this.cbLaunchAsPackage.Text = "Launch as package:";
            this.cbLaunchAsPackage.UseVisualStyleBackColor = true;
            this.cbLaunchAsPackage.CheckedChanged += new System.EventHandler(this.cbLaunchAsPackage_CheckedChanged);
            // 
            // eeExeEnvironment
            // 
            this.eeExeEnvironment.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.eeExeEnvironment.ListType = ListEditorControl.EditorKind.VariableList;
            this.eeExeEnvironment.Location = new System.Drawing.Point(180, 137);
            this.eeExeEnvironment.MinimumSize = new System.Drawing.Size(150, 20);
            this.eeExeEnvironment.ControlName = "eeExeEnvironment";
            this.eeExeEnvironment.Separator = "|";
            this.eeExeEnvironment.Size = new System.Drawing.Size(269, 24);
            this.eeExeEnvironment.TabIndex = 64;
            this.eeExeEnvironment.ValueChanged += new System.EventHandler(this.preChange);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(12, 142);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(162, 13);
            this.label9.TabIndex = 10;
            this.label9.Text = "Additional environment variables:";
            // 
            // txtExePackage
            // 
            this.txtExePackage.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtExePackage.Enabled = false;
            this.txtExePackage.Location = new System.Drawing.Point(180, 169);
            this.txtExePackage.Name = "txtExePackage";
            this.txtExePackage.Size = new System.Drawing.Size(269, 20);
            this.txtExePackage.TabIndex = 66;
            this.txtExePackage.TextChanged += new System.EventHandler(this.preChange);
            // 
            // txtExeArgs
            // 
            this.txtExeArgs.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.txtExeArgs.Location = new System.Drawing.Point(180, 82);
            this.txtExeArgs.Name = "txtExeArgs";
            this.txtExeArgs.Size = new System.Drawing.Size(269, 20);
            this.txtExeArgs.TabIndex = 62;
            this.txtExeArgs.TextChanged += new System.EventHandler(this.preChange);
            // 
            // fsExeWorkingDir
            // 
            this.fsExeWorkingDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.fsExeWorkingDir.KeepForwardSlashes = false;
            this.fsExeWorkingDir.Location = new System.Drawing.Point(180, 108);
            this.fsExeWorkingDir.MinimumSize = new System.Drawing.Size(100, 20);
            this.fsExeWorkingDir.ControlName = "fsExeWorkingDir";
            this.fsExeWorkingDir.OpenFileFilter = null;
            this.fsExeWorkingDir.Size = new System.Drawing.Size(269, 23);
            this.fsExeWorkingDir.TabIndex = 63;
            this.fsExeWorkingDir.SelectionChanged += new System.EventHandler(this.preChange);
            // 
            // fsExeDeployDir
            // 
            this.fsExeDeployDir.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.fsExeDeployDir.KeepForwardSlashes = false;
            this.fsExeDeployDir.Location = new System.Drawing.Point(180, 53);
            this.fsExeDeployDir.MinimumSize = new System.Drawing.Size(100, 20);
            this.fsExeDeployDir.ControlName = "fsExeDeployDir";
            this.fsExeDeployDir.OpenFileFilter = null;
            this.fsExeDeployDir.Size = new System.Drawing.Size(269, 23);
            this.fsExeDeployDir.TabIndex = 61;
            this.fsExeDeployDir.SelectionChanged += new System.EventHandler(this.preChange);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(12, 114);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(93, 13);
            this.label8.TabIndex = 0;
            this.label8.Text = "Working directory:";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 85);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(128, 13);
            this.label6.TabIndex = 0;
            this.label6.Text = "Command-line arguments:";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(12, 34);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(114, 13);
            this.label10.TabIndex = 0;
            this.label10.Text = "Debugging start mode:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 59);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(110, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Deploy executable to:";
            // 
            // AndroidDebugPropertyPage
            // 
            this.Controls.Add(this.gbsLogCat);
            this.Controls.Add(this.gbsExe);
            this.Controls.Add(this.gbsApp);
            this.Controls.Add(this.gbsDebug);
            this.Controls.Add(this.gbsAndroidDevice);
            this.MinimumSize = new System.Drawing.Size(455, 745);
            this.Name = "AndroidDebugPropertyPage";
            this.Size = new System.Drawing.Size(455, 745);
            this.gbsLogCat.ResumeLayout(false);
            this.gbsLogCat.PerformLayout();
            this.gbsAndroidDevice.ResumeLayout(false);
            this.gbsAndroidDevice.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numDelay)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numTimeout)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numLocalPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numRemotePort)).EndInit();
            this.gbsDebug.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.pnlGDBSettings.ResumeLayout(false);
            this.pnlGDBSettings.PerformLayout();
            this.panel3.ResumeLayout(false);
            this.panel3.PerformLayout();
            this.gbsApp.ResumeLayout(false);
            this.gbsApp.PerformLayout();
            this.gbsExe.ResumeLayout(false);
            this.gbsExe.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

    }

    #endregion

    /// <summary>
    /// Supplies the page to the settings dialog, with the title, icon and order value shown below.
    /// </summary>
    internal class DebugPropertyPageProvider : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
    {
        public int SortOrder => 3145728;
        public System.Drawing.Image Icon => VisualGDB.Properties.Resources.android_debug_32;
        public string Title => "Debug settings";
        /// <summary>
        /// TryUpdateProjectContext is called before the page is returned, so the activity list and
        /// the visible group are set before settings are imported; its return value is not checked.
        /// </summary>
        public IPropertyPage CreatePropertyPage(ProjectContext3 project, ComponentPair currSettings)
        {
            var ret = new AndroidDebugPropertyPage();
            ret.TryUpdateProjectContext(project, currSettings);
            return ret;
        }
    }
}
