/*
 * Modal wait dialog that polls a completion test on a form timer. It closes with OK once the test
 * passes or the timeout in milliseconds elapses, so the two outcomes look the same to the caller,
 * while the Cancel button gives Cancel. Run configures a private instance and blocks in ShowModal
 * until the dialog closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MeldeTia.Tools;

public class ServerWaitDialog : FormBase
{
	/// <summary>
	/// Set at construction, so elapsed time counts from when Run creates the form.
	/// </summary>
	private readonly DateTime m_Start = DateTime.Now;
	private double m_Timeout;
	private Func<bool> m_CompletionTest;
	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.Label label1;
	private System.Windows.Forms.ProgressBar progressBar1;
	private System.Windows.Forms.Button button1;
	private System.Windows.Forms.Timer timer1;

	private ServerWaitDialog()
	{
		InitializeComponent();
		ControlLayout.ApplyProductName(label1);
	}

	public static void Run(int timeout, Func<bool> completionTest, string messageText = null)
	{
		using (ServerWaitDialog form = new ServerWaitDialog())
		{
			form.m_Timeout = timeout;
			form.m_CompletionTest = completionTest;
			if(messageText != null)
				form.label1.Text = messageText;
			form.ShowModal();
		}
	}

	/// <summary>
	/// A timeout of zero or less switches the bar to marquee and waits only for the test or Cancel.
	/// Otherwise progress is elapsed/timeout scaled to Maximum 1000; for example, 1250 ms of 5000
	/// gives 250. Errors from setting Value are swallowed.
	/// </summary>
	private void Timer1_Tick(object sender, EventArgs e)
	{
		if(m_CompletionTest != null && m_CompletionTest())
		{
			DialogResult = DialogResult.OK;
			return;
		}
		if(m_Timeout <= 0)
		{
			progressBar1.Style = ProgressBarStyle.Marquee;
			return;
		}
		TimeSpan elapsed = DateTime.Now - m_Start;
		double totalMilliseconds = elapsed.TotalMilliseconds;
		if(totalMilliseconds >= m_Timeout)
		{
			DialogResult = System.Windows.Forms.DialogResult.OK;
			return;
		}
		
		double value = (totalMilliseconds / m_Timeout)*progressBar1.Maximum;
		try
		{
			progressBar1.Value = (int)value;
		}
		catch (Exception)
		{
			
		}
	}

	protected override void Dispose(bool disposing)
	{
		if(disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Windows Form Designer generated code

	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.label1 = new System.Windows.Forms.Label();
		this.progressBar1 = new System.Windows.Forms.ProgressBar();
		this.button1 = new System.Windows.Forms.Button();
		this.timer1 = new System.Windows.Forms.Timer(this.components);
		this.SuspendLayout();
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 9);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(292, 13);
		this.label1.TabIndex = 0;
		this.label1.Text = "{ProductName} is waiting for the GDBServer application to start...";
		// 
		// progressBar1
		// 
		this.progressBar1.Location = new System.Drawing.Point(15, 28);
		this.progressBar1.Maximum = 1000;
		this.progressBar1.Name = "progressBar1";
		this.progressBar1.Size = new System.Drawing.Size(437, 23);
		this.progressBar1.TabIndex = 1;
		// 
		// button1
		// 
		this.button1.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
		this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.button1.Location = new System.Drawing.Point(195, 64);
		this.button1.Name = "button1";
		this.button1.Size = new System.Drawing.Size(75, 23);
		this.button1.TabIndex = 2;
		this.button1.Text = "Cancel";
		this.button1.UseVisualStyleBackColor = true;
		// 
		// timer1
		// 
		this.timer1.Enabled = true;
		this.timer1.Tick += new System.EventHandler(this.Timer1_Tick);
		// 
		// ServerWaitDialog
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.CancelButton = this.button1;
		this.ClientSize = new System.Drawing.Size(464, 99);
		this.Controls.Add(this.button1);
		this.Controls.Add(this.progressBar1);
		this.Controls.Add(this.label1);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "WaitForm";
		this.ShowIcon = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "Waiting...";
		this.ResumeLayout(false);
		this.PerformLayout();

	}

	#endregion
}
