	/*
	 * Shows a modal progress dialog while a LookupWorker runs, and polls the worker rather than
	 * receiving events from it. ShowProgress builds the form, which starts a 200 ms timer; on each
	 * tick the handler reads the worker's status, turns its stage into a status line and its
	 * counts into a progress bar, and sets DialogResult to OK once the stage is Finished. The
	 * dialog ends with Cancel when reading the status throws. It also ends with Cancel when the
	 * Cancel button, or Esc through CancelButton, is pressed, which also asks the worker to stop.
	 * The form owns the timer through its components container and disposes it with itself.
	 */
	using System;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;
	using System.Drawing;

	public class HeaderLookupProgressForm : FormBase
	{
		#region Private Members
		/// <summary>
		/// Worker that every timer tick reads and that the Cancel button asks to stop; it is set
		/// once, in the constructor.
		/// </summary>
		private LookupWorker m_Cache;
		#endregion

		#region Constructor and initialization
		private HeaderLookupProgressForm(string fileName, LookupWorker cache)
			{
			// Must run first because it creates lblFN and the other controls, so assigning
			// lblFN.Text before it would hit a null field.
			this._constructor();

			lblFN.Text = fileName;
			this.m_Cache = cache;
			}

		public static void ShowProgress(string fileName, LookupWorker cache)
			{
			// The using block disposes the form, and with it the polling timer, once ShowModal
			// returns.
			using (HeaderLookupProgressForm form = new HeaderLookupProgressForm(fileName, cache))
				form.ShowModal();
			}
		#endregion

		private void oneTick(object sender, EventArgs e)
			{
			try
				{
				var state = m_Cache.GetStatus();

				switch (state.CurrentState)
					{
					case LookupWorker.LookupStage.CachingDirectory:
						// An empty CurrentFile falls back to a generic message; otherwise only the
						// file name is shown, without its directory.
						if (string.IsNullOrEmpty(state.CurrentFile))
							lblProgress.Text = "Caching included file tree...";
						else
							lblProgress.Text = "Caching files included from " + Path.GetFileName(state.CurrentFile) + "...";
						break;
					case LookupWorker.LookupStage.TotalCount:
						lblProgress.Text = "Creating list of matching files...";
						break;
					case LookupWorker.LookupStage.Progress:
						if (string.IsNullOrEmpty(state.CurrentFile))
							lblProgress.Text = "Checking matching files...";
						else
							lblProgress.Text = "Checking " + Path.GetFileName(state.CurrentFile) + "...";
						break;
					// Setting DialogResult is what ends a modal WinForms dialog, so reaching
					// Finished closes the form with OK; the progress-bar code below still runs on
					// this last tick.
					case LookupWorker.LookupStage.Finished:
						this.DialogResult = DialogResult.OK;
						break;
					default:
						lblProgress.Text = "Initializing...";
						break;
					}

				// The bar shows a fraction only when Total is positive and Completed does not
				// exceed it, which keeps the value within 0..Maximum; otherwise it switches to an
				// indeterminate marquee.
				if (state.Total > 0 && state.Completed <= state.Total)
					{
					// The long cast keeps the product from overflowing int. With the default
					// Maximum of 100, Completed 3 and Total 12 give 300 / 12 = 25.
					progressBar1.Value = (int)((long)state.Completed * progressBar1.Maximum / state.Total);
					progressBar1.Style = ProgressBarStyle.Continuous;
					}
				else
					progressBar1.Style = ProgressBarStyle.Marquee;
				}
			catch
				{
				// Any exception while reading the status or updating the controls ends the dialog
				// as cancelled instead of leaving it polling.
				this.DialogResult = DialogResult.Cancel;
				}
			}


		/// <summary>
		/// button1 carries DialogResult.Cancel, so the form closes after this handler whatever
		/// happens; the handler only passes the cancel request, with 500 as given, to the worker.
		/// </summary>
		private void button1_Click(object sender, EventArgs e)
			{
			try
				{
				m_Cache.Cancel(500);
				}
			catch
				{
				// If Cancel throws, the result is still set to Cancel explicitly.
				this.DialogResult = DialogResult.Cancel;
				}
			}

		protected override void Dispose(bool disposing)
			{
			// components holds timer1, so disposing it stops the polling.
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
			}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void _constructor()
			{
			this.components = new System.ComponentModel.Container();
			this.button1 = new System.Windows.Forms.Button();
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
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.button1.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.button1.Location = new System.Drawing.Point(411, 162);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 0;
			this.button1.Text = "Cancel";
			this.button1.UseVisualStyleBackColor = true;
			this.button1.Click += new System.EventHandler(this.button1_Click);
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
			this.label3.Text = "Locating the source file will significantly improve the code completion result qu" +
    "ality. \r\nYou can cancel the search to open the file \"as is\".";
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
			// Polling period in milliseconds; the timer is enabled here, so ticks begin as soon as
			// the form's message loop runs.
			this.timer1.Interval = 200;
			this.timer1.Tick += new System.EventHandler(this.oneTick);
			// 
			// HeaderLookupProgressForm
			// 
			this.CancelButton = this.button1;
			this.ClientSize = new System.Drawing.Size(498, 197);
			this.Controls.Add(this.lblProgress);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.lblFN);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button1);
			this.MinimumSize = new System.Drawing.Size(514, 235);
			this.Name = "HeaderLookupProgressForm";
			this.Text = "Searching for a matching source file";
			this.ResumeLayout(false);
			this.PerformLayout();

			}

		#endregion

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label lblFN;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.Label lblProgress;
		private System.Windows.Forms.Timer timer1;
		}
