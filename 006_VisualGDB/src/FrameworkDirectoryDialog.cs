/*
 * Lets the user pick a directory for Android frameworks and optionally move the existing
 * frameworks there. The constructor fills the path from the current directory or, when none is
 * given, from the SDK path setting. OnAccept validates that path, creates the directory and moves
 * the content before accepting.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using VisualGDB;
using VisualGDB.Android.Frameworks;

public class FrameworkDirectoryDialog : BaseForm
{
	private readonly string originalDirectory;
	private System.ComponentModel.IContainer components = null;
	private Label label1;
	private Label label2;
	private FolderSelector fsDir;
	private Label label3;
	private CheckBox cbMove;

	public FrameworkDirectoryDialog(string directory)
	{
		this.InitializeComponent();
		originalDirectory = directory;
		// Moving is offered and ticked only when a current directory exists on disk, since
		// otherwise there is nothing to move.
		this.cbMove.Enabled = this.cbMove.Checked = string.IsNullOrEmpty(directory) == false && Directory.Exists(directory);
		if(string.IsNullOrEmpty(directory))
		{
			string androidSDK = HostHelpers.AppServices.AppSettings.Android.Tools.SDKPath;
			try
			{
				if(string.IsNullOrEmpty(androidSDK) == false)
					fsDir.Text = Path.GetDirectoryName(Path.GetDirectoryName(androidSDK)) + "\\frameworks";
			}
			catch
			{
			}
			if (fsDir.Text == "")
				fsDir.Text = @"c:\android\frameworks";
		}
		else
		{
			fsDir.Text = directory;
		}
	}

	public string DirectoryPath
	{
		get { return fsDir.Text; }
	}

	protected override void OnAccept(object sender, EventArgs e)
	{
		try
		{
			string dir = this.fsDir.Text;
			if (dir == "")
				throw new Exception("Please specify the framework directory");
			
			// A case-insensitive match with the original directory returns before base.OnAccept,
			// so nothing is created or moved.
			if(string.Compare(dir, originalDirectory, true) ==0)
				return;

			if(Directory.Exists(this.fsDir.Text))
			{
				if (MessageDialogs.AskWarning("The directory {0} already exists. Continue anyway?", this.fsDir.Text) == false)
					throw new OperationCanceledException();
			}

			Directory.CreateDirectory(dir);

			if (this.cbMove.Checked)
			{
				HostHelpers.RunWithProgress(delegate { FileHelper.MoveDirectory(originalDirectory, dir); }, "Moving framework directory", "VisualKernel is moving your Android frameworks to a new location", true, null);
			}
			base.OnAccept(sender, e);
		}
		catch (Exception ex)
		{
			MessageDialogs.ReportUnhandled(ex, true);
			// Resetting DialogResult keeps the form open after an error or a declined warning.
			this.DialogResult = System.Windows.Forms.DialogResult.None;
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.label1 = new System.Windows.Forms.Label();
		this.label2 = new System.Windows.Forms.Label();
		this.fsDir = new FolderSelector();
        this.label3 = new System.Windows.Forms.Label();
        this.cbMove = new System.Windows.Forms.CheckBox();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(309, 13);
        this.label1.TabIndex = 101;
        this.label1.Text = "Your Android frameworks will be stored in the specified directory.";
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(12, 42);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(52, 13);
        this.label2.TabIndex = 101;
        this.label2.Text = "Directory:";
        // 
        // fsDir
        // 
        this.fsDir.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.fsDir.Location = new System.Drawing.Point(70, 38);
        this.fsDir.MinimumSize = new System.Drawing.Size(100, 20);
        this.fsDir.ControlName = "fsDir";
        ((FileSelectorBase)this.fsDir).Filter = null;
        this.fsDir.Size = new System.Drawing.Size(311, 23);
        this.fsDir.TabIndex = 102;
        // 
        // label3
        // 
        this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.label3.ForeColor = System.Drawing.Color.Red;
        this.label3.Location = new System.Drawing.Point(12, 87);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(381, 41);
        this.label3.TabIndex = 101;
        this.label3.Text = "Warning: the framework directory should be located on the same drive letter as y" +
            "our projects. This is a limitation of Android build system that cannot be avoide" +
            "d.";
        // 
        // cbMove
        // 
        this.cbMove.AutoSize = true;
        this.cbMove.Location = new System.Drawing.Point(70, 67);
        this.cbMove.Name = "cbMove";
        this.cbMove.Size = new System.Drawing.Size(241, 17);
        this.cbMove.TabIndex = 103;
        this.cbMove.Text = "Move existing frameworks to the new location";
        this.cbMove.UseVisualStyleBackColor = true;
        // 
        // AndroidFrameworkDirForm
        // 
        this.ClientSize = new System.Drawing.Size(393, 169);
        this.Controls.Add(this.cbMove);
        this.Controls.Add(this.fsDir);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label1);
        this.MinimumSize = new System.Drawing.Size(409, 207);
        this.Name = "AndroidFrameworkDirForm";
        this.Text = "Change Android framework directory";
        this.Controls.SetChildIndex(this.label1, 0);
        this.Controls.SetChildIndex(this.label3, 0);
        this.Controls.SetChildIndex(this.label2, 0);
        this.Controls.SetChildIndex(this.fsDir, 0);
        this.Controls.SetChildIndex(this.cbMove, 0);
        this.ResumeLayout(false);
        this.PerformLayout();

	}
}
