/*
 * A modal progress dialog for either a ReferenceSearch or a GlobalSymbolSearch. Each static entry
 * point sets exactly one of the two. On every tick the timer polls the set operation with a zero
 * timeout and closes the form once it is complete. It then shows the fraction on the bar, or a
 * marquee when the fraction is negative, along with the status message. Cancel cancels whichever
 * operation is set and closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

class RefactorSearchStatusForm : FormBase {
	ReferenceSearch osync;
	GlobalSymbolSearch ssync;

	RefactorSearchStatusForm(string refName) : base()
	{
		InitializeComponent();
		this.lblEntityName.Text = refName;
	}
	public static void ShowForOperation(ReferenceSearch sync, string refName) => new RefactorSearchStatusForm(refName)  { osync = sync }.ShowModal();
	private void timer1_Tick(object sender, EventArgs e)
	{
		GlobalSymbolSearch.SearchProgress osmsg;
		if (osync != null) {
			// A zero timeout only checks the state and does not block the UI thread.
			var resp = osync.Wait(0);
			// Close does not end the handler, so the final progress is still shown below.
			if (resp.Completed) Close();
			osmsg = resp.Progress;
		} else if (ssync != null) {
			osmsg = ssync.Poll(0);
			if (osmsg.IsComplete) Close();
		} else
			return;

		// The bar's Maximum is 1000, so for example a fraction of 0.25 shows as 250.
		if (osmsg.Fraction >= 0) {
			this.progressBar1.Style = ProgressBarStyle.Continuous;
			this.progressBar1.Value = (int)(this.progressBar1.Maximum * osmsg.Fraction);
		} else this.progressBar1.Style = ProgressBarStyle.Marquee;
		this.lblStatus.Text = osmsg.Message;
	}

	private void buttonCancel_Click(object sender, EventArgs e)
	{
		if (osync != null) osync.Cancel();
		if (ssync != null) ssync.Cancel();
		Close();
	}

	internal static void ShowForProgress(GlobalSymbolSearch status, string refName) => new RefactorSearchStatusForm(refName) { ssync = status }.ShowModal();
	protected override void Dispose( bool disposing )
	{
		if( disposing && (components != null) ) {
			components.Dispose();
		}
		base.Dispose( disposing );
	}

	#region Windows.Forms Designer code
	private System.ComponentModel.IContainer components;
	private Label lblOperation;
	private Label lblEntityName;
	private Label lblStatus;
	private ProgressBar progressBar1;
	private Button buttonCancel;
	private Timer timer1;
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.lblOperation = new System.Windows.Forms.Label();
		this.lblEntityName = new System.Windows.Forms.Label();
		this.progressBar1 = new System.Windows.Forms.ProgressBar();
		this.buttonCancel = new System.Windows.Forms.Button();
		this.lblStatus = new System.Windows.Forms.Label();
		this.timer1 = new System.Windows.Forms.Timer(this.components);
		this.SuspendLayout();
		// 
		// lblOperation
		// 
		this.lblOperation.AutoSize = true;
		this.lblOperation.Location = new System.Drawing.Point(12, 9);
		this.lblOperation.Name = "lblOperation";
		this.lblOperation.Size = new System.Drawing.Size(228, 13);
		this.lblOperation.TabIndex = 0;
		this.lblOperation.Text = "Searching for references to the following entity:";
		// 
		// lblEntityName
		// 
		this.lblEntityName.AutoSize = true;
		this.lblEntityName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.lblEntityName.Location = new System.Drawing.Point(12, 34);
		this.lblEntityName.Name = "lblEntityName";
		this.lblEntityName.Size = new System.Drawing.Size(71, 13);
		this.lblEntityName.TabIndex = 1;
		this.lblEntityName.Text = "EntityName";
		// 
		// progressBar1
		// 
		this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
		this.progressBar1.Location = new System.Drawing.Point(15, 82);
		this.progressBar1.Maximum = 1000;
		this.progressBar1.Name = "progressBar1";
		this.progressBar1.Size = new System.Drawing.Size(396, 23);
		this.progressBar1.TabIndex = 2;
		// 
		// buttonCancel
		// 
		this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.buttonCancel.Location = new System.Drawing.Point(417, 82);
		this.buttonCancel.Name = "button1";
		this.buttonCancel.Size = new System.Drawing.Size(75, 23);
		this.buttonCancel.TabIndex = 3;
		this.buttonCancel.Text = "Cancel";
		this.buttonCancel.UseVisualStyleBackColor = true;
		this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
		// 
		// lblStatus
		// 
		this.lblStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
		this.lblStatus.AutoSize = true;
		this.lblStatus.Location = new System.Drawing.Point(12, 63);
		this.lblStatus.Name = "lblStatus";
		this.lblStatus.Size = new System.Drawing.Size(61, 13);
		this.lblStatus.TabIndex = 0;
		this.lblStatus.Text = "Preparing...";
		// 
		// timer1
		// 
		this.timer1.Enabled = true;
		this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
		// 
		// RefactorSearchStatusForm
		// 
		this.ClientSize = new System.Drawing.Size(504, 117);
		this.Controls.Add(this.buttonCancel);
		this.Controls.Add(this.progressBar1);
		this.Controls.Add(this.lblEntityName);
		this.Controls.Add(this.lblStatus);
		this.Controls.Add(this.lblOperation);
		this.MaximumSize = new System.Drawing.Size(2000, 155);
		this.MinimumSize = new System.Drawing.Size(520, 155);
		this.Name = "RefactorSearchStatusForm";
		this.Text = "Searching for references...";
		this.ResumeLayout(false);
		this.PerformLayout();
	}
	#endregion
}
