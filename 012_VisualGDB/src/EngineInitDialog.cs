/*
 * Shows a borderless dialog with a marquee progress bar and an initializing message. It closes
 * itself once the time budget passed to the constructor runs out. The timer is enabled on
 * creation, and each tick subtracts 100 from the remaining time.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Shell;
using VisualGDBExtensibility;
using System.Diagnostics.CodeAnalysis;
using GalleRio;
using Microsoft.VisualStudio.VCProjectEngine;
using EnvDTE;

public class EngineInitDialog : FormBase
{
	private int m_time;
	private System.ComponentModel.IContainer components = null;
	private System.Windows.Forms.Timer m_timer;
	private System.Windows.Forms.ProgressBar m_progressBar;
	private System.Windows.Forms.Label m_statusLabel;

	public EngineInitDialog(int nULongs)
	{
		InitializeComponent();
		m_time = nULongs;
	}

	/// <summary>
	/// The form closes on the first tick that finds m_time negative. For example, 250 goes to 150,
	/// 50 and -50, and the form closes on the fourth tick.
	/// </summary>
	void OnTimerTick(object sender, EventArgs e)
	{
		if (m_time < 0)
			Close();
		m_time -= 100;
	}
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.m_timer = new System.Windows.Forms.Timer(this.components);
		this.m_progressBar = new System.Windows.Forms.ProgressBar();
		this.m_statusLabel = new System.Windows.Forms.Label();
		this.SuspendLayout();
		// 
		// timer1
		// 
		this.m_timer.Enabled = true;
		this.m_timer.Tick += new System.EventHandler(this.OnTimerTick);
		// 
		// progressBar1
		// 
		this.m_progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
					| System.Windows.Forms.AnchorStyles.Right)));
		this.m_progressBar.Location = new System.Drawing.Point(15, 25);
		this.m_progressBar.Name = "progressBar1";
		this.m_progressBar.Size = new System.Drawing.Size(257, 23);
		this.m_progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
		this.m_progressBar.TabIndex = 0;
		// 
		// label1
		// 
		this.m_statusLabel.AutoSize = true;
		this.m_statusLabel.Location = new System.Drawing.Point(12, 9);
		this.m_statusLabel.Name = "label1";
		this.m_statusLabel.Size = new System.Drawing.Size(140, 13);
		this.m_statusLabel.TabIndex = 1;
		this.m_statusLabel.Text = "Debug engine is initializing...";
		// 
		// EngineInitDialog
		// 
		this.ClientSize = new System.Drawing.Size(284, 58);
		this.Controls.Add(this.m_statusLabel);
		this.Controls.Add(this.m_progressBar);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
		this.Name = "EngineInitForm";
		this.Text = "EngineInitForm";
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
