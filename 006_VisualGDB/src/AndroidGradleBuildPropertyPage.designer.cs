using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;

internal class AndroidGradleBuildPropertyPage : SettingsPage, IPropertyPage
{
    private global::System.ComponentModel.IContainer components = null;
    private ProjectContext3 _Context;

    AutoSizeKind IPropertyPage.AutoSizeMode
    {
        get { return AutoSizeKind.GrowOnly; }
    }

    public AndroidGradleBuildPropertyPage()
    {
        InitializeComponent();
        AndroidPlatformList platformList = new AndroidPlatformList();
        Dictionary<string, bool> addedPlatforms = new Dictionary<string, bool>();
        foreach (VisualGDB.Android.AndroidPlatformInfo platform in platformList.Platforms)
        {
            if (!addedPlatforms.ContainsKey(platform.NDKDirectoryName))
            {
                cbNdkPlatform.Items.Add(platform.NDKDirectoryName);
                addedPlatforms[platform.NDKDirectoryName] = true;
            }
        }
    }

    public System.Windows.Forms.Control Control
    {
        get { return this; }
    }

    public void ImportSettings(object settings, object state)
    {
        AndroidGradleBuildSubsystemSettings gradleSettings = GetGradleSettings(settings);
        string platform = gradleSettings.AndroidPlatform;
        if (string.IsNullOrEmpty(platform))
            platform = "android-8";

        cbNdkPlatform.SelectedIndex = -1;
        cbNdkPlatform.Text = platform;
        chbCygwin.Checked = !string.IsNullOrEmpty(gradleSettings.CygwinPath);
        fsCygwinDir.Text = gradleSettings.CygwinPath;
        txtBuildArgs.Text = gradleSettings.AdditionalBuildArguments;
        if (string.IsNullOrEmpty(gradleSettings.GradleFlavorOverride))
            cbCustomFlavor.Checked = false;
        else
        {
            cbCustomFlavor.Checked = true;
            txtGradleFlavor.Text = gradleSettings.GradleFlavorOverride;
        }

        rbDebug.Checked = gradleSettings.IsDebugConfiguration;
        rbRelease.Checked = !gradleSettings.IsDebugConfiguration;
        chbNoNotEditManifest.Checked = gradleSettings.DoNotEditAndroidManifest;
        cbCopyGDBServer.Checked = gradleSettings.CopyGDBServerBinaries;
        txtGradleModule.Text = gradleSettings.AppSubdirectory;
        txtGradleArgs.Text = gradleSettings.AdditionalGradleArguments;
    }

    private AndroidGradleBuildSubsystemSettings GetGradleSettings(object settings)
    {
        if (_Context.IsVisualGdbProject)
        {
            CMakeBuildSubsystemSettings.AndroidSettings androidSettings = TypedCast.Cast<CMakeBuildSubsystemSettings>(settings).ProjectModeSettings?.AndroidExtension;
            if (androidSettings == null)
                throw new Exception("Missing Gradle settings object");
            return androidSettings;
        }

        return TypedCast.Cast<AndroidGradleBuildSubsystemSettings>(settings);
    }

    public void ExportSettings(object settings, IProjectServiceHost host)
    {
        AndroidGradleBuildSubsystemSettings gradleSettings = GetGradleSettings(settings);
        gradleSettings.AppSubdirectory = txtGradleModule.Text;
        gradleSettings.AdditionalGradleArguments = txtGradleArgs.Text;
        gradleSettings.DoNotEditAndroidManifest = chbNoNotEditManifest.Checked;
        gradleSettings.IsDebugConfiguration = rbDebug.Checked;
        gradleSettings.AdditionalBuildArguments = txtBuildArgs.Text;
        gradleSettings.GradleFlavorOverride = cbCustomFlavor.Checked ? txtGradleFlavor.Text : null;
        gradleSettings.CopyGDBServerBinaries = cbCopyGDBServer.Checked;
        if (chbCygwin.Checked)
        {
            string bashPath = Path.Combine(fsCygwinDir.Text, "bash.exe");
            if (!File.Exists(((ProjectContext4)_Context).CommandTransformer.TranslatePath(bashPath)))
                throw new Exception("Invalid cygwin path - could not find " + bashPath);
            gradleSettings.CygwinPath = fsCygwinDir.Text;
        }
        else
            gradleSettings.CygwinPath = null;

        gradleSettings.AndroidPlatform = cbNdkPlatform.Text;
    }

