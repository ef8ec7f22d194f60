/*
 * Shows a wizard page for choosing an installed Android platform, the target ABIs and the
 * low-level debugger. The constructor restores the last choices through two `RegistryStore`
 * instances. Assigning `Project` reads the manifest minimum SDK and picks a matching platform,
 * then sets the library mode from android.mk and, for imported projects, the ABIs from
 * application.mk. Each activation rescans the SDK path and reselects the stored default version.
 * Advancing writes the version, ABIs and debugger back so the next run starts from them.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;

internal class AndroidPlatformPage : PageBase
{
    #region Interface

    /// <summary>
    /// One entry of the ABI combo box; `Abis` is the space-separated list handed out by
    /// `SelectedAbis`, and `ToString` supplies the text the combo box shows.
    /// </summary>
    private class AbiItem
    {
        public string Label;
        public string Abis;
        public bool IsCustom;

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>
    /// Manifest minimum SDK, or 0 when there is no project or manifest reader; it is used only for
    /// the warning in `OnPlatformSelectionChanged`, and 0 never triggers it.
    /// </summary>
    private int minSDKVersion;
    private AndroidProjectSourcePage.ManifestInfo parsedInfo;
    /// <summary>
    /// Raised around code-driven ABI selection so `cbABIs_SelectedIndexChanged` does not open the
    /// custom ABI dialog.
    /// </summary>
    private bool suppressAbiSelectionEvent;
    private bool ndkOptionsHidden;
    private ProjectTypes.ProjectType type;

    /// <summary>
    /// Null when nothing is selected; each row's `Tag` holds the `AndroidPlatformInfo` stored by
    /// `LoadInstalledPlatforms`.
    /// </summary>
    public VisualGDB.Android.AndroidPlatformInfo SelectedPlatform
    {
        get
        {
            if (platformList.SelectedItems.Count == 0)
                return null;

            var rv = platformList.SelectedItems[0];

            if (rv == null)
                return null;

            return rv.Tag as VisualGDB.Android.AndroidPlatformInfo;
        }
    }

    public bool UseLldbDebugger
    {
        get
        {
            // Index 1 is "lldb (experimental)" in the designer list; index 0 is gdb.
            return cbDebuggerType.SelectedIndex == 1;
        }
    }

    public bool UseSingleLibrary
    {
        get
        {
            return rbOneLib.Checked;
        }
    }

    public string DirectoriesToClean
    {
        get
        {
            // Either the semicolon-separated "bin;obj" when the box is checked, or null.
            return chbManualClean.Checked ? "bin;obj" : null;
        }
    }

    /// <summary>
    /// `minSDKVersion` is reset before the null check so clearing the project also clears the
    /// warning threshold; `parsedInfo` must be assigned before `DetectDefaultPlatform`, which reads
    /// it. Exactly one counted line selects single-library mode; any other count, including 0,
    /// selects multiple libraries.
    /// </summary>
    public AndroidProjectSourcePage.ManifestInfo Project
    {
        set
        {
            parsedInfo = value;
            minSDKVersion = 0;
            if (value == null)
                return;

            if (parsedInfo.manifestReader != null)
                minSDKVersion = parsedInfo.manifestReader.MinSdkVersion;

            DetectDefaultPlatform();

            int libraryCount = AbiAndSourceFileHelper.CountSourceLines(System.IO.Path.Combine(value.projectDir, "jni\\android.mk"));
            if (libraryCount == 1)
                rbOneLib.Checked = true;
            else
                rbMultipleLibs.Checked = true;

            // Only imported projects take their ABIs from application.mk; otherwise the default
            // restored in the constructor stays selected.
            if (ProjectKind == ProjectTypes.ProjectType.ImportedApp || ProjectKind == ProjectTypes.ProjectType.ImportedLibrary)
            {
                string abis = AbiAndSourceFileHelper.ReadAppAbi(System.IO.Path.Combine(value.projectDir, "jni\\application.mk"));
                SetSelectedABIs(abis);
            }
        }
    }

    /// <summary>
    /// `mru` holds the default SDK version (as its default value and as "DefaultSDKVersion") and
    /// "DefaultABIs"; `mru2` holds "DefaultDebuggerType".
    /// </summary>
    private RegistryStore mru = new RegistryStore("Wizards\\Android\\DefaultPlatform");
    private RegistryStore mru2 = new RegistryStore("Wizards\\Android");
    private AndroidPlatformList manager = new AndroidPlatformList();

    public AndroidPlatformPage()
    {
        InitializeComponent();
        ControlLayout.ApplyProductName(new Control[] { rbOneLib });
        Text = "Platform";
        // Set to gdb first so a valid debugger is selected even if restoring the stored index
        // fails.
        cbDebuggerType.SelectedIndex = 0;

        try {
            // Only an int default value is used; anything else leaves `DefaultSDKVersion` at -1,
            // which `SelectDefaultPlatform` treats as no default.
            object x = mru.GetDefaultValue();
            if (x is int)
                DefaultSDKVersion = (int)x;
        }
        catch {
        }

        try {
            // A missing or non-int value becomes 0 (gdb); a stored index outside the two items
            // makes the setter throw, and the catch falls back to 0.
            cbDebuggerType.SelectedIndex = (mru2.GetValue("DefaultDebuggerType") as int?).GetValueOrDefault();
        }
        catch {
            cbDebuggerType.SelectedIndex = 0;
        }

        // The "(custom)" item must stay last, because `SetSelectedABIs` writes unmatched lists
        // into the last item.
        cbABIs.Items.Add(new AbiItem {Label = "default", Abis = ""});
        cbABIs.Items.Add(new AbiItem {Label = "armeabi", Abis = "armeabi"});
        cbABIs.Items.Add(new AbiItem {Label = "armeabi + armeabi-v7a + arm64-v8a", Abis = "armeabi armeabi-v7a arm64-v8a"});
        cbABIs.Items.Add(new AbiItem {Label = "arm64-v8a", Abis = "arm64-v8a"});
        cbABIs.Items.Add(new AbiItem {Label = "x86", Abis = "x86"});
        cbABIs.Items.Add(new AbiItem {Label = "x86 + x86_64", Abis = "x86 x86_64"});
        cbABIs.Items.Add(new AbiItem {Label = "all", Abis = "all"});
        cbABIs.Items.Add(new AbiItem {Label = "(custom)", IsCustom = true});

        {
            // A value that was never saved is null, which `SetSelectedABIs` turns into "all".
            var theABI = mru.GetValue("DefaultABIs") as string;
            SetSelectedABIs(theABI);
        }
    }

    /// <summary>
    /// Matches the exact string against each item's `Abis`: "x86 x86_64" selects "x86 + x86_64", ""
    /// selects "default", while "x86_64 x86" matches no preset, so it is written into the custom
    /// item, which is then selected.
    /// </summary>
    private void SetSelectedABIs(string abis)
    {
        var found = false;

        if (abis == null)  //Default value
            abis = "all";

        if (abis != null)
        {
            foreach (AbiItem col in cbABIs.Items)
                if (col.Abis == abis)
                {
                    suppressAbiSelectionEvent = true;
                    cbABIs.SelectedItem = col;
                    found = true;
                    suppressAbiSelectionEvent = false;
                    break;
                }
        }

        if (!found)
        {
            (cbABIs.Items[cbABIs.Items.Count - 1] as AbiItem).Abis = abis;
            suppressAbiSelectionEvent = true;
            cbABIs.SelectedIndex = cbABIs.Items.Count - 1;
            suppressAbiSelectionEvent = false;
        }
    }
    #endregion

    #region Platform selection
    /// <summary>
    /// -1 means no stored default; any value below 1 makes `SelectDefaultPlatform` do nothing.
    /// </summary>
    private int DefaultSDKVersion = -1;

    /// <summary>
    /// Exceptions from scanning or selection are swallowed, so activation continues with whatever
    /// rows were loaded.
    /// </summary>
    public void Reload()
    {
        try
        {
            LoadInstalledPlatforms();
            SelectDefaultPlatform();
        } catch {}
    }

    public override void OnStepChanged(PageBase.ActivationMode mode)
    {
        base.OnStepChanged(mode);
        if (mode == PageBase.ActivationMode.Activate)
        {
            // The list is rescanned on every activation, so platforms installed while the wizard
            // is open appear. The ABI row is hidden for Gradle projects, matching `SelectedAbis`
            // returning null for them.
            Reload();
            lblTargetPlatforms.Visible = cbABIs.Visible = !(ProjectKind == ProjectTypes.ProjectType.Gradle);
        }
    }

    public override string CheckInputsAndReturnErrorIfAny()
    {
        if (SelectedPlatform == null)
            return "Please select Android platform. Press \"manage installed platforms\" to add support for new platforms.";

        return null;
    }

    /// <summary>
    /// Selects the first row whose SDK version equals `DefaultSDKVersion`; without a match nothing
    /// is selected, and the page still revalidates its inputs.
    /// </summary>
    protected void SelectDefaultPlatform()
    {
        if (DefaultSDKVersion < 1)
            return;

        int matchIndex = -1;
        for (int i = 0; i < platformList.Items.Count; i++)
        {
            var  sdk = platformList.Items[i].Tag as VisualGDB.Android.AndroidPlatformInfo;
            if (sdk.SDKVersion == DefaultSDKVersion)
            {
                matchIndex = i;
                break;
            } 
        }

        if (matchIndex >= 0 && matchIndex < platformList.Items.Count)
            platformList.SelectedIndices.Add(matchIndex);
        base.NotifyInputsChanged();
    }

    /// <summary>
    /// Adds one row per scanned platform: name, then "android-&lt;SDK&gt;" and
    /// "android-&lt;NDK&gt;"; for example SDK 21 and NDK 19 give "android-21" and "android-19".
    /// </summary>
    private void LoadInstalledPlatforms()
    {
        platformList.Items.Clear();

        foreach (var p in manager.ScanPlatforms(HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath))
        {
            var item = platformList.Items.Add(p.ToString());
            item.SubItems.Add(string.Format("android-{0}", p.SDKVersion));
            item.SubItems.Add(string.Format("android-{0}", p.NDKVersion));
            item.Tag = p;
        }
    }

    private void btnRescan_Click(object sender, EventArgs e)
    {
        LoadInstalledPlatforms();
        // Uses manifest-based detection rather than the stored default; with no project assigned,
        // `DetectDefaultPlatform` returns early and nothing is selected.
        DetectDefaultPlatform();
    }

    private void btnSDKManager_Click(object sender, EventArgs e)
    {
        DeviceActions.RunSDKManager();
    }

    /// <summary>
    /// Each accepted version lowers `maxRequiredVersion`, so `matchIndex` ends on the lowest
    /// version at or above the bound, with ties going to the later row. For a bound of 16 and rows
    /// 19, 16, 21: 19 is accepted (max 19), 16 is accepted (max 16), 21 is rejected, so
    /// `matchIndex` is 1. The last row equal to a stored default that also meets the bound takes
    /// precedence.
    /// </summary>
    private void DetectDefaultPlatform()
    {
        try
        {
            if (parsedInfo == null)
                return;

            var etPath = parsedInfo.projectDir;
            int minTargetSDK = parsedInfo.manifestReader != null ? parsedInfo.manifestReader.MinSdkVersion : 0;
            string defaultPropertiesPath = System.IO.Path.Combine(etPath, "default.properties");

            var targetSdkFromDefaultProps = ProjectTargetFile.ReadTargetSdk(defaultPropertiesPath);
            // For example, default.properties targeting 17 and a manifest minimum of 14 give a
            // lower bound of 17.
            int minRequiredVersion = System.Math.Max(targetSdkFromDefaultProps, minTargetSDK);
            int maxRequiredVersion = int.MaxValue;

            int matchIndex = -1;
            int preferedMatchIndex = -1;

            // The selection is cleared first so no stale row stays selected when no platform
            // qualifies.
            platformList.SelectedItems.Clear();
            for (int i = 0; i < platformList.Items.Count; i++)
            {
                var  sdk = platformList.Items[i].Tag as VisualGDB.Android.AndroidPlatformInfo;
                if (sdk.SDKVersion >= minRequiredVersion && sdk.SDKVersion <= maxRequiredVersion)
                {
                    matchIndex = i;
                    maxRequiredVersion = sdk.SDKVersion;
                }

                if (DefaultSDKVersion > 0 && sdk.SDKVersion >= minRequiredVersion && sdk.SDKVersion == DefaultSDKVersion)
                {
                    preferedMatchIndex = i;
                }
            }

            if (preferedMatchIndex != -1)
                platformList.SelectedIndices.Add(preferedMatchIndex);
            else if (matchIndex != -1)
                platformList.SelectedIndices.Add(matchIndex);

            base.NotifyInputsChanged();
        } catch (Exception ex) {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Revalidates on every change; with an empty selection the warning keeps its current
    /// visibility. A minimum of 21 with android-19 selected shows "Warning! The project requires at
    /// least android-21."
    /// </summary>
    private void OnPlatformSelectionChanged(object sender, EventArgs e)
    {
        base.NotifyInputsChanged();

        var sel = SelectedPlatform;
        if (sel == null)
            return;

        if (sel.SDKVersion < minSDKVersion)
        {
            lblVersionWarning.Visible = true;
            lblVersionWarning.Text = string.Format("Warning! The project requires at least android-{0}.", minSDKVersion);
        }
        else 
            lblVersionWarning.Visible = false;
    }
    #endregion

    /// <summary>
    /// Stores the choices only when advancing; the version goes both to a named value and to the
    /// default value the constructor reads. ABIs read from an imported application.mk are not
    /// saved, so they don't replace the user's default.
    /// </summary>
    public override void OnDataChanged(PageBase.CommitMode mode)
    {
        base.OnDataChanged(mode);
        if (mode == PageBase.CommitMode.Advance) 
        {
            mru.SetValue("DefaultSDKVersion", SelectedPlatform.SDKVersion);
            mru.SetDefaultValue(SelectedPlatform.SDKVersion);

            if (ProjectKind != ProjectTypes.ProjectType.ImportedApp && ProjectKind != ProjectTypes.ProjectType.ImportedLibrary && cbABIs.SelectedItem is AbiItem)
                mru.SetValue("DefaultABIs", (cbABIs.SelectedItem as AbiItem).Abis);

            mru2.SetValue("DefaultDebuggerType", cbDebuggerType.SelectedIndex);
        }
    }

    private void cbABIs_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (suppressAbiSelectionEvent)
            return;

        // Choosing "(custom)" opens the dialog with the current custom list and the ABIs known to
        // the NDK toolchain. Cancel reverts to index 0; that change re-enters this handler, which
        // does nothing because "default" is not custom.
        if (cbABIs.SelectedItem is AbiItem && (cbABIs.SelectedItem as AbiItem).IsCustom)
        {
            var form = new CustomAbiDialog((cbABIs.SelectedItem as AbiItem).Abis, new ToolchainRegistry(HostHelpers.AppServices.AppSettings.Android.Tools.NDKPath).Abis);
            if (form.ShowModal() != System.Windows.Forms.DialogResult.OK)
            {
                cbABIs.SelectedIndex = 0;
                return;
            }
            (cbABIs.SelectedItem as AbiItem).Abis = form.ABIs;
        }
    }

    /// <summary>
    /// Hides the whole panel holding the makefile mode radios and the ABI combo box.
    /// </summary>
    public bool NdkOptionsHidden
    {
        get { return ndkOptionsHidden;}
        set
        {
            ndkOptionsHidden = value;
            pnlNdkBuild.Visible = !value;
        }
    }

    public ProjectTypes.ProjectType ProjectKind
    {
        get { return type; }
        set { type = value; }
    }

    /// <summary>
    /// Returns null for Gradle projects and "" for the "default" item.
    /// </summary>
    public string SelectedAbis
    {
        get
        {
            if (ProjectKind == ProjectTypes.ProjectType.Gradle)
                return null;

            if (cbABIs.SelectedItem is AbiItem)
                return (cbABIs.SelectedItem as AbiItem).Abis;

            return null;
        }
    }

    /// <summary>
    /// Fills the same dictionary it returns, overwriting any existing SDKVERSION and NDKVERSION;
    /// with no selection the table is returned unchanged.
    /// </summary>
    public Dictionary<string, string> AddPlatformVariables(Dictionary<string, string> table)
    {
        var sel = SelectedPlatform;
        if (sel != null)
        {
            table["SDKVERSION"] = sel.SDKVersion.ToString();
            table["NDKVERSION"] = sel.NDKVersion.ToString();
        }

        return table;
    }

    #region Component Designer generated code

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblSelectPlatform;
    private System.Windows.Forms.ListView platformList;
    private System.Windows.Forms.ColumnHeader colImageVersion;
    private System.Windows.Forms.ColumnHeader colSdkPlatform;
    private System.Windows.Forms.ColumnHeader colNdkPlatform;
    private System.Windows.Forms.Button btnSDKManager;
    private System.Windows.Forms.Button btnRescan;
    private System.Windows.Forms.Label lblVersionWarning;
    private System.Windows.Forms.Label lblMakefile;
    private System.Windows.Forms.RadioButton rbOneLib;
    private System.Windows.Forms.RadioButton rbMultipleLibs;
    private System.Windows.Forms.CheckBox chbManualClean;
    private System.Windows.Forms.Label lblTargetPlatforms;
    private System.Windows.Forms.ComboBox cbABIs;
    private System.Windows.Forms.Label lblDebugger;
    private System.Windows.Forms.ComboBox cbDebuggerType;
    private System.Windows.Forms.Panel pnlNdkBuild;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The designer sets `MultiSelect` to false on `platformList`, so at most one row is selected,
    /// which `SelectedPlatform` relies on by reading index 0.
    /// </summary>
    private void InitializeComponent()
    {
        this.lblSelectPlatform = new System.Windows.Forms.Label();
        this.platformList = new System.Windows.Forms.ListView();
        this.colImageVersion = new System.Windows.Forms.ColumnHeader();
        this.colSdkPlatform = new System.Windows.Forms.ColumnHeader();
        this.colNdkPlatform = new System.Windows.Forms.ColumnHeader();
        this.btnSDKManager = new System.Windows.Forms.Button();
        this.btnRescan = new System.Windows.Forms.Button();
        this.lblVersionWarning = new System.Windows.Forms.Label();
        this.lblMakefile = new System.Windows.Forms.Label();
        this.rbOneLib = new System.Windows.Forms.RadioButton();
        this.rbMultipleLibs = new System.Windows.Forms.RadioButton();
        this.chbManualClean = new System.Windows.Forms.CheckBox();
        this.lblTargetPlatforms = new System.Windows.Forms.Label();
        this.cbABIs = new System.Windows.Forms.ComboBox();
        this.lblDebugger = new System.Windows.Forms.Label();
        this.cbDebuggerType = new System.Windows.Forms.ComboBox();
        this.pnlNdkBuild = new System.Windows.Forms.Panel();
        this.pnlNdkBuild.SuspendLayout();
        this.SuspendLayout();
        // 
        // lblSelectPlatform
        // 
        this.lblSelectPlatform.AutoSize = true;
        this.lblSelectPlatform.Location = new System.Drawing.Point(3, 3);
        this.lblSelectPlatform.Name = "lblSelectPlatform";
        this.lblSelectPlatform.Size = new System.Drawing.Size(261, 13);
        this.lblSelectPlatform.TabIndex = 0;
        this.lblSelectPlatform.Text = "Please select the Android platform version for the app:";
        // 
        // platformList
        // 
        this.platformList.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
            | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.platformList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colImageVersion,
            this.colSdkPlatform,
            this.colNdkPlatform});
        this.platformList.FullRowSelect = true;
        this.platformList.GridLines = true;
        this.platformList.HideSelection = false;
        this.platformList.Location = new System.Drawing.Point(6, 16);
        this.platformList.MultiSelect = false;
        this.platformList.Name = "lvPlatformVersion";
        this.platformList.Size = new System.Drawing.Size(482, 233);
        this.platformList.TabIndex = 1;
        this.platformList.UseCompatibleStateImageBehavior = false;
        this.platformList.View = System.Windows.Forms.View.Details;
        this.platformList.SelectedIndexChanged += new System.EventHandler(this.OnPlatformSelectionChanged);
        // 
        // colImageVersion
        // 
        this.colImageVersion.Text = "Image version";
        this.colImageVersion.Width = 130;
        // 
        // colSdkPlatform
        // 
        this.colSdkPlatform.Text = "SDK platform";
        this.colSdkPlatform.Width = 130;
        // 
        // colNdkPlatform
        // 
        this.colNdkPlatform.Text = "NDK platform";
        this.colNdkPlatform.Width = 130;
        // 
        // btnSDKManager
        // 
        this.btnSDKManager.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.btnSDKManager.Location = new System.Drawing.Point(266, 273);
        this.btnSDKManager.Name = "btnSDKManager";
        this.btnSDKManager.Size = new System.Drawing.Size(141, 23);
        this.btnSDKManager.TabIndex = 3;
        this.btnSDKManager.Text = "Manage installed platforms";
        this.btnSDKManager.UseVisualStyleBackColor = true;
        this.btnSDKManager.Click += new System.EventHandler(this.btnSDKManager_Click);
        // 
        // btnRescan
        // 
        this.btnRescan.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.btnRescan.Location = new System.Drawing.Point(413, 273);
        this.btnRescan.Name = "btnRescan";
        this.btnRescan.Size = new System.Drawing.Size(75, 23);
        this.btnRescan.TabIndex = 4;
        this.btnRescan.Text = "Rescan...";
        this.btnRescan.UseVisualStyleBackColor = true;
        this.btnRescan.Click += new System.EventHandler(this.btnRescan_Click);
        // 
        // lblVersionWarning
        // 
        this.lblVersionWarning.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.lblVersionWarning.AutoSize = true;
        this.lblVersionWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblVersionWarning.ForeColor = System.Drawing.Color.Red;
        this.lblVersionWarning.Location = new System.Drawing.Point(6, 259);
        this.lblVersionWarning.Name = "lblVersionWarning";
        this.lblVersionWarning.Size = new System.Drawing.Size(196, 13);
        this.lblVersionWarning.TabIndex = 4;
        this.lblVersionWarning.Text = "Warning! Invalid Android version.";
        this.lblVersionWarning.Visible = false;
        // 
        // lblMakefile
        // 
        this.lblMakefile.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.lblMakefile.AutoSize = true;
        this.lblMakefile.Location = new System.Drawing.Point(1, 5);
        this.lblMakefile.Name = "lblMakefile";
        this.lblMakefile.Size = new System.Drawing.Size(157, 13);
        this.lblMakefile.TabIndex = 8;
        this.lblMakefile.Text = "Automatic Android.mk updating:";
        // 
        // rbOneLib
        // 
        this.rbOneLib.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.rbOneLib.Checked = true;
        this.rbOneLib.Location = new System.Drawing.Point(20, 21);
        this.rbOneLib.Name = "rbOneLib";
        this.rbOneLib.Size = new System.Drawing.Size(466, 38);
        this.rbOneLib.TabIndex = 6;
        this.rbOneLib.TabStop = true;
        this.rbOneLib.Text = "The JNI folder contains one library only. {ProductName} should automatically include all sources to LOCAL_SRC_FILES ";
        this.rbOneLib.UseVisualStyleBackColor = true;
        // 
        // rbMultipleLibs
        // 
        this.rbMultipleLibs.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.rbMultipleLibs.Location = new System.Drawing.Point(20, 55);
        this.rbMultipleLibs.Name = "rbMultipleLibs";
        this.rbMultipleLibs.Size = new System.Drawing.Size(466, 30);
        this.rbMultipleLibs.TabIndex = 7;
        this.rbMultipleLibs.TabStop = true;
        this.rbMultipleLibs.Text = "The JNI folder contains multiple libraries or conditional statements. You will have to edit android.mk manually.";
        this.rbMultipleLibs.UseVisualStyleBackColor = true;
        // 
        // chbManualClean
        // 
        this.chbManualClean.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.chbManualClean.AutoSize = true;
        this.chbManualClean.Checked = true;
        this.chbManualClean.CheckState = System.Windows.Forms.CheckState.Checked;
        this.chbManualClean.Location = new System.Drawing.Point(9, 276);
        this.chbManualClean.Name = "chbManualClean";
        this.chbManualClean.Size = new System.Drawing.Size(246, 17);
        this.chbManualClean.TabIndex = 5;
        this.chbManualClean.Text = "Delete entire BIN and OBJ directories on clean";
        this.chbManualClean.UseVisualStyleBackColor = true;
        // 
        // lblTargetPlatforms
        // 
        this.lblTargetPlatforms.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.lblTargetPlatforms.AutoSize = true;
        this.lblTargetPlatforms.Location = new System.Drawing.Point(1, 94);
        this.lblTargetPlatforms.Name = "label1";
        this.lblTargetPlatforms.Size = new System.Drawing.Size(145, 13);
        this.lblTargetPlatforms.TabIndex = 9;
        this.lblTargetPlatforms.Text = "Targeted hardware platforms:";
        // 
        // cbABIs
        // 
        this.cbABIs.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.cbABIs.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbABIs.FormattingEnabled = true;
        this.cbABIs.Location = new System.Drawing.Point(152, 91);
        this.cbABIs.Name = "cbABIs";
        this.cbABIs.Size = new System.Drawing.Size(331, 21);
        this.cbABIs.TabIndex = 10;
        this.cbABIs.SelectedIndexChanged += new System.EventHandler(this.cbABIs_SelectedIndexChanged);
        // 
        // lblDebugger
        // 
        this.lblDebugger.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        this.lblDebugger.AutoSize = true;
        this.lblDebugger.Location = new System.Drawing.Point(6, 303);
        this.lblDebugger.Name = "label2";
        this.lblDebugger.Size = new System.Drawing.Size(103, 13);
        this.lblDebugger.TabIndex = 9;
        this.lblDebugger.Text = "Low-level debugger:";
        // 
        // cbDebuggerType
        // 
        this.cbDebuggerType.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.cbDebuggerType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbDebuggerType.FormattingEnabled = true;
        this.cbDebuggerType.Items.AddRange(new object[] {
            "gdb (legacy)",
            "lldb (experimental)"});
        this.cbDebuggerType.Location = new System.Drawing.Point(157, 301);
        this.cbDebuggerType.Name = "cbDebuggerType";
        this.cbDebuggerType.Size = new System.Drawing.Size(331, 21);
        this.cbDebuggerType.TabIndex = 10;
        // 
        // pnlNdkBuild
        // 
        this.pnlNdkBuild.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.pnlNdkBuild.Controls.Add(this.rbMultipleLibs);
        this.pnlNdkBuild.Controls.Add(this.lblMakefile);
        this.pnlNdkBuild.Controls.Add(this.cbABIs);
        this.pnlNdkBuild.Controls.Add(this.rbOneLib);
        this.pnlNdkBuild.Controls.Add(this.lblTargetPlatforms);
        this.pnlNdkBuild.Location = new System.Drawing.Point(2, 327);
        this.pnlNdkBuild.Name = "pnlNdkBuild";
        this.pnlNdkBuild.Size = new System.Drawing.Size(486, 116);
        this.pnlNdkBuild.TabIndex = 11;
        // 
        // AndroidPlatformPage
        // 
        this.Controls.Add(this.pnlNdkBuild);
        this.Controls.Add(this.cbDebuggerType);
        this.Controls.Add(this.lblDebugger);
        this.Controls.Add(this.chbManualClean);
        this.Controls.Add(this.lblVersionWarning);
        this.Controls.Add(this.btnRescan);
        this.Controls.Add(this.btnSDKManager);
        this.Controls.Add(this.platformList);
        this.Controls.Add(this.lblSelectPlatform);
        this.MinimumSize = new System.Drawing.Size(494, 360);
        this.Name = "AndroidMakefilePage";
        this.Size = new System.Drawing.Size(494, 443);
        this.pnlNdkBuild.ResumeLayout(false);
        this.pnlNdkBuild.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion
}
