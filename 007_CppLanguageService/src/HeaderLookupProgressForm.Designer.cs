partial class HeaderLookupProgressForm
{
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
        this.components = new System.ComponentModel.Container();
        this.btnCancel = new System.Windows.Forms.Button();
        this.label1 = new System.Windows.Forms.Label();
        this.lblFN = new System.Windows.Forms.Label();
        this.label3 = new System.Windows.Forms.Label();
        this.progressBar1 = new System.Windows.Forms.ProgressBar();
        this.lblProgress = new System.Windows.Forms.Label();
        this.timer1 = new System.Windows.Forms.Timer(this.components);
        this.SuspendLayout();
        // 
        // button1
        // 
        this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(411, 162);
        this.btnCancel.Name = "button1";
        this.btnCancel.Size = new System.Drawing.Size(75, 23);
        this.btnCancel.TabIndex = 0;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = true;
        this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(451, 13);
        this.label1.TabIndex = 1;
        this.label1.Text = "The C++ code completion engine is searching for the source file that includes the" +
            " following file:";
        // 
        // lblFN
        // 
        this.lblFN.AutoSize = true;
        this.lblFN.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblFN.Location = new System.Drawing.Point(12, 34);
        this.lblFN.Name = "lblFN";
        this.lblFN.Size = new System.Drawing.Size(60, 13);
        this.lblFN.TabIndex = 2;
        this.lblFN.Text = "Unknown";
        // 
        // label3
        // 
        this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.label3.Location = new System.Drawing.Point(12, 62);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(474, 33);
        this.label3.TabIndex = 1;
        this.label3.Text = "Locating the source file will significantly improve the code completion result " +
            "quality. \r\nYou can cancel the search to open the file \"as is\".";
        // 
        // progressBar1
        // 
        this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.progressBar1.Location = new System.Drawing.Point(15, 98);
        this.progressBar1.Name = "progressBar1";
        this.progressBar1.Size = new System.Drawing.Size(471, 23);
        this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
        this.progressBar1.TabIndex = 3;
        // 
        // lblProgress
        // 
        this.lblProgress.AutoSize = true;
        this.lblProgress.Location = new System.Drawing.Point(15, 133);
        this.lblProgress.Name = "lblProgress";
        this.lblProgress.Size = new System.Drawing.Size(61, 13);
        this.lblProgress.TabIndex = 4;
        this.lblProgress.Text = "Initializing...";
        // 
        // timer1
        // 
        this.timer1.Enabled = true;
        this.timer1.Interval = 200;
        this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
        // 
        // HeaderLookupProgressForm
        // 
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(498, 197);
        this.Controls.Add(this.lblProgress);
        this.Controls.Add(this.progressBar1);
        this.Controls.Add(this.lblFN);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.btnCancel);
        this.MinimumSize = new System.Drawing.Size(514, 235);
        this.Name = "HeaderLookupProgressForm";
        this.Text = "Searching for a matching source file";
        this.ResumeLayout(false);
        this.PerformLayout();

	}

	#endregion

	private System.Windows.Forms.Button btnCancel;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.Label lblFN;
	private System.Windows.Forms.Label label3;
	private System.Windows.Forms.ProgressBar progressBar1;
	private System.Windows.Forms.Label lblProgress;
	private System.Windows.Forms.Timer timer1;
}