    public event SettingsChangedHandler SettingsChanged;

    public bool TryUpdateProjectContext(ProjectContext3 context, ComponentPair tree)
    {
        _Context = context;
        return true;
    }

    private void btnConfigAndroidTools_Click(object sender, EventArgs e)
    {
        new AndroidToolsConfigurator().ShowModal();
    }

    private void chbCygwin_CheckedChanged(object sender, EventArgs e)
    {
        fsCygwinDir.Enabled = chbCygwin.Checked;
        OnSettingsChanged(sender, e);
    }

    private void OnSettingsChanged(object sender, EventArgs e)
    {
        if (SettingsChanged != null)
            SettingsChanged(this, ProjectOptionFlags.None);
    }

    private void cbCustomImage_CheckedChanged(object sender, EventArgs e)
    {
        txtGradleFlavor.Enabled = cbCustomFlavor.Checked;
        OnSettingsChanged(sender, e);
    }

    internal class AndroidGradleBuildPageProvider : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
    {
        public int SortOrder
        {
            get { return 2097152; }
        }

        public System.Drawing.Image Icon
        {
            get { return global::VisualGDB.Properties.Resources.android_build_32; }
        }

        public string Title
        {
            get { return "Build settings"; }
        }

        public IPropertyPage CreatePropertyPage(ProjectContext3 properties, ComponentPair tree)
        {
            var rv = new AndroidGradleBuildPropertyPage();
            rv.TryUpdateProjectContext(properties, tree);
            return rv;
        }
    }

