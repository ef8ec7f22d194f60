using BSPEngine;
using ZalmeZa.Commands;

public class CMakeSettingsForm : BaseForm
{
	private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label label1;
    PathTextBox fsCmake;
    private System.Windows.Forms.Label label2;

    public CMakeSettingsForm(RemoteHostSettings remoteHost)
    {
        this.InitializeComponent();
        ControlLayout.ApplyProductName(new System.Windows.Forms.Control[] { this.label1 });
        this.fsCmake.RemoteHost = remoteHost;
    }

    public string CMakePath
    {
        get => this.fsCmake.Text;
        set => this.fsCmake.Text = value;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (this.components != null)) this.components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.label1 = new System.Windows.Forms.Label();
        this.fsCmake = new PathTextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.SuspendLayout();
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(489, 13);
        this.label1.TabIndex = 101;
        this.label1.Text = "Please specify the location of the CMake binary below. {ProductName} will use it to build your projects.";
        this.fsCmake.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right;
        this.fsCmake.Filter = "CMake executable|cmake.exe";
        this.fsCmake.Location = new System.Drawing.Point(93, 25);
        this.fsCmake.MinimumSize = new System.Drawing.Size(100, 20);
        this.fsCmake.Name = "fsCmake";
        this.fsCmake.RemoteHost = null;
        this.fsCmake.Size = new System.Drawing.Size(435, 23);
        this.fsCmake.TabIndex = 1;
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(12, 29);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(75, 13);
        this.label2.TabIndex = 101;
        this.label2.Text = "CMake binary:";
        // CMakeSettingsForm
        this.ClientSize = new System.Drawing.Size(538, 98);
        this.Controls.Add(this.fsCmake);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.label1);
        this.MaximumSize = new System.Drawing.Size(2000, 136);
        this.MinimumSize = new System.Drawing.Size(554, 136);
        this.Name = "CMakeSettingsForm";
        this.Text = "CMake settings";
        this.Controls.SetChildIndex(this.label1, 0);
        this.Controls.SetChildIndex(this.label2, 0);
        this.Controls.SetChildIndex(this.fsCmake, 0);
        this.ResumeLayout(false);
        this.PerformLayout();

    }
};
