/*
 * Shows a dialog where the user picks an APK file, a startup activity, a shared library directory
 * and debug options, either loaded from saved presets or typed in, and hands them back as a preset
 * object. Choosing an APK path starts a worker thread that reads the package and its manifest,
 * then posts the result to the UI thread, which fills the activity list and may guess the library
 * directory. Selecting a preset copies its fields into the controls; quickDebugPreset is set only
 * while the APK path is assigned, so the background read can reapply that preset's activity. The
 * Debug button checks the inputs against the package's native libraries before closing with OK.
 * Two small controls follow: a combo box that restores its text when shown again, and a text box
 * that shows a cue text through a window message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;


using VisualGDB.Add_In;

public class SettingsDialog : BaseForm2
	{
		/// <summary>
		/// Package data from the last completed background read; btnDebug_Click refuses to continue
		/// while it is null and checks native libraries against it.
		/// </summary>
		ApkInfoReader currentPackageInfo;
		/// <summary>
		/// Extra GDB commands taken from the selected preset and passed on through CurrentPreset;
		/// ResetControls sets it back to its default.
		/// </summary>
		GDBStartup clientGdbConfiguration;

		private System.ComponentModel.IContainer components;
	    private Button btnCancel;
	    private Button btnDebug;
	    private Label lblHeading;
	    private Label lblProgram;
	    private PathTextBox fsAPKFile;
	    private Label label1;
	    private ComboBox cbStartupActivity;
	    private Label lblWorkingDirectory;
	    private FolderSelector fsDirectory;
	    private CheckBox cbDebugStartup;
	    private Label lblBreakOnStartupExplanation;
	    private CheckBox chbSave;
	    private TextBox txtPresetName;
	    protected Button DeletePresetButton;
	    private ComboBox cbPresets;
	    private Label lblPreset;
	    private CheckBox cbDisableSourceListing;
	    private CheckBox cbSkipDeploying;
	    /// <summary>
	    /// Index of the last accepted preset list entry, used to undo a cancelled switch to the
	    /// new-preset entry and to skip the prompt when that entry is picked again.
	    /// </summary>
	    protected int LastPresetIndex;
	    private PictureBox picQuick;
	    private Label label16;
	    private ComboBox cbGDBToolchain;
	    private Label lblAMStartParameters;
	    private TextBox txtAMStartParameters;
	    private ComboBox cbLinkerWorkaroundMode;
	    private Label label12;
	    private CheckBox cbRunAsWorkaround;

	    public SettingsDialog()
	        {
	            InitializeComponent();

	            HostHelpers.AppServices.ProjectRegistry?.OnSessionEnded();

	            string aaptPath = AndroidSdkTools.AaptPath;
	            // The constructor throws when the packaging tool is missing, so whoever creates
	            // the dialog must expect an exception here.
	            if(!File.Exists(aaptPath))
	            {
	                throw new Exception("Cannot locate aapt.exe in " + HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath + "!");
	            }
	            // Kept so each background read can pass it to ApkInfoReader.
	            this.androidSDKToolsPath = aaptPath;

	            foreach (AndroidQuickDebugPreset preset in AndroidQuickDebugPreset.Manager.LoadAll())
	                cbPresets.Items.Add(preset);
	            // The '< New >' entry is a plain string placed after all presets, so it is the
	            // only item that is not a preset; the selection handlers tell them apart with an
	            // 'as' cast.
	            cbPresets.Items.Add("< New >");

	            UpdateToolchainList();

	            // Items always holds at least '< New >'. When that is item 0, the selection
	            // handler returns early because LastPresetIndex starts at 0, so ResetControls
	            // below does the clearing instead.
	            if (cbPresets.Items.Count > 0)
	                cbPresets.SelectedIndex = 0;
	            if(!(cbPresets.SelectedItem is AndroidQuickDebugPreset))
	                ResetControls();
	        }

	    private void UpdateToolchainList()
	    {
	        ToolchainRegistry version = new ToolchainRegistry(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath);
	        foreach (string toolchain in version.ToolchainDirectories)
	        {
	            string toolchainName = Path.GetFileName(toolchain);
	            // Names are appended after the '(detect automatically)' entry that
	            // InitializeComponent adds, so the list is never empty and index 0 stays the
	            // automatic choice.
	            cbGDBToolchain.Items.Add(toolchainName);
	        }

	        if (cbGDBToolchain.Items.Count > 0)
	            cbGDBToolchain.SelectedIndex = 0;
	    }

	    string androidSDKToolsPath;
        
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

	    /// <summary>
	    /// Non-null only while cbPresets_SelectedIndexChanged assigns the APK path, so the
	    /// PathChanged handler fired by that assignment can hand the preset to the background read;
	    /// other path changes pass null.
	    /// </summary>
	    AndroidQuickDebugPreset quickDebugPreset;

        private void fsAPKFile_OnContentsSelected(object sender, EventArgs e)
	    {
	        try
	        {
	            string filename = fsAPKFile.Text;
	            // Captured now because the field is set back to null as soon as the text
	            // assignment returns, long before the thread finishes.
	            AndroidQuickDebugPreset presetToApply = quickDebugPreset;

	            // The old activity list is cleared at once so it does not linger while the new
	            // package loads; if the file does not exist nothing is read and the list stays
	            // empty.
	            cbStartupActivity.Items.Clear();
	            cbStartupActivity.Text = "";
	            if (File.Exists(filename))
	                new Thread(() => GetPackageInfoFile(filename, presetToApply)).Start();
	        }
	        catch (Exception exc)
	        {
	            MessageDialogs.HandleException(exc);
	        }
	    }


	    /// <summary>
	    /// Runs on a worker thread. Both parsing steps happen here, and the results reach the
	    /// controls only through BeginInvoke, which queues OnPackageInfoReceived on the UI thread.
	    /// </summary>
	    void GetPackageInfoFile(string filename, AndroidQuickDebugPreset presetToApply)
	    {
	        try
	        {
	            ApkInfoReader info = new ApkInfoReader(filename, androidSDKToolsPath);
	            AndroidManifest manifest = new AndroidManifest(info.Manifest, false);
	            
	            BeginInvoke(new ThreadStart(delegate { OnPackageInfoReceived(filename, info, manifest, presetToApply); }));
	        }
	        catch (Exception exc)
	        {
	            // Errors are also reported on the UI thread; if BeginInvoke itself throws, for
	            // example because the form's handle is gone, that exception is ignored.
	            try
	            {
	                BeginInvoke(new ThreadStart(() => { MessageDialogs.HandleException(exc); }));
	            }
	            catch
	            {
	            }
	        }
	    }

	    void OnPackageInfoReceived(string filename, ApkInfoReader info, AndroidManifest manifest, AndroidQuickDebugPreset presetToApply)
	    {
	        // Stored before the list is filled, so btnDebug_Click sees the newest package even if
	        // a later step throws.
	        currentPackageInfo = info;

	        try
	        {
	            cbStartupActivity.Items.Clear();
	            foreach (string activity in manifest.ActivityNames)
	                cbStartupActivity.Items.Add(activity);

	            // With a preset, its activity and library directory are used; otherwise the
	            // manifest's launcher activity is selected and a directory is guessed.
	            if (presetToApply != null)
	            {
	                cbStartupActivity.SelectedItem = presetToApply.StartupActivity;
	                fsDirectory.Text = presetToApply.LibraryDirectory;
	            }
	            else
	            {
	                cbStartupActivity.SelectedItem = manifest.LauncherActivity;
	                                               
	                // Walks upward from the APK's folder and takes the first ancestor that has
	                // obj\local, else libs, in that order at each level. Example: for
	                // C:\p\bin\app.apk it tests C:\p\bin, then C:\p, then C:\; if C:\p\obj\local
	                // exists the result is that path. At the root GetDirectoryName returns null
	                // and the field is left unchanged.
	                string tryDirectory = filename;
	                while(true)
	                {
	                    string parentDir = Path.GetDirectoryName(tryDirectory);
	                    if (string.IsNullOrEmpty(parentDir) || parentDir == tryDirectory)
	                        break;
	                    if (Directory.Exists(parentDir + "\\obj\\local"))
	                    {
	                        fsDirectory.Text = parentDir + "\\obj\\local";
	                        break;
	                    }
	                    if (Directory.Exists(parentDir + "\\libs"))
	                    {
	                        fsDirectory.Text = parentDir + "\\libs";
	                        break;
	                    }
	                    tryDirectory = parentDir;
	                }
	            }
	        }
	        catch
	        {
	        }
	    }

	    /// <summary>
	    /// Checks run in order and stop at the first failure, leaving the dialog open; setting
	    /// DialogResult to OK at the end is what closes the modal form.
	    /// </summary>
	    private void btnDebug_Click(object sender, EventArgs e)
	    {
	        if (fsAPKFile.Text == "")
	        {
	            MessageDialogs.ShowError("Please specify an APK file to debug.");
	            return;
	        }

	        if (cbStartupActivity.Text == "")
	        {
	            MessageDialogs.ShowError("Please select a startup activity.");
	            return;
	        }

	        // SharedLibraryDirectory is trimmed, so a value of only spaces counts as empty.
	        if (SharedLibraryDirectory == "")
	        {
	            MessageDialogs.ShowError("Please select a directory with shared libraries.");
	            return;
	        }


	        if (chbSave.Checked && txtPresetName.Text == "")
	        {
	            MessageDialogs.ShowError("Please specify a valid template name.");
	            return;
	        }

	        // Stays null until a background read has succeeded, so pressing Debug right after
	        // choosing an APK can end here.
	        if (currentPackageInfo == null)
	        {
	            MessageDialogs.ShowError("Cannot parse the APK file. Please contact support.");
	            return;
	        }

	        try
	        {
	            string libraryDirectory = SharedLibraryDirectory;
	            List<string> problems = new List<string>();
	            // Each ABI in the package needs a subfolder of that name in the library directory
	            // that holds every shared library listed for it. A missing subfolder skips the
	            // other checks for that ABI. Example: ABI armeabi-v7a with libfoo.so needs
	            // <dir>\armeabi-v7a\libfoo.so.
	            foreach (ApkInfoReader.NativeLibraryInfo library in currentPackageInfo.NativeLibraries.Values)
	            {
	                string abiDirectory = Path.Combine(libraryDirectory, library.Abi);
	                if (!Directory.Exists(abiDirectory))
	                {
	                    problems.Add(string.Format("Warning: Missing directory: {0}", abiDirectory));
	                    continue;
	                }

	                if (library.GdbServerName == null)
	                    problems.Add(string.Format("Warning: the APK file does not contain a gdbserver for {0}", library.Abi));

	                foreach (string sharedLibrary in library.SharedLibraries)
	                {
	                    if (!File.Exists(Path.Combine(abiDirectory, sharedLibrary)))
	                        problems.Add(string.Format("Warning: your library directory file does not contain {0} for the {1} platform", sharedLibrary, library.Abi));
	                }
	            }

	            if (problems.Count != 0)
	            {
	                problems.Add("");
	                problems.Add("Please ensure that your shared library directory is specified correctly.");
	                DetailedErrorDialog dlg = new DetailedErrorDialog("APK validation failed", "VisualGDB has found problems while validating your APK file.", "", null, problems.ToArray(), null, new string[0]);
	                // Only an Ignore answer goes on to close with OK; any other result keeps the
	                // dialog open.
	                if (dlg.ShowModal() != System.Windows.Forms.DialogResult.Ignore)
	                    return;
	            }
	        }
	        catch (Exception exc)
	        {
	            // After an exception in validation is reported, execution still falls through to
	            // close the dialog with OK.
	            MessageDialogs.HandleException(exc);
	        }

	        DialogResult = System.Windows.Forms.DialogResult.OK;
	    }

	    /// <summary>
	    /// Builds a new preset from the current control values on every read; nothing is cached.
	    /// </summary>
	    public AndroidQuickDebugPreset CurrentPreset 
        { get {
            AndroidQuickDebugPreset preset = new AndroidQuickDebugPreset();
            preset.APKFile = fsAPKFile.Text;
            preset.DebugStartup = cbDebugStartup.Checked;
            preset.LibraryDirectory = SharedLibraryDirectory;
            preset.StartupActivity = cbStartupActivity.Text;
            preset.Name = txtPresetName.Text;
	        preset.DisableSourceListing = cbDisableSourceListing.Checked;
	        preset.SkipDeployment = cbSkipDeploying.Checked;
	        preset.EnableRunAsWorkaround = cbRunAsWorkaround.Checked;
	        // Index 0 is the automatic-detection entry and maps to null; any later entry stores
	        // its displayed name.
	        preset.ToolchainWithGDB = cbGDBToolchain.SelectedIndex >= 1 ? cbGDBToolchain.Text : null;
	        preset.LaunchAMStartParameters = txtAMStartParameters.Text;
	        preset.LinkerBreakpointWorkaroundMode =
	            (AndroidDebugSubsystemSettings.LinkerWorkaroundMode) cbLinkerWorkaroundMode.SelectedIndex;
	        // Taken from the selected saved preset, or null when '< New >' is selected.
	        preset.AssociatedSources = (cbPresets.SelectedItem as AndroidQuickDebugPreset)?.AssociatedSources;
	        preset.AdditionalGDBCommands = clientGdbConfiguration;
	        return preset;
        } }

	    public bool SaveAsPreset
		{
			get
			{
				return chbSave.Checked;
			}
		}

	    private void cbPresets_SelectedIndexChanged(object sender, EventArgs e)
	    {
	        AndroidQuickDebugPreset preset = (cbPresets.SelectedItem as AndroidQuickDebugPreset);
	        DeletePresetButton.Enabled = preset != null;

	        if (preset != null)
	        {
	            LastPresetIndex = cbPresets.SelectedIndex;
	            txtPresetName.Enabled = false;
	            try
	            {
	                // The PathChanged handler runs during this assignment and captures the preset
	                // for the background read, which selects the preset's activity once the list
	                // is filled. The finally block clears the field so later path changes use
	                // automatic choices.
	                quickDebugPreset = preset;
	                fsAPKFile.Text = preset.APKFile;
	            }
	            finally
	            {
	                quickDebugPreset = null;
	            }

	            fsDirectory.Text = preset.LibraryDirectory;
	            // The list may still be empty here because it is refilled asynchronously;
	            // OnPackageInfoReceived applies the preset's activity again.
	            cbStartupActivity.SelectedItem = preset.StartupActivity;
	            cbDebugStartup.Checked = preset.DebugStartup;
	            txtPresetName.Text = preset.Name;
	            cbDisableSourceListing.Checked = preset.DisableSourceListing;
	            cbSkipDeploying.Checked = preset.SkipDeployment;
	            cbRunAsWorkaround.Checked = preset.EnableRunAsWorkaround;
	            txtAMStartParameters.Text = preset.LaunchAMStartParameters;
	            cbLinkerWorkaroundMode.SelectedIndex = (int) preset.LinkerBreakpointWorkaroundMode;
	            clientGdbConfiguration = preset.AdditionalGDBCommands;

	            // A stored toolchain name that is not in the list leaves the previous selection in
	            // place.
	            if (string.IsNullOrEmpty(preset.ToolchainWithGDB))
	                cbGDBToolchain.SelectedIndex = 0;
	            else
	                for (int i = 0; i < cbGDBToolchain.Items.Count; i++)
	                    if (cbGDBToolchain.Items[i].ToString() == preset.ToolchainWithGDB)
	                    {
	                        cbGDBToolchain.SelectedIndex = i;
	                        break;
	                    }
	        }
	        else
	        {
	            // Picking the '< New >' entry that is already current does nothing. The Cancel
	            // branch's revert re-enters this handler and reloads the earlier preset.
	            if (LastPresetIndex == cbPresets.SelectedIndex)
	                return;
	            DialogResult dialogResult = MessageDialogs.AskYesNoCancel("Do you want to copy current settings to the new preset?");
	            if (dialogResult == System.Windows.Forms.DialogResult.Cancel)
	            {
	                cbPresets.SelectedIndex = LastPresetIndex;
	                return;
	            }
	            LastPresetIndex = cbPresets.SelectedIndex;
	            txtPresetName.Enabled = true;
	            // Yes keeps the loaded values and clears only the name, so they can be saved under
	            // a new name; No clears every field.
	            if (dialogResult == System.Windows.Forms.DialogResult.Yes)
	            {
	                txtPresetName.Text = "";
	            }
	            else
	            {
	                ResetControls();
	            }
	        }
	    }

	    private void btnDelete_Click(object sender, EventArgs e)
	    {
	        AndroidQuickDebugPreset preset = (cbPresets.SelectedItem as AndroidQuickDebugPreset);
	        if (preset == null)
	            return;
	        if (!MessageDialogs.AskYesNo("Delete " + preset + "?"))
	            return;

	        try
	        {
	            // The preset file is removed before the list changes; if deletion throws, the
	            // entry stays and the error is shown.
	            File.Delete(preset.FileName);

	            ResetControls();

	            cbPresets.Items.Remove(preset);
	            // Selecting index 0 fires the selection handler, which loads that entry.
	            if (cbPresets.Items.Count > 0)
	                cbPresets.SelectedIndex = 0;
	            else
					txtPresetName.Enabled = true;
	        }
	        catch (Exception exc)
	        {
	            MessageDialogs.HandleException(exc);
	        }
	    }

	    private void ResetControls()
	    {
	        fsAPKFile.Text = "";
	        cbStartupActivity.Items.Clear();
	        cbStartupActivity.Text = "";
	        fsDirectory.Text = "";
            txtPresetName.Text = "";
            cbDisableSourceListing.Checked = false;
            cbSkipDeploying.Checked = false;
            cbRunAsWorkaround.Checked = false;
            cbDebugStartup.Checked = false;
            cbGDBToolchain.SelectedIndex = 0;
	        // Uses the default of a freshly created preset, so a reset matches a new preset.
	        cbLinkerWorkaroundMode.SelectedIndex = (int) new AndroidQuickDebugPreset().LinkerBreakpointWorkaroundMode;
	        clientGdbConfiguration = default(GDBStartup);
        }

	    public string SharedLibraryDirectory
	    {
	        get { return fsDirectory.Text.Trim(); }
	    }

	    private void InitializeComponent()
	    {
	        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SettingsDialog));
	        this.btnCancel = new System.Windows.Forms.Button();
	        this.btnDebug = new System.Windows.Forms.Button();
	        this.lblHeading = new System.Windows.Forms.Label();
	        this.lblProgram = new System.Windows.Forms.Label();
	        this.label1 = new System.Windows.Forms.Label();
	        this.cbStartupActivity = new System.Windows.Forms.ComboBox();
	        this.lblWorkingDirectory = new System.Windows.Forms.Label();
	        this.cbDebugStartup = new System.Windows.Forms.CheckBox();
	        this.chbSave = new System.Windows.Forms.CheckBox();
	        this.txtPresetName = new System.Windows.Forms.TextBox();
	        this.DeletePresetButton = new System.Windows.Forms.Button();
	        this.cbPresets = new System.Windows.Forms.ComboBox();
	        this.lblPreset = new System.Windows.Forms.Label();
	        this.cbDisableSourceListing = new System.Windows.Forms.CheckBox();
	        this.cbSkipDeploying = new System.Windows.Forms.CheckBox();
	        this.lblBreakOnStartupExplanation = new System.Windows.Forms.Label();
	        this.picQuick = new System.Windows.Forms.PictureBox();
	        this.label16 = new System.Windows.Forms.Label();
	        this.cbGDBToolchain = new System.Windows.Forms.ComboBox();
	        this.lblAMStartParameters = new System.Windows.Forms.Label();
	        this.txtAMStartParameters = new System.Windows.Forms.TextBox();
	        this.cbLinkerWorkaroundMode = new System.Windows.Forms.ComboBox();
	        this.label12 = new System.Windows.Forms.Label();
	        this.fsDirectory = new FolderSelector();
	        this.fsAPKFile = new PathTextBox();
	        this.cbRunAsWorkaround = new System.Windows.Forms.CheckBox();
	        ((System.ComponentModel.ISupportInitialize)(this.picQuick)).BeginInit();
	        this.SuspendLayout();
	        //
	        // btnCancel
	        //
	        this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
	        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
	        this.btnCancel.Location = new System.Drawing.Point(447, 388);
	        this.btnCancel.Name = "btnCancel";
	        this.btnCancel.Size = new System.Drawing.Size(75, 23);
	        this.btnCancel.TabIndex = 201;
	        this.btnCancel.Text = "Cancel";
	        this.btnCancel.UseVisualStyleBackColor = true;
	        //
	        // btnDebug
	        //
	        this.btnDebug.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
	        this.btnDebug.Location = new System.Drawing.Point(366, 388);
	        this.btnDebug.Name = "btnDebug";
	        this.btnDebug.Size = new System.Drawing.Size(75, 23);
	        this.btnDebug.TabIndex = 200;
	        this.btnDebug.Text = "&Debug";
	        this.btnDebug.UseVisualStyleBackColor = true;
	        this.btnDebug.Click += new System.EventHandler(this.btnDebug_Click);
	        //
	        // lblHeading
	        //
	        this.lblHeading.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.lblHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
	        this.lblHeading.Location = new System.Drawing.Point(123, 9);
	        this.lblHeading.Name = "lblHeading";
	        this.lblHeading.Size = new System.Drawing.Size(399, 25);
	        this.lblHeading.TabIndex = 104;
	        this.lblHeading.Text = "Debug a custom APK file";
	        this.lblHeading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
	        //
	        // lblProgram
	        //
	        this.lblProgram.AutoSize = true;
	        this.lblProgram.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
	        this.lblProgram.Location = new System.Drawing.Point(114, 78);
	        this.lblProgram.Name = "lblProgram";
	        this.lblProgram.Size = new System.Drawing.Size(92, 13);
	        this.lblProgram.TabIndex = 105;
	        this.lblProgram.Text = "APK file to debug:";
	        //
	        // label1
	        //
	        this.label1.AutoSize = true;
	        this.label1.Location = new System.Drawing.Point(12, 110);
	        this.label1.Name = "label1";
	        this.label1.Size = new System.Drawing.Size(80, 13);
	        this.label1.TabIndex = 107;
	        this.label1.Text = "Startup activity:";
	        //
	        // cbStartupActivity
	        //
	        this.cbStartupActivity.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.cbStartupActivity.FormattingEnabled = true;
	        this.cbStartupActivity.Location = new System.Drawing.Point(153, 107);
	        this.cbStartupActivity.Name = "cbStartupActivity";
	        this.cbStartupActivity.Size = new System.Drawing.Size(369, 21);
	        this.cbStartupActivity.TabIndex = 3;
	        //
	        // lblWorkingDirectory
	        //
	        this.lblWorkingDirectory.AutoSize = true;
	        this.lblWorkingDirectory.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
	        this.lblWorkingDirectory.Location = new System.Drawing.Point(12, 140);
	        this.lblWorkingDirectory.Name = "lblWorkingDirectory";
	        this.lblWorkingDirectory.Size = new System.Drawing.Size(117, 13);
	        this.lblWorkingDirectory.TabIndex = 109;
	        this.lblWorkingDirectory.Text = "Shared library directory:";
	        //
	        // cbDebugStartup
	        //
	        this.cbDebugStartup.AutoSize = true;
	        this.cbDebugStartup.Location = new System.Drawing.Point(153, 189);
	        this.cbDebugStartup.Name = "cbDebugStartup";
	        this.cbDebugStartup.Size = new System.Drawing.Size(241, 17);
	        this.cbDebugStartup.TabIndex = 5;
	        this.cbDebugStartup.Text = "Debug code that executes during App startup";
	        this.cbDebugStartup.UseVisualStyleBackColor = true;
	        //
	        // chbSave
	        //
	        this.chbSave.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
	        this.chbSave.AutoSize = true;
	        this.chbSave.Checked = true;
	        this.chbSave.CheckState = System.Windows.Forms.CheckState.Checked;
	        this.chbSave.Location = new System.Drawing.Point(15, 364);
	        this.chbSave.Name = "chbSave";
	        this.chbSave.Size = new System.Drawing.Size(118, 17);
	        this.chbSave.TabIndex = 11;
	        this.chbSave.Text = "Save the preset as:";
	        this.chbSave.UseVisualStyleBackColor = true;
	        //
	        // txtPresetName
	        //
	        this.txtPresetName.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.txtPresetName.Location = new System.Drawing.Point(163, 362);
	        this.txtPresetName.Name = "txtPresetName";
	        this.txtPresetName.Size = new System.Drawing.Size(359, 20);
	        this.txtPresetName.TabIndex = 12;
	        //
	        // btnDelete
	        //
	        this.DeletePresetButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
	        this.DeletePresetButton.Enabled = false;
	        this.DeletePresetButton.Image = ((System.Drawing.Image)(resources.GetObject("btnDelete.Image")));
	        this.DeletePresetButton.Location = new System.Drawing.Point(500, 44);
	        this.DeletePresetButton.Name = "btnDelete";
	        this.DeletePresetButton.Size = new System.Drawing.Size(24, 24);
	        this.DeletePresetButton.TabIndex = 116;
	        this.DeletePresetButton.UseVisualStyleBackColor = true;
	        this.DeletePresetButton.Click += new System.EventHandler(this.btnDelete_Click);
	        //
	        // cbPresets
	        //
	        this.cbPresets.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.cbPresets.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
	        this.cbPresets.FormattingEnabled = true;
	        this.cbPresets.Location = new System.Drawing.Point(268, 46);
	        this.cbPresets.Name = "cbPresets";
	        this.cbPresets.Size = new System.Drawing.Size(226, 21);
	        this.cbPresets.TabIndex = 1;
	        this.cbPresets.SelectedIndexChanged += new System.EventHandler(this.cbPresets_SelectedIndexChanged);
	        //
	        // lblPreset
	        //
	        this.lblPreset.AutoSize = true;
	        this.lblPreset.Location = new System.Drawing.Point(114, 49);
	        this.lblPreset.Name = "lblPreset";
	        this.lblPreset.Size = new System.Drawing.Size(137, 13);
	        this.lblPreset.TabIndex = 114;
	        this.lblPreset.Text = "Select a preset from the list:";
	        //
	        // cbDisableSourceListing
	        //
	        this.cbDisableSourceListing.AutoSize = true;
	        this.cbDisableSourceListing.Location = new System.Drawing.Point(153, 212);
	        this.cbDisableSourceListing.Name = "cbDisableSourceListing";
	        this.cbDisableSourceListing.Size = new System.Drawing.Size(177, 17);
	        this.cbDisableSourceListing.TabIndex = 6;
	        this.cbDisableSourceListing.Text = "Disable -file-list-exec-source-files";
	        this.cbDisableSourceListing.UseVisualStyleBackColor = true;
	        //
	        // cbSkipDeploying
	        //
	        this.cbSkipDeploying.AutoSize = true;
	        this.cbSkipDeploying.Location = new System.Drawing.Point(153, 235);
	        this.cbSkipDeploying.Name = "cbSkipDeploying";
	        this.cbSkipDeploying.Size = new System.Drawing.Size(134, 17);
	        this.cbSkipDeploying.TabIndex = 7;
	        this.cbSkipDeploying.Text = "Skip deploying the app";
	        this.cbSkipDeploying.UseVisualStyleBackColor = true;
	        //
	        // label2
	        //
	        this.lblBreakOnStartupExplanation.AutoSize = true;
	        this.lblBreakOnStartupExplanation.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
	        this.lblBreakOnStartupExplanation.Location = new System.Drawing.Point(150, 161);
	        this.lblBreakOnStartupExplanation.Name = "label2";
	        this.lblBreakOnStartupExplanation.Size = new System.Drawing.Size(375, 13);
	        this.lblBreakOnStartupExplanation.TabIndex = 109;
	        this.lblBreakOnStartupExplanation.Text = "The typical shared library directory path is <ProjectDir>\\obj\\local";
	        //
	        // picQuick
	        //
	        this.picQuick.Image = ((System.Drawing.Image)(resources.GetObject("picQuick.Image")));
	        this.picQuick.Location = new System.Drawing.Point(12, 9);
	        this.picQuick.Name = "picQuick";
	        this.picQuick.Size = new System.Drawing.Size(96, 96);
	        this.picQuick.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
	        this.picQuick.TabIndex = 117;
	        this.picQuick.TabStop = false;
	        //
	        // label16
	        //
	        this.label16.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
	        this.label16.AutoSize = true;
	        this.label16.Location = new System.Drawing.Point(12, 338);
	        this.label16.Name = "label16";
	        this.label16.Size = new System.Drawing.Size(135, 13);
	        this.label16.TabIndex = 203;
	        this.label16.Text = "Toolchain containing GDB:";
	        //
	        // cbGDBToolchain
	        //
	        this.cbGDBToolchain.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.cbGDBToolchain.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
	        this.cbGDBToolchain.FormattingEnabled = true;
	        this.cbGDBToolchain.Items.AddRange(new object[] {
	        "(detect automatically)"});
	        this.cbGDBToolchain.Location = new System.Drawing.Point(163, 335);
	        this.cbGDBToolchain.Name = "cbGDBToolchain";
	        this.cbGDBToolchain.Size = new System.Drawing.Size(359, 21);
	        this.cbGDBToolchain.TabIndex = 10;
	        //
	        // lblAMStartParameters
	        //
	        this.lblAMStartParameters.AutoSize = true;
	        this.lblAMStartParameters.Location = new System.Drawing.Point(12, 284);
	        this.lblAMStartParameters.Name = "lblAMStartParameters";
	        this.lblAMStartParameters.Size = new System.Drawing.Size(173, 13);
	        this.lblAMStartParameters.TabIndex = 204;
	        this.lblAMStartParameters.Text = "Additional parameters to \"am start\":";
	        //
	        // txtAMStartParameters
	        //
	        this.txtAMStartParameters.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.txtAMStartParameters.Location = new System.Drawing.Point(191, 281);
	        this.txtAMStartParameters.Name = "txtAMStartParameters";
	        this.txtAMStartParameters.Size = new System.Drawing.Size(331, 20);
	        this.txtAMStartParameters.TabIndex = 8;
	        //
	        // cbLinkerWorkaroundMode
	        //
	        this.cbLinkerWorkaroundMode.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.cbLinkerWorkaroundMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
	        this.cbLinkerWorkaroundMode.FormattingEnabled = true;
	        this.cbLinkerWorkaroundMode.Items.AddRange(new object[] {
	        "(detect automatically)",
	        "Disabled",
	        "Enabled (method 1)",
	        "Enabled (method 2)"});
	        this.cbLinkerWorkaroundMode.Location = new System.Drawing.Point(163, 307);
	        this.cbLinkerWorkaroundMode.Name = "cbLinkerWorkaroundMode";
	        this.cbLinkerWorkaroundMode.Size = new System.Drawing.Size(359, 21);
	        this.cbLinkerWorkaroundMode.TabIndex = 9;
	        //
	        // label12
	        //
	        this.label12.AutoSize = true;
	        this.label12.Location = new System.Drawing.Point(13, 310);
	        this.label12.Name = "label12";
	        this.label12.Size = new System.Drawing.Size(144, 13);
	        this.label12.TabIndex = 205;
	        this.label12.Text = "Library load bug workaround:";
	        //
	        // fsDirectory
	        //
	        this.fsDirectory.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.fsDirectory.ShowPlaceholder = false;
	        this.fsDirectory.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
	        this.fsDirectory.Location = new System.Drawing.Point(153, 134);
	        this.fsDirectory.MinimumSize = new System.Drawing.Size(350, 20);
	        this.fsDirectory.ControlName = "fsDirectory";
	        this.fsDirectory.Placeholder = null;
	        this.fsDirectory.Size = new System.Drawing.Size(369, 24);
	        this.fsDirectory.TabIndex = 4;
	        //
	        // fsAPKFile
	        //
	        this.fsAPKFile.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
	        this.fsAPKFile.ShowPlaceholder = false;
	        this.fsAPKFile.Filter = "APK files|*.apk";
	        this.fsAPKFile.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
	        this.fsAPKFile.Location = new System.Drawing.Point(268, 73);
	        this.fsAPKFile.MinimumSize = new System.Drawing.Size(175, 20);
	        this.fsAPKFile.ControlName = "fsAPKFile";
	        this.fsAPKFile.InitialPath = null;
	        this.fsAPKFile.Size = new System.Drawing.Size(254, 24);
	        this.fsAPKFile.TabIndex = 2;
	        this.fsAPKFile.PathChanged += new System.EventHandler(this.fsAPKFile_OnContentsSelected);
	        //
	        // cbRunAsWorkaround
	        //
	        this.cbRunAsWorkaround.AutoSize = true;
	        this.cbRunAsWorkaround.Location = new System.Drawing.Point(153, 258);
	        this.cbRunAsWorkaround.Name = "cbRunAsWorkaround";
	        this.cbRunAsWorkaround.Size = new System.Drawing.Size(330, 17);
	        this.cbRunAsWorkaround.TabIndex = 7;
	        this.cbRunAsWorkaround.Text = "The APK file launches gdbserver to work around the 'run-as' bug";
	        this.cbRunAsWorkaround.UseVisualStyleBackColor = true;
	        //
	        // DebugCustomAPKForm
	        //
	        this.AcceptButton = this.btnDebug;
	        this.CancelButton = this.btnCancel;
	        this.ClientSize = new System.Drawing.Size(534, 422);
	        this.Controls.Add(this.cbLinkerWorkaroundMode);
	        this.Controls.Add(this.label12);
	        this.Controls.Add(this.lblAMStartParameters);
	        this.Controls.Add(this.txtAMStartParameters);
	        this.Controls.Add(this.label16);
	        this.Controls.Add(this.cbGDBToolchain);
	        this.Controls.Add(this.picQuick);
	        this.Controls.Add(this.DeletePresetButton);
	        this.Controls.Add(this.cbPresets);
	        this.Controls.Add(this.lblPreset);
	        this.Controls.Add(this.chbSave);
	        this.Controls.Add(this.txtPresetName);
	        this.Controls.Add(this.cbRunAsWorkaround);
	        this.Controls.Add(this.cbSkipDeploying);
	        this.Controls.Add(this.cbDisableSourceListing);
	        this.Controls.Add(this.cbDebugStartup);
	        this.Controls.Add(this.fsDirectory);
	        this.Controls.Add(this.lblBreakOnStartupExplanation);
	        this.Controls.Add(this.lblWorkingDirectory);
	        this.Controls.Add(this.cbStartupActivity);
	        this.Controls.Add(this.label1);
	        this.Controls.Add(this.lblProgram);
	        this.Controls.Add(this.fsAPKFile);
	        this.Controls.Add(this.lblHeading);
	        this.Controls.Add(this.btnCancel);
	        this.Controls.Add(this.btnDebug);
	        this.MaximumSize = new System.Drawing.Size(2000, 4400);
	        this.MinimumSize = new System.Drawing.Size(550, 440);
	        this.Name = "DebugCustomAPKForm";
	        this.Text = "Debug a custom APK file";
	        ((System.ComponentModel.ISupportInitialize)(this.picQuick)).EndInit();
	        this.ResumeLayout(false);
	        this.PerformLayout();
	    }
	}
/// <summary>
/// Keeps its last text across being hidden and shown again.
/// </summary>
public class PersistentTextComboBox : ComboBox {
    private string m_storedText;
    private System.ComponentModel.IContainer components;
    public PersistentTextComboBox() {
        InitializeComponent();
    }
    protected override void OnTextChanged(System.EventArgs e) {
        base.OnTextChanged(e);
        // Remember the last text, so it can be put back when the control becomes visible again, in
        // case it was lost while hidden; a text cleared while hidden is not remembered.
        if (Visible || !string.IsNullOrEmpty(Text))
            m_storedText = Text;
    }
    /// <summary>
    /// Writing the remembered text back also runs OnTextChanged, which stores it again.
    /// </summary>
    protected override void OnVisibleChanged(System.EventArgs e) {
        base.OnVisibleChanged(e);
        if (Visible)
            Text = m_storedText;
    }
    protected override void Dispose(bool a) {
        if (a && components != null) {
            components.Dispose();
        }
        base.Dispose(a);
    }
    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
    }
}
/// <summary>
/// Text box that shows cue text through a native window message once its window exists.
/// </summary>
public class CueTextBox : System.Windows.Forms.TextBox {
    private System.ComponentModel.IContainer components;
    public CueTextBox() {
        InitializeComponent();
    }
    [System.Runtime.InteropServices.DllImport("User32.dll", EntryPoint = "SendMessageW")]
    private static extern System.IntPtr SendMessage(System.IntPtr hWnd, int msg, System.IntPtr wp, System.IntPtr lp);
    private string _placeholder;
    public string CueText {
        get {
            return _placeholder;
        }
        // Applies the cue at once when the window exists; otherwise OnHandleCreated applies it
        // later.
        set {
            _placeholder = value;
            ApplyCueText();
        }
    }
    protected void ApplyCueText() {
        // Skipped before the window exists, since reading Handle would create it early, and
        // skipped for null or empty text, so clearing CueText leaves a cue already shown in place.
        if (!IsHandleCreated || string.IsNullOrEmpty(_placeholder))
            return;
        // The string is copied to unmanaged UTF-16 memory for the synchronous SendMessage call and
        // freed as soon as that call returns.
        System.IntPtr myIntPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(_placeholder);
        SendMessage(Handle, 0x1501, (System.IntPtr)1, myIntPtr);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(myIntPtr);
    }
    protected override void OnHandleCreated(System.EventArgs e) {
        base.OnHandleCreated(e);
        // Applies a cue that was set before the handle existed, and again whenever the handle is
        // recreated.
        ApplyCueText();
    }
    protected override void Dispose(bool a) {
        if (a && components != null) {
            components.Dispose();
        }
        base.Dispose(a);
    }
    private void InitializeComponent() {
        this.components = new System.ComponentModel.Container();
    }
}