    override protected void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AndroidGradleBuildPropertyPage));
        this.gbsTarget = new SettingsGroupBox2();
        this.cbNdkPlatform = new System.Windows.Forms.ComboBox();
        this.label1 = new System.Windows.Forms.Label();
        this.btnConfigAndroidTools = new System.Windows.Forms.Button();
        this.gbsBuild = new SettingsGroupBox2();
        this.rbRelease = new System.Windows.Forms.RadioButton();
        this.rbDebug = new System.Windows.Forms.RadioButton();
        this.chbNoNotEditManifest = new System.Windows.Forms.CheckBox();
        this.fsCygwinDir = new PathTextBox();
        this.chbCygwin = new System.Windows.Forms.CheckBox();
        this.label9 = new System.Windows.Forms.Label();
        this.txtBuildArgs = new System.Windows.Forms.TextBox();
        this.settingsGroupBox1 = new SettingsGroupBox2();
        this.cbCustomFlavor = new System.Windows.Forms.CheckBox();
        this.txtGradleFlavor = new System.Windows.Forms.TextBox();
        this.txtGradleArgs = new System.Windows.Forms.TextBox();
        this.label3 = new System.Windows.Forms.Label();
        this.txtGradleModule = new System.Windows.Forms.TextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.cbCopyGDBServer = new System.Windows.Forms.CheckBox();
        this.gbsTarget.SuspendLayout();
        this.gbsBuild.SuspendLayout();
        this.settingsGroupBox1.SuspendLayout();
        this.SuspendLayout();
        // 
        // gbsTarget
        // 
        this.gbsTarget.Controls.Add(this.cbNdkPlatform);
        this.gbsTarget.Controls.Add(this.label1);
        this.gbsTarget.Controls.Add(this.btnConfigAndroidTools);
        this.gbsTarget.Dock = System.Windows.Forms.DockStyle.Top;
        this.gbsTarget.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.gbsTarget.GroupBoxBackColor = System.Drawing.SystemColors.Control;
        this.gbsTarget.Location = new System.Drawing.Point(0, 0);
        this.gbsTarget.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.gbsTarget.MinimumSize = new System.Drawing.Size(0, 70);
        this.gbsTarget.Name = "gbsTarget";
        this.gbsTarget.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.gbsTarget.Size = new System.Drawing.Size(592, 81);
        this.gbsTarget.TabIndex = 4;
        this.gbsTarget.TabStop = false;
        this.gbsTarget.Text = "Target";
        // 
        // cbNdkPlatform
        // 
        this.cbNdkPlatform.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        this.cbNdkPlatform.FormattingEnabled = true;
        this.cbNdkPlatform.Location = new System.Drawing.Point(178, 24);
        this.cbNdkPlatform.Name = "cbNdkPlatform";
        this.cbNdkPlatform.Size = new System.Drawing.Size(408, 21);
        this.cbNdkPlatform.TabIndex = 1;
        this.cbNdkPlatform.SelectedIndexChanged += new System.EventHandler(this.OnSettingsChanged);
        this.cbNdkPlatform.TextUpdate += new System.EventHandler(this.OnSettingsChanged);
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(15, 27);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(158, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Targeted Android NDK platform:";
        // 
        // btnConfigAndroidTools
        // 
        this.btnConfigAndroidTools.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        this.btnConfigAndroidTools.Image = ((System.Drawing.Image)(resources.GetObject("btnConfigAndroidTools.Image")));
        this.btnConfigAndroidTools.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnConfigAndroidTools.Location = new System.Drawing.Point(15, 52);
        this.btnConfigAndroidTools.Name = "btnConfigAndroidTools";
        this.btnConfigAndroidTools.Size = new System.Drawing.Size(571, 23);
        this.btnConfigAndroidTools.TabIndex = 2;
        this.btnConfigAndroidTools.Text = "Configure Android Tools...";
        this.btnConfigAndroidTools.UseVisualStyleBackColor = true;
        this.btnConfigAndroidTools.Click += new System.EventHandler(this.btnConfigAndroidTools_Click);
        // 
        // gbsBuild
        // 
        this.gbsBuild.Controls.Add(this.rbRelease);
        this.gbsBuild.Controls.Add(this.rbDebug);
        this.gbsBuild.Controls.Add(this.cbCopyGDBServer);
        this.gbsBuild.Controls.Add(this.chbNoNotEditManifest);
        this.gbsBuild.Controls.Add(this.fsCygwinDir);
        this.gbsBuild.Controls.Add(this.chbCygwin);
        this.gbsBuild.Controls.Add(this.label9);
        this.gbsBuild.Controls.Add(this.txtBuildArgs);
        this.gbsBuild.Dock = System.Windows.Forms.DockStyle.Top;
        this.gbsBuild.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.gbsBuild.GroupBoxBackColor = System.Drawing.SystemColors.Control;
        this.gbsBuild.Location = new System.Drawing.Point(0, 81);
        this.gbsBuild.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.gbsBuild.Name = "gbsBuild";
        this.gbsBuild.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.gbsBuild.Size = new System.Drawing.Size(592, 183);
        this.gbsBuild.TabIndex = 5;
        this.gbsBuild.TabStop = false;
        this.gbsBuild.Text = "Build";
        // 
        // rbRelease
        // 
        this.rbRelease.AutoSize = true;
        this.rbRelease.Location = new System.Drawing.Point(15, 51);
        this.rbRelease.Name = "rbRelease";
        this.rbRelease.Size = new System.Drawing.Size(125, 17);
        this.rbRelease.TabIndex = 11;
        this.rbRelease.TabStop = true;
        this.rbRelease.Text = "Build \"release\" target";
        this.rbRelease.UseVisualStyleBackColor = true;
        this.rbRelease.CheckedChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // rbDebug
        // 
        this.rbDebug.AutoSize = true;
        this.rbDebug.Location = new System.Drawing.Point(15, 28);
        this.rbDebug.Name = "rbDebug";
        this.rbDebug.Size = new System.Drawing.Size(121, 17);
        this.rbDebug.TabIndex = 10;
        this.rbDebug.TabStop = true;
        this.rbDebug.Text = "Build \"debug\" target";
        this.rbDebug.UseVisualStyleBackColor = true;
        this.rbDebug.CheckedChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // chbNoNotEditManifest
        // 
        this.chbNoNotEditManifest.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        this.chbNoNotEditManifest.Location = new System.Drawing.Point(12, 130);
        this.chbNoNotEditManifest.Name = "chbNoNotEditManifest";
        this.chbNoNotEditManifest.Size = new System.Drawing.Size(571, 21);
        this.chbNoNotEditManifest.TabIndex = 15;
        this.chbNoNotEditManifest.Text = "Do not edit AndroidManifest.xml, warn in case of problems instead";
        this.chbNoNotEditManifest.UseVisualStyleBackColor = true;
        this.chbNoNotEditManifest.CheckedChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // fsCygwinDir
        // 
        this.fsCygwinDir.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        ((FileSelectorBase)this.fsCygwinDir).AutoResolvePaths = false;
        this.fsCygwinDir.Enabled = false;
        this.fsCygwinDir.Filter = "Cygwin bash (bash.exe)|bash.exe";
        this.fsCygwinDir.Location = new System.Drawing.Point(231, 101);
        this.fsCygwinDir.MinimumSize = new System.Drawing.Size(30, 20);
        this.fsCygwinDir.ControlName = "fsCygwinDir";
        this.fsCygwinDir.DefaultPath = null;
        this.fsCygwinDir.Size = new System.Drawing.Size(352, 23);
        this.fsCygwinDir.TabIndex = 14;
        this.fsCygwinDir.PathChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // chbCygwin
        // 
        this.chbCygwin.AutoSize = true;
        this.chbCygwin.Location = new System.Drawing.Point(12, 104);
        this.chbCygwin.Name = "chbCygwin";
        this.chbCygwin.Size = new System.Drawing.Size(213, 17);
        this.chbCygwin.TabIndex = 13;
        this.chbCygwin.Text = "Build project using cygwin binaries from:";
        this.chbCygwin.UseVisualStyleBackColor = true;
        this.chbCygwin.CheckedChanged += new System.EventHandler(this.chbCygwin_CheckedChanged);
        // 
        // label9
        // 
        this.label9.AutoSize = true;
        this.label9.Location = new System.Drawing.Point(12, 81);
        this.label9.Name = "label9";
        this.label9.Size = new System.Drawing.Size(166, 13);
        this.label9.TabIndex = 0;
        this.label9.Text = "Additional arguments to ndk-build:";
        // 
        // txtBuildArgs
        // 
        this.txtBuildArgs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        this.txtBuildArgs.Location = new System.Drawing.Point(210, 78);
        this.txtBuildArgs.Name = "txtBuildArgs";
        this.txtBuildArgs.Size = new System.Drawing.Size(373, 20);
        this.txtBuildArgs.TabIndex = 12;
        this.txtBuildArgs.TextChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // settingsGroupBox1
        // 
        this.settingsGroupBox1.Controls.Add(this.cbCustomFlavor);
        this.settingsGroupBox1.Controls.Add(this.txtGradleFlavor);
        this.settingsGroupBox1.Controls.Add(this.txtGradleArgs);
        this.settingsGroupBox1.Controls.Add(this.label3);
        this.settingsGroupBox1.Controls.Add(this.txtGradleModule);
        this.settingsGroupBox1.Controls.Add(this.label2);
        this.settingsGroupBox1.Dock = System.Windows.Forms.DockStyle.Top;
        this.settingsGroupBox1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.settingsGroupBox1.GroupBoxBackColor = System.Drawing.SystemColors.Control;
        this.settingsGroupBox1.Location = new System.Drawing.Point(0, 264);
        this.settingsGroupBox1.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.settingsGroupBox1.Name = "settingsGroupBox1";
        this.settingsGroupBox1.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.settingsGroupBox1.Size = new System.Drawing.Size(592, 119);
        this.settingsGroupBox1.TabIndex = 6;
        this.settingsGroupBox1.TabStop = false;
        this.settingsGroupBox1.Text = "Gradle";
        // 
        // cbCustomFlavor
        // 
        this.cbCustomFlavor.AutoSize = true;
        this.cbCustomFlavor.Location = new System.Drawing.Point(18, 58);
        this.cbCustomFlavor.Name = "cbCustomFlavor";
        this.cbCustomFlavor.Size = new System.Drawing.Size(93, 17);
        this.cbCustomFlavor.TabIndex = 21;
        this.cbCustomFlavor.Text = "Custom flavor:";
        this.cbCustomFlavor.UseVisualStyleBackColor = true;
        this.cbCustomFlavor.CheckedChanged += new System.EventHandler(this.cbCustomImage_CheckedChanged);
        // 
        // txtGradleFlavor
        // 
        this.txtGradleFlavor.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        this.txtGradleFlavor.Enabled = false;
        this.txtGradleFlavor.Location = new System.Drawing.Point(163, 58);
        this.txtGradleFlavor.Name = "txtGradleFlavor";
        this.txtGradleFlavor.Size = new System.Drawing.Size(423, 20);
        this.txtGradleFlavor.TabIndex = 22;
        this.txtGradleFlavor.TextChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // txtGradleArgs
        // 
        this.txtGradleArgs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        this.txtGradleArgs.Location = new System.Drawing.Point(163, 84);
        this.txtGradleArgs.Name = "txtGradleArgs";
        this.txtGradleArgs.Size = new System.Drawing.Size(423, 20);
        this.txtGradleArgs.TabIndex = 20;
        this.txtGradleArgs.TextChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(15, 87);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(142, 13);
        this.label3.TabIndex = 0;
        this.label3.Text = "Additional Gradle arguments:";
        // 
        // txtGradleModule
        // 
        this.txtGradleModule.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        this.txtGradleModule.Location = new System.Drawing.Point(163, 28);
        this.txtGradleModule.Name = "txtGradleModule";
        this.txtGradleModule.Size = new System.Drawing.Size(423, 20);
        this.txtGradleModule.TabIndex = 20;
        this.txtGradleModule.TextChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(15, 31);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(99, 13);
        this.label2.TabIndex = 0;
        this.label2.Text = "Main module name:";
        // 
        // cbCopyGDBServer
        // 
        this.cbCopyGDBServer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
        this.cbCopyGDBServer.Location = new System.Drawing.Point(12, 153);
        this.cbCopyGDBServer.Name = "cbCopyGDBServer";
        this.cbCopyGDBServer.Size = new System.Drawing.Size(571, 21);
        this.cbCopyGDBServer.TabIndex = 15;
        this.cbCopyGDBServer.Text = "Copy gdbserver inside the APK file";
        this.cbCopyGDBServer.UseVisualStyleBackColor = true;
        this.cbCopyGDBServer.CheckedChanged += new System.EventHandler(this.OnSettingsChanged);
        // 
        // AndroidGradleBuildPropertyPage
        // 
        this.Controls.Add(this.settingsGroupBox1);
        this.Controls.Add(this.gbsBuild);
        this.Controls.Add(this.gbsTarget);
        this.Name = "AndroidGradleBuildPropertyPage";
        this.Size = new System.Drawing.Size(592, 396);
        this.gbsTarget.ResumeLayout(false);
        this.gbsTarget.PerformLayout();
        this.gbsBuild.ResumeLayout(false);
        this.gbsBuild.PerformLayout();
        this.settingsGroupBox1.ResumeLayout(false);
        this.settingsGroupBox1.PerformLayout();
        this.ResumeLayout(false);

    }

    private SettingsGroupBox2 gbsTarget;
    private System.Windows.Forms.ComboBox cbNdkPlatform;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Button btnConfigAndroidTools;
    private SettingsGroupBox2 gbsBuild;
    private PathTextBox fsCygwinDir;
    private System.Windows.Forms.CheckBox chbCygwin;
    private System.Windows.Forms.Label label9;
    private System.Windows.Forms.TextBox txtBuildArgs;
    private System.Windows.Forms.RadioButton rbRelease;
    private System.Windows.Forms.RadioButton rbDebug;
    private System.Windows.Forms.CheckBox chbNoNotEditManifest;
    private SettingsGroupBox2 settingsGroupBox1;
    private System.Windows.Forms.TextBox txtGradleFlavor;
    private System.Windows.Forms.TextBox txtGradleArgs;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.TextBox txtGradleModule;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.CheckBox cbCustomFlavor;
    private System.Windows.Forms.CheckBox cbCopyGDBServer;
}
