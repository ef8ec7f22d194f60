using System.Windows.Forms;

public class KdpSettingsForm : BaseForm2
{
	private System.ComponentModel.IContainer components = null;
	private Label label1;
	private FolderSelector txtVolumeFolder;
	private Label label2;
	private ComboBox cbArch;
	private Label label3;
	private PathTextBox txtGDBPath;
	private GroupBox groupBox1;
	private RadioButton rbCustomKernel;
	private PathTextBox txtKernelPath;
	private RadioButton rbDebugKernel;
	private RadioButton rbReleaseKernel;
	private CheckBox cbLoadAllAppleSymbols;
	private CheckBox cbAutoloadSymbols;
	private CheckBox cbBreakpointFallback;
	private Label label4;
	private TextBox txtGDBServerTarget;
	private Button btnCancel;
	private Button btnOK;
	private CheckBox cbStopOnPanic;

	public KdpSettingsForm(VisualGDBProjectHelpers.KDPSettings settings,ZalmeZa.Commands.RemoteHostSettings hostSettings,ZalmeZa.Commands.RemoteHostSettings localSettings)
	{
		InitializeComponent();
		txtVolumeFolder.RemoteHost = txtKernelPath.RemoteHost = txtGDBPath.RemoteHost = localSettings;
		txtVolumeFolder.Text = settings.KernelDebugVolumeLocation;
		cbArch.Text = settings.Architecture;
		txtGDBPath.Text = settings.GDBPath;
		if (settings.CustomKernel != null)
		{
			rbCustomKernel.Checked = true;
			txtKernelPath.Text = settings.CustomKernel;
		}
		else if (settings.UseDebugKernel)
			rbDebugKernel.Checked = true;
		else
			rbReleaseKernel.Checked = true;
		txtGDBServerTarget.Text = settings.GDBServerTarget;
		cbLoadAllAppleSymbols.Checked = settings.LoadAppleSymbolsOnStart;
		cbAutoloadSymbols.Checked = settings.TrackModuleLoading;
		cbBreakpointFallback.Checked = settings.FallbackToBreakpointsWithFileNameOnly;
		cbStopOnPanic.Checked = settings.StopOnKernelPanic;
		
	}
	public VisualGDBProjectHelpers.KDPSettings Settings
	{
		get
		{
			VisualGDBProjectHelpers.KDPSettings result = new VisualGDBProjectHelpers.KDPSettings();
			result.KernelDebugVolumeLocation = txtVolumeFolder.Text;
			result.Architecture = cbArch.Text;
			result.GDBPath = txtGDBPath.Text;
			if (result.CustomKernel != null)
			{
				rbCustomKernel.Checked = true;
				txtKernelPath.Text = result.CustomKernel;
			}
			else if (rbCustomKernel.Checked)
				result.CustomKernel = txtKernelPath.Text;
			else
				result.UseDebugKernel = rbDebugKernel.Checked;
			result.GDBServerTarget = txtGDBServerTarget.Text;
			result.LoadAppleSymbolsOnStart = cbLoadAllAppleSymbols.Checked;
			result.TrackModuleLoading = cbAutoloadSymbols.Checked;
			result.FallbackToBreakpointsWithFileNameOnly = cbBreakpointFallback.Checked;
			result.StopOnKernelPanic = cbStopOnPanic.Checked;
			return result;
		}
	}

