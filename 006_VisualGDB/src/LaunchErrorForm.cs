/*
 * A dialog shown after an Android app fails to start. It displays the unwrapped exception message
 * and the ADB, gdbserver and GDB logs on separate tabs, and drops the tab of any absent log. On
 * close it saves the checkbox state as the new default. When the box is checked, it posts the
 * available logs to a knowledge-base service and acts on the one-letter prefix of the reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

internal class LaunchErrorForm : FormBase
{
	AndroidDebugPlatform.LaunchErrorInfo errDescription;

	private IContainer components;
	private Label lblTitle;
	private Label lblLaunchError;
	private TextBox txtADB;
	private Button btnClose;
	private CheckBox chbSubmitBugreport;
	private TabControl tabControl1;
	private TabPage tpADB;
	private TabPage tpGDBServer;
	private TabPage tpGDB;
	private Label lblErrDescription;
	private TextBox txtGDBServer;
	private TextBox txtGDB;

	public LaunchErrorForm(AndroidDebugPlatform.LaunchErrorInfo errDescription)
	{			
		InitializeComponent();
		ControlLayout.ApplyProductName(new Control[] { lblTitle, lblErrDescription });
		this.errDescription = errDescription;
		chbSubmitBugreport.Checked = HostHelpers.AppServices.AppSettings.Android.Tweaking.SubmitBugreportsByDefault;

		if (errDescription.exception != null)
		{
			lblLaunchError.Text = MessageDialogs.UnwrapException(errDescription.exception).Message;
			MessageDialogs.GetErrorMessage(errDescription.exception);
		}

		if (errDescription.ADBLog != null)
		{
			List<string> lines = new List<string>();
			// Empty lines are dropped. The stack trace is prepended only when diagnostics are on
			// and an exception is present.
			foreach(string s in errDescription.ADBLog)
				if(s != "")
					lines.Add(s);

			txtADB.Text = string.Join("\r\n", lines.ToArray());
			if (HostHelpers.AppServices.ShowDiagnostics && errDescription.exception != null)
				txtADB.Text = errDescription.exception.StackTrace + "\r\n-----------------------------------\r\n" + txtADB.Text;
		}

		if (errDescription.gdbServerSession != null && errDescription.gdbServerSession.LogReader != null)
		{
			txtGDBServer.Text = errDescription.gdbServerSession.LogReader.AllText;
			// The gdbserver tab needs both a session and a log reader, and the GDB tab needs a
			// non-empty log. Otherwise the tab is removed.
			tabControl1.SelectedIndex = 1;
		}
		else
			tabControl1.TabPages.Remove(tpGDBServer);

		if (errDescription.GDBLog != null && errDescription.GDBLog.Count > 0)
		{
			txtGDB.Text = string.Join("\r\n", errDescription.GDBLog.ToArray());
			tabControl1.SelectedIndex = 2;
		}
		else
			tabControl1.TabPages.Remove(tpGDB);

		btnClose.Focus();
	}

	private void btnClose_Click(object sender, EventArgs e)
	{
		// The checkbox state is saved as the default even when it is unchecked.
		HostHelpers.AppServices.AppSettings.Android.Tweaking.SubmitBugreportsByDefault = chbSubmitBugreport.Checked;
		HostHelpers.AppServices.AppSettings.Save();

		if (chbSubmitBugreport.Checked)
			try
			{
				string serverURL = "http://kb.example/KB/ndkdiag.php";
				NameValueCollection missdata = new NameValueCollection();
				if (errDescription.exception != null)
					missdata["Exception"] = errDescription.exception.ToString();
				
				if (errDescription.ADBLog != null)
					missdata["ADBLog"] = string.Join("\r\n", errDescription.ADBLog.ToArray());

				if (errDescription.GDBLog != null)
					missdata["GDBLog"] = string.Join("\r\n", errDescription.GDBLog.ToArray());

				if (errDescription.gdbServerSession != null && errDescription.gdbServerSession.LogReader != null)
					missdata["GDBServerLog"] = errDescription.gdbServerSession.LogReader.AllText;

				string response = System.Text.Encoding.ASCII.GetString(HostHelpers.CreateWebClient().UploadValues(serverURL, "POST", missdata));
				if (response.StartsWith("i:"))
					MessageDialogs.ShowInfo(response.Substring(2));
				else if (response.StartsWith("w:"))
					MessageDialogs.ShowWarning(response.Substring(2));
				else if (response.StartsWith("e:"))
					MessageDialogs.ShowError(response.Substring(2));
				else if (response.StartsWith("m:"))
				{
					string part1 = response.Substring(2);
					int sep = part1.IndexOf("|http://");
					string part2 = part1.Substring(sep + 1);
					part1 = part1.Substring(0, sep);
					if (MessageDialogs.AskYesNo(part1))
						OpenKnowledgeBaseLink(part2);
				}
				else if (response.StartsWith("u:http://"))
					OpenKnowledgeBaseLink(response.Substring(2));
				else
					throw new Exception("Cannot query a solution from to knowledge base");

			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}

		this.DialogResult = DialogResult.OK;
	}

	private static void OpenKnowledgeBaseLink(string url)
	{
		Uri uri;
		// Only absolute http URLs are opened. Anything else throws the same error as an unknown
		// reply.
		if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp)
			throw new Exception("Cannot query a solution from to knowledge base");
		System.Diagnostics.Process.Start(uri.AbsoluteUri);
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		lblTitle = new Label();
		lblLaunchError = new Label();
		txtADB = new TextBox();
		btnClose = new Button();
		chbSubmitBugreport = new CheckBox();
		tabControl1 = new TabControl();
		tpADB = new TabPage();
		tpGDBServer = new TabPage();
		txtGDBServer = new TextBox();
		tpGDB = new TabPage();
		txtGDB = new TextBox();
		lblErrDescription = new Label();
		tabControl1.SuspendLayout();
		tpADB.SuspendLayout();
		tpGDBServer.SuspendLayout();
		tpGDB.SuspendLayout();
		SuspendLayout();
		lblTitle.AutoSize = true;
		lblTitle.Location = new Point(12, 9);
		lblTitle.Name = "label1";
		lblTitle.Size = new Size(307, 13);
		lblTitle.TabIndex = 0;
		lblTitle.Text = "{ProductName} has failed to start your app due to the following error:";
		lblLaunchError.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		lblLaunchError.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Bold, GraphicsUnit.Point, 0);
		lblLaunchError.ForeColor = Color.Red;
		lblLaunchError.Location = new Point(12, 26);
		lblLaunchError.Name = "label2";
		lblLaunchError.Size = new Size(638, 38);
		lblLaunchError.TabIndex = 1;
		lblLaunchError.Text = "Unknown error";
		lblLaunchError.TextAlign = ContentAlignment.MiddleCenter;
		txtADB.Dock = DockStyle.Fill;
		txtADB.Font = new Font("Courier New", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
		txtADB.Location = new Point(3, 3);
		txtADB.Multiline = true;
		txtADB.Name = "txtADB";
		txtADB.ReadOnly = true;
		txtADB.ScrollBars = ScrollBars.Both;
		txtADB.Size = new Size(624, 350);
		txtADB.TabIndex = 3;
		btnClose.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		btnClose.DialogResult = DialogResult.Cancel;
		btnClose.Location = new Point(575, 470);
		btnClose.Name = "btnClose";
		btnClose.Size = new Size(75, 23);
		btnClose.TabIndex = 3;
		btnClose.Text = "&Close";
		btnClose.UseVisualStyleBackColor = true;
		btnClose.Click += new EventHandler(btnClose_Click);
		chbSubmitBugreport.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
		chbSubmitBugreport.AutoSize = true;
		chbSubmitBugreport.Location = new Point(12, 476);
		chbSubmitBugreport.Name = "chbSearchOnline";
		chbSubmitBugreport.Size = new Size(305, 17);
		chbSubmitBugreport.TabIndex = 2;
		chbSubmitBugreport.Text = "Search online knowledge base for a solution to the problem";
		chbSubmitBugreport.UseVisualStyleBackColor = true;
		tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		tabControl1.Controls.Add(tpADB);
		tabControl1.Controls.Add(tpGDBServer);
		tabControl1.Controls.Add(tpGDB);
		tabControl1.Location = new Point(12, 82);
		tabControl1.Name = "tabControl1";
		tabControl1.SelectedIndex = 0;
		tabControl1.Size = new Size(638, 382);
		tabControl1.TabIndex = 1;
		tpADB.Controls.Add(txtADB);
		tpADB.Location = new Point(4, 22);
		tpADB.Name = "tabPage1";
		tpADB.Padding = new Padding(3);
		tpADB.Size = new Size(630, 356);
		tpADB.TabIndex = 0;
		tpADB.Text = "ADB log";
		tpADB.UseVisualStyleBackColor = true;
		tpGDBServer.Controls.Add(txtGDBServer);
		tpGDBServer.Location = new Point(4, 22);
		tpGDBServer.Name = "tabPage2";
		tpGDBServer.Padding = new Padding(3);
		tpGDBServer.Size = new Size(630, 356);
		tpGDBServer.TabIndex = 1;
		tpGDBServer.Text = "Gdbserver log";
		tpGDBServer.UseVisualStyleBackColor = true;
		txtGDBServer.Dock = DockStyle.Fill;
		txtGDBServer.Font = new Font("Courier New", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
		txtGDBServer.Location = new Point(3, 3);
		txtGDBServer.Multiline = true;
		txtGDBServer.Name = "txtGDBServer";
		txtGDBServer.ReadOnly = true;
		txtGDBServer.ScrollBars = ScrollBars.Both;
		txtGDBServer.Size = new Size(624, 350);
		txtGDBServer.TabIndex = 4;
		tpGDB.Controls.Add(txtGDB);
		tpGDB.Location = new Point(4, 22);
		tpGDB.Name = "tabPage3";
		tpGDB.Size = new Size(630, 356);
		tpGDB.TabIndex = 2;
		tpGDB.Text = "GDB log";
		tpGDB.UseVisualStyleBackColor = true;
		txtGDB.Dock = DockStyle.Fill;
		txtGDB.Font = new Font("Courier New", 9.75f, FontStyle.Regular, GraphicsUnit.Point, 0);
		txtGDB.Location = new Point(0, 0);
		txtGDB.Multiline = true;
		txtGDB.Name = "txtGDB";
		txtGDB.ReadOnly = true;
		txtGDB.ScrollBars = ScrollBars.Both;
		txtGDB.Size = new Size(630, 356);
		txtGDB.TabIndex = 4;
		lblErrDescription.AutoSize = true;
		lblErrDescription.Location = new Point(12, 64);
		lblErrDescription.Name = "label4";
		lblErrDescription.Size = new Size(450, 13);
		lblErrDescription.TabIndex = 9;
		lblErrDescription.Text = "To help you diagnose the problem {ProductName} provides the logs from all involved Android tools:";
		AcceptButton = btnClose;
		AutoScaleDimensions = new SizeF(6f, 13f);
		CancelButton = btnClose;
		ClientSize = new Size(662, 501);
		Controls.Add(lblErrDescription);
		Controls.Add(tabControl1);
		Controls.Add(chbSubmitBugreport);
		Controls.Add(btnClose);
		Controls.Add(lblLaunchError);
		Controls.Add(lblTitle);
		MaximizeBox = false;
		MinimizeBox = false;
		MinimumSize = new Size(487, 239);
		Name = "AndroidLaunchErrorForm";
		ShowIcon = false;
		StartPosition = FormStartPosition.CenterParent;
		Text = "Failed to Start Android App";
		tabControl1.ResumeLayout(false);
		tpADB.ResumeLayout(false);
		tpADB.PerformLayout();
		tpGDBServer.ResumeLayout(false);
		tpGDBServer.PerformLayout();
		tpGDB.ResumeLayout(false);
		tpGDB.PerformLayout();
		ResumeLayout(false);
		PerformLayout();
	}
}
