using System;
using System.ComponentModel;

public class HostlessCommandLineActionControl : DpiAwareUserControl
{
    private System.ComponentModel.IContainer components = null;

    public string CommandText
    {
        set { lblProgram.Text = value; }
    }

    public string ProgramPath
    {
        get { return fsProgram.Text; }
        set { fsProgram.Text = value; }
    }

    public string Arguments
    {
        get { return txtArgs.Text; }
        set { txtArgs.Text = value; }
    }

    public string WorkingDirectory
    {
        get { return fsDirectory.Text; }
        set { fsDirectory.Text = value; }
    }

    public string EnvironmentVariables
    {
        get { return txtEnvironment.Text; }
        set { txtEnvironment.Text = value; }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    [Browsable(false)]
    [DefaultValue((string)null)]
    public ZalmeZa.Commands.RemoteHostSettings HostSettings
    {
        set
        {
            fsProgram.RemoteHost = value;
            fsDirectory.RemoteHost = value;
        }
    }

    public bool ProgramLocked
    {
        set { fsProgram.Enabled = !value; }
    }

    public bool EnvironmentLocked
    {
        set { txtEnvironment.Enabled = !value; }
    }

    [DefaultValue(false)]
    public bool WorkingDirectoryLocked
    {
        get { return !fsDirectory.Enabled; }
        set { fsDirectory.Enabled = !value; }
    }

    public bool UseRelativeProgramPath
    {
        get { return fsProgram.UseRemoteHost; }
        set
        {
            fsProgram.UseRemoteHost = value;
            fsDirectory.UseRemoteHost = value;
        }
    }

    [DefaultValue((string)null)]
    public string RemoteProgramDirectory
    {
        get { return fsProgram.RemoteDirectory; }
        set
        {
            if (!string.IsNullOrEmpty(value))
            {
                fsProgram.UseRemoteHost = true;
                fsDirectory.UseRemoteHost = true;
            }
            fsProgram.RemoteDirectory = value;
            fsDirectory.RemoteDirectory = value;
        }
    }

    public event EventHandler ContentChanged;

    public HostlessCommandLineActionControl()
    {
        InitializeComponent();
    }

    private void OnSettingsChanged(object sender, EventArgs e)
    {
        if (ContentChanged != null)
            ContentChanged(this, e);
    }

    public void SetDefaultPaths(string programPath, string workingDirectory)
    {
        fsProgram.DefaultPath = programPath;
        ((FileSelectorBase)fsDirectory).DefaultPath = workingDirectory;
    }

    override protected void Dispose(bool disposing) {
        if (disposing && (components != null)) {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent() {
        this.lblProgram = new System.Windows.Forms.Label();
        this.lblArgs = new System.Windows.Forms.Label();
        this.txtArgs = new System.Windows.Forms.TextBox();
        this.lblWorkingDirectory = new System.Windows.Forms.Label();
        this.lblEnvironment = new System.Windows.Forms.Label();
        this.txtEnvironment = new ListEditorControl();
        this.fsProgram = new PathTextBox();
        this.fsDirectory = new FolderSelector();
        this.SuspendLayout();
        // 
        // lblProgram
        // 
        this.lblProgram.AutoSize = true;
        this.lblProgram.Location = new System.Drawing.Point(0, 5);
        this.lblProgram.Name = "lblProgram";
        this.lblProgram.Size = new System.Drawing.Size(57, 13);
        this.lblProgram.TabIndex = 11;
        this.lblProgram.Text = "Command:";
        // 
        // lblArgs
        // 
        this.lblArgs.AutoSize = true;
        this.lblArgs.Location = new System.Drawing.Point(0, 33);
        this.lblArgs.Name = "lblArgs";
        this.lblArgs.Size = new System.Drawing.Size(60, 13);
        this.lblArgs.TabIndex = 9;
        this.lblArgs.Text = "Arguments:";
        // 
        // txtArgs
        // 
        this.txtArgs.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.txtArgs.Location = new System.Drawing.Point(123, 30);
        this.txtArgs.Name = "txtArgs";
        this.txtArgs.Size = new System.Drawing.Size(177, 20);
        this.txtArgs.TabIndex = 2;
        this.txtArgs.TextChanged += OnSettingsChanged;
        // 
        // lblWorkingDirectory
        // 
        this.lblWorkingDirectory.AutoSize = true;
        this.lblWorkingDirectory.Location = new System.Drawing.Point(0, 61);
        this.lblWorkingDirectory.Name = "lblWorkingDirectory";
        this.lblWorkingDirectory.Size = new System.Drawing.Size(93, 13);
        this.lblWorkingDirectory.TabIndex = 10;
        this.lblWorkingDirectory.Text = "Working directory:";
        // 
        // lblEnvironment
        // 
        this.lblEnvironment.AutoSize = true;
        this.lblEnvironment.Location = new System.Drawing.Point(0, 90);
        this.lblEnvironment.Name = "lblEnvironment";
        this.lblEnvironment.Size = new System.Drawing.Size(117, 13);
        this.lblEnvironment.TabIndex = 16;
        this.lblEnvironment.Text = "Additional environment:";
        // 
        // txtEnvironment
        // 
        this.txtEnvironment.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.txtEnvironment.ListType = ListEditorControl.EditorKind.VariableList;
        this.txtEnvironment.Location = new System.Drawing.Point(123, 85);
        this.txtEnvironment.MinimumSize = new System.Drawing.Size(100, 20);
        this.txtEnvironment.ControlName = "eePath";
        this.txtEnvironment.Separator = "|";
        this.txtEnvironment.Size = new System.Drawing.Size(177, 24);
        this.txtEnvironment.TabIndex = 4;
        this.txtEnvironment.ValueChanged += OnSettingsChanged;
        // 
        // fsProgram
        // 
        this.fsProgram.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        ((FileSelectorBase)this.fsProgram).AutoResolvePaths = false;
        this.fsProgram.Filter = "Executables|*.exe|Batch files|*.bat;*.cmd|All files|*.*";
        this.fsProgram.Location = new System.Drawing.Point(123, 0);
        this.fsProgram.MinimumSize = new System.Drawing.Size(175, 20);
        this.fsProgram.ControlName = "fsProgram";
        this.fsProgram.DefaultPath = null;
        this.fsProgram.Size = new System.Drawing.Size(177, 24);
        this.fsProgram.TabIndex = 1;
        this.fsProgram.PathChanged += OnSettingsChanged;

        // 
        // fsDirectory
        // 
        this.fsDirectory.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        ((FileSelectorBase)this.fsDirectory).AutoResolvePaths = false;
        this.fsDirectory.Location = new System.Drawing.Point(123, 57);
        this.fsDirectory.MinimumSize = new System.Drawing.Size(150, 20);
        this.fsDirectory.ControlName = "fsDirectory";
        ((FileSelectorBase)this.fsDirectory).DefaultPath = null;
        this.fsDirectory.Size = new System.Drawing.Size(177, 24);
        this.fsDirectory.TabIndex = 3;
        this.fsDirectory.SelectionChanged += OnSettingsChanged;

        // 
        // HostlessCommandLineActionControl
        // 
        this.Controls.Add(this.txtEnvironment);
        this.Controls.Add(this.lblEnvironment);
        this.Controls.Add(this.lblProgram);
        this.Controls.Add(this.fsProgram);
        this.Controls.Add(this.lblArgs);
        this.Controls.Add(this.txtArgs);
        this.Controls.Add(this.fsDirectory);
        this.Controls.Add(this.lblWorkingDirectory);
        this.MinimumSize = new System.Drawing.Size(300, 109);
        this.Name = "HostlessCommandLineActionControl";
        this.Size = new System.Drawing.Size(300, 109);
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    private System.Windows.Forms.Label lblProgram;
    private FolderSelector fsDirectory;
    private System.Windows.Forms.Label lblArgs;
    private System.Windows.Forms.TextBox txtArgs;
    private PathTextBox fsProgram;
    private System.Windows.Forms.Label lblWorkingDirectory;
    private System.Windows.Forms.Label lblEnvironment;
    private ListEditorControl txtEnvironment;
}
