using System;
using System.Drawing;
using System.Windows.Forms;
using MeldeTia.Tools;
using ZalmeZa.Commands;

/// <summary>
/// A one-line editor for a command to run (e.g. a custom build or clean command): a check box
/// that turns the command on or off and a text box holding the command line. The command keeps
/// the host, working directory and environment of the action it was loaded from; only the
/// command and its arguments come from the text.
/// </summary>
internal class CommandLineEditor : UserControl
{
	private CheckBox cbEnabled;
	private TextBox txtCommandLine;
	private CommandLineAction _Action;
	private bool _HideMainCheckbox;

	public CommandLineEditor()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The edited command. Null when the check box is shown and cleared; with the check box
	/// hidden, an empty line still gives an action (with an empty command), so that its host is
	/// kept.
	/// </summary>
	public CommandLineAction Command
	{
		get
		{
			if (!_HideMainCheckbox && !cbEnabled.Checked)
				return null;
			var parsed = SizeFormatter.ParseCommandLine(txtCommandLine.Text);
			return new CommandLineAction
			{
				Command = parsed.Command,
				Arguments = parsed.Arguments,
				RemoteHost = _Action?.RemoteHost,
				WorkingDirectory = _Action?.WorkingDirectory,
				Environment = _Action?.Environment,
				BackgroundMode = _Action?.BackgroundMode,
			};
		}
		set
		{
			_Action = value;
			cbEnabled.Checked = value != null;
			txtCommandLine.Text = value == null ? "" : (value.CommandLine ?? "").Trim();
			UpdateControls();
		}
	}

	/// <summary>Hides the on/off check box; the command is then always on.</summary>
	public bool HideMainCheckbox
	{
		get { return _HideMainCheckbox; }
		set
		{
			_HideMainCheckbox = value;
			cbEnabled.Visible = !value;
			txtCommandLine.Left = value ? 0 : cbEnabled.Right + 3;
			txtCommandLine.Width = Math.Max(0, Width - txtCommandLine.Left);
			UpdateControls();
		}
	}

	public bool ReadOnly
	{
		get { return txtCommandLine.ReadOnly; }
		set
		{
			txtCommandLine.ReadOnly = value;
			cbEnabled.Enabled = !value;
		}
	}

	private void UpdateControls()
	{
		txtCommandLine.Enabled = _HideMainCheckbox || cbEnabled.Checked;
	}

	private void cbEnabled_CheckedChanged(object sender, EventArgs e)
	{
		UpdateControls();
	}

	private void InitializeComponent()
	{
		this.cbEnabled = new CheckBox();
		this.txtCommandLine = new TextBox();
		this.SuspendLayout();
		//
		// cbEnabled
		//
		this.cbEnabled.AutoSize = true;
		this.cbEnabled.Location = new Point(0, 4);
		this.cbEnabled.Name = "cbEnabled";
		this.cbEnabled.Size = new Size(15, 14);
		this.cbEnabled.TabIndex = 0;
		this.cbEnabled.CheckedChanged += new EventHandler(this.cbEnabled_CheckedChanged);
		//
		// txtCommandLine
		//
		this.txtCommandLine.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		this.txtCommandLine.Location = new Point(18, 2);
		this.txtCommandLine.Name = "txtCommandLine";
		this.txtCommandLine.Size = new Size(232, 20);
		this.txtCommandLine.TabIndex = 1;
		this.txtCommandLine.Enabled = false;
		//
		// CommandLineEditor
		//
		this.Controls.Add(this.cbEnabled);
		this.Controls.Add(this.txtCommandLine);
		this.Name = "CommandLineEditor";
		this.Size = new Size(250, 24);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