	private void rbCustomKernel_CheckedChanged(object sender, System.EventArgs e)
	{
		txtKernelPath.BrowseEnabled = rbCustomKernel.Checked;
	}
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	
	private void InitializeComponent()
	{
		this.label1 = new System.Windows.Forms.Label();
		this.txtVolumeFolder = new FolderSelector();
		this.label2 = new System.Windows.Forms.Label();
		this.cbArch = new System.Windows.Forms.ComboBox();
		this.label3 = new System.Windows.Forms.Label();
		this.txtGDBPath = new PathTextBox();
		this.groupBox1 = new System.Windows.Forms.GroupBox();
		this.rbCustomKernel = new System.Windows.Forms.RadioButton();
		this.txtKernelPath = new PathTextBox();
		this.rbDebugKernel = new System.Windows.Forms.RadioButton();
		this.rbReleaseKernel = new System.Windows.Forms.RadioButton();
		this.cbLoadAllAppleSymbols = new System.Windows.Forms.CheckBox();
		this.cbAutoloadSymbols = new System.Windows.Forms.CheckBox();
		this.cbBreakpointFallback = new System.Windows.Forms.CheckBox();
		this.label4 = new System.Windows.Forms.Label();
		this.txtGDBServerTarget = new System.Windows.Forms.TextBox();
		this.btnCancel = new System.Windows.Forms.Button();
		this.btnOK = new System.Windows.Forms.Button();
		this.cbStopOnPanic = new System.Windows.Forms.CheckBox();
		this.groupBox1.SuspendLayout();
		this.SuspendLayout();
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 17);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(130, 13);
		this.label1.TabIndex = 0;
		this.label1.Text = "Kernel Debug Kit location:";
		// 
		// txtVolumeFolder
		// 
		this.txtVolumeFolder.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.txtVolumeFolder.BrowseEnabled = true;
		this.txtVolumeFolder.Location = new System.Drawing.Point(164, 12);
		this.txtVolumeFolder.MinimumSize = new System.Drawing.Size(300, 20);
		this.txtVolumeFolder.ControlName = "fsKernelDebugKit";
		this.txtVolumeFolder.RemoteHost = null;
		this.txtVolumeFolder.Size = new System.Drawing.Size(365, 24);
		this.txtVolumeFolder.TabIndex = 1;
		// 
		// label2
		// 
		this.label2.AutoSize = true;
		this.label2.Location = new System.Drawing.Point(12, 45);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(100, 13);
		this.label2.TabIndex = 0;
		this.label2.Text = "Target architecture:";
		// 
		// cbArch
		// 
		this.cbArch.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.cbArch.FormattingEnabled = true;
		this.cbArch.Items.AddRange(new object[] {
            "x86",
            "x86_64"});
		this.cbArch.Location = new System.Drawing.Point(164, 42);
		this.cbArch.Name = "cbArch";
		this.cbArch.Size = new System.Drawing.Size(365, 21);
		this.cbArch.TabIndex = 2;
		// 
		// label3
		// 
		this.label3.AutoSize = true;
		this.label3.Location = new System.Drawing.Point(12, 73);
		this.label3.Name = "label3";
		this.label3.Size = new System.Drawing.Size(73, 13);
		this.label3.TabIndex = 0;
		this.label3.Text = "GDB location:";
		// 
		// txtGDBPath
		// 
		this.txtGDBPath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.txtGDBPath.BrowseEnabled = true;
		this.txtGDBPath.Filter = "";
		this.txtGDBPath.InitialPath = "";
		this.txtGDBPath.Location = new System.Drawing.Point(164, 69);
		this.txtGDBPath.MinimumSize = new System.Drawing.Size(300, 20);
		this.txtGDBPath.ControlName = "fsGDB";
		this.txtGDBPath.RemoteHost = null;
		this.txtGDBPath.Size = new System.Drawing.Size(365, 24);
		this.txtGDBPath.TabIndex = 3;
		// 
		// groupBox1
		// 
		this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
		this.groupBox1.Controls.Add(this.rbCustomKernel);
		this.groupBox1.Controls.Add(this.txtKernelPath);
		this.groupBox1.Controls.Add(this.rbDebugKernel);
		this.groupBox1.Controls.Add(this.rbReleaseKernel);
		this.groupBox1.Location = new System.Drawing.Point(15, 99);
		this.groupBox1.Name = "groupBox1";
		this.groupBox1.Size = new System.Drawing.Size(514, 94);
		this.groupBox1.TabIndex = 4;
		this.groupBox1.TabStop = false;
		this.groupBox1.Text = "Kernel debugging symbol file";
		// 
		// rbCustomKernel
		// 
		this.rbCustomKernel.AutoSize = true;
		this.rbCustomKernel.Location = new System.Drawing.Point(12, 65);
		this.rbCustomKernel.Name = "rbCustomKernel";
		this.rbCustomKernel.Size = new System.Drawing.Size(125, 17);
		this.rbCustomKernel.TabIndex = 0;
		this.rbCustomKernel.TabStop = true;
		this.rbCustomKernel.Text = "Use a custom kernel:";
		this.rbCustomKernel.UseVisualStyleBackColor = true;
		this.rbCustomKernel.CheckedChanged += new System.EventHandler(this.rbCustomKernel_CheckedChanged);
		// 
		// txtKernelPath
		// 
		this.txtKernelPath.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.txtKernelPath.BrowseEnabled = true;
		this.txtKernelPath.Enabled = false;
		this.txtKernelPath.Filter = "";
		this.txtKernelPath.InitialPath = "";
		this.txtKernelPath.Location = new System.Drawing.Point(149, 60);
		this.txtKernelPath.MinimumSize = new System.Drawing.Size(300, 20);
		this.txtKernelPath.ControlName = "fsKernel";
		this.txtKernelPath.RemoteHost = null;
		this.txtKernelPath.Size = new System.Drawing.Size(365, 24);
		this.txtKernelPath.TabIndex = 3;
		// 
		// rbDebugKernel
		// 
		this.rbDebugKernel.AutoSize = true;
		this.rbDebugKernel.Location = new System.Drawing.Point(12, 42);
		this.rbDebugKernel.Name = "rbDebugKernel";
		this.rbDebugKernel.Size = new System.Drawing.Size(323, 17);
		this.rbDebugKernel.TabIndex = 0;
		this.rbDebugKernel.TabStop = true;
		this.rbDebugKernel.Text = "Use debugging symbols for debug kernel from Kernel Debug Kit";
		this.rbDebugKernel.UseVisualStyleBackColor = true;
		// 
		// rbReleaseKernel
		// 
		this.rbReleaseKernel.AutoSize = true;
		this.rbReleaseKernel.Location = new System.Drawing.Point(12, 19);
		this.rbReleaseKernel.Name = "rbReleaseKernel";
		this.rbReleaseKernel.Size = new System.Drawing.Size(327, 17);
		this.rbReleaseKernel.TabIndex = 0;
		this.rbReleaseKernel.TabStop = true;
		this.rbReleaseKernel.Text = "Use debugging symbols for release kernel from Kernel Debug Kit";
		this.rbReleaseKernel.UseVisualStyleBackColor = true;
		// 
		// cbLoadAllAppleSymbols
		// 
		this.cbLoadAllAppleSymbols.AutoSize = true;
		this.cbLoadAllAppleSymbols.Location = new System.Drawing.Point(15, 226);
		this.cbLoadAllAppleSymbols.Name = "cbLoadAllAppleSymbols";
		this.cbLoadAllAppleSymbols.Size = new System.Drawing.Size(311, 17);
		this.cbLoadAllAppleSymbols.TabIndex = 5;
		this.cbLoadAllAppleSymbols.Text = "Load symbols for all Apple KEXTs when debugging is started";
		this.cbLoadAllAppleSymbols.UseVisualStyleBackColor = true;
		// 
		// cbAutoloadSymbols
		// 
		this.cbAutoloadSymbols.AutoSize = true;
		this.cbAutoloadSymbols.Location = new System.Drawing.Point(15, 249);
		this.cbAutoloadSymbols.Name = "cbAutoloadSymbols";
		this.cbAutoloadSymbols.Size = new System.Drawing.Size(374, 17);
		this.cbAutoloadSymbols.TabIndex = 5;
		this.cbAutoloadSymbols.Text = "Automatically stop target and load KEXT symbols when KEXTs are loaded";
		this.cbAutoloadSymbols.UseVisualStyleBackColor = true;
		// 
		// cbBreakpointFallback
		// 
		this.cbBreakpointFallback.AutoSize = true;
		this.cbBreakpointFallback.Location = new System.Drawing.Point(15, 272);
		this.cbBreakpointFallback.Name = "cbBreakpointFallback";
		this.cbBreakpointFallback.Size = new System.Drawing.Size(302, 17);
		this.cbBreakpointFallback.TabIndex = 5;
		this.cbBreakpointFallback.Text = "Try setting breakpoints with file names if using full path fails";
		this.cbBreakpointFallback.UseVisualStyleBackColor = true;
		// 
		// label4
		// 
		this.label4.AutoSize = true;
		this.label4.Location = new System.Drawing.Point(12, 199);
		this.label4.Name = "label4";
		this.label4.Size = new System.Drawing.Size(130, 13);
		this.label4.TabIndex = 6;
		this.label4.Text = "VMWare session address:";
		// 
		// txtGDBServerTarget
		// 
		this.txtGDBServerTarget.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
		this.txtGDBServerTarget.Location = new System.Drawing.Point(164, 194);
		this.txtGDBServerTarget.Name = "txtGDBServerTarget";
		this.txtGDBServerTarget.Size = new System.Drawing.Size(365, 20);
		this.txtGDBServerTarget.TabIndex = 7;
		// 
		// btnCancel
		// 
		this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.btnCancel.Location = new System.Drawing.Point(454, 309);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new System.Drawing.Size(75, 23);
		this.btnCancel.TabIndex = 8;
		this.btnCancel.Text = "Cancel";
		this.btnCancel.UseVisualStyleBackColor = true;
		// 
		// btnOK
		// 
		this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
		this.btnOK.Location = new System.Drawing.Point(373, 309);
		this.btnOK.Name = "btnOK";
		this.btnOK.Size = new System.Drawing.Size(75, 23);
		this.btnOK.TabIndex = 8;
		this.btnOK.Text = "OK";
		this.btnOK.UseVisualStyleBackColor = true;
		// 
		// cbStopOnPanic
		// 
		this.cbStopOnPanic.AutoSize = true;
		this.cbStopOnPanic.Location = new System.Drawing.Point(15, 295);
		this.cbStopOnPanic.Name = "cbStopOnPanic";
		this.cbStopOnPanic.Size = new System.Drawing.Size(265, 17);
		this.cbStopOnPanic.TabIndex = 5;
		this.cbStopOnPanic.Text = "Hook the panic() function and stop when it\'s called";
		this.cbStopOnPanic.UseVisualStyleBackColor = true;
		// 
		// KDPSettingsForm
		// 
		this.AcceptButton = this.btnOK;
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.CancelButton = this.btnCancel;
		this.ClientSize = new System.Drawing.Size(541, 344);
		this.Controls.Add(this.btnOK);
		this.Controls.Add(this.btnCancel);
		this.Controls.Add(this.txtGDBServerTarget);
		this.Controls.Add(this.label4);
		this.Controls.Add(this.cbStopOnPanic);
		this.Controls.Add(this.cbBreakpointFallback);
		this.Controls.Add(this.cbAutoloadSymbols);
		this.Controls.Add(this.cbLoadAllAppleSymbols);
		this.Controls.Add(this.groupBox1);
		this.Controls.Add(this.txtGDBPath);
		this.Controls.Add(this.label3);
		this.Controls.Add(this.cbArch);
		this.Controls.Add(this.label2);
		this.Controls.Add(this.txtVolumeFolder);
		this.Controls.Add(this.label1);
		this.Name = "KDPSettingsForm";
		this.Text = "KDP Settings";
		this.groupBox1.ResumeLayout(false);
		this.groupBox1.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	#endregion
}
