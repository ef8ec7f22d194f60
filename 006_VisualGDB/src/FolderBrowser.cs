using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Dialog that lets the user pick a local folder: a path box, a button opening the system folder
/// browser, and, when RelativeOptionText is set, a check box asking to save the path relatively.
/// </summary>
public class FolderBrowser : BaseForm2
{
	private TextBox txtPath;
	private Button bBrowse;
	private CheckBox cbRelative;
	private Button bOK;
	private Button bCancel;

	/// <summary>
	/// Folder the system browser starts its tree at.
	/// </summary>
	public Environment.SpecialFolder SelectedPath = Environment.SpecialFolder.Desktop;

	/// <summary>
	/// Folders already chosen elsewhere; picking one of them again is refused.
	/// </summary>
	public string[] KnownPaths;

	/// <summary>
	/// Settings key of the folder remembered from an earlier choice; the browser starts there
	/// when no current path is given.
	/// </summary>
	public string RememberedPathKey;

	/// <summary>
	/// Whether the relative-path check box starts checked.
	/// </summary>
	public bool RequireRelativePathes;

	/// <summary>
	/// Text of the relative-path check box; with null the check box is hidden.
	/// </summary>
	public string RelativeOptionText;

	public string CurrentPath
	{
		get { return txtPath.Text; }
		set { txtPath.Text = value ?? ""; }
	}

	public FolderBrowser()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Shows the dialog. saveRelatively returns the state of the relative-path check box (false
	/// when it is hidden).
	/// </summary>
	public DialogResult ShowDialog(out bool saveRelatively, bool showNewFolderButton)
	{
		cbRelative.Visible = RelativeOptionText != null;
		cbRelative.Text = RelativeOptionText ?? "";
		cbRelative.Checked = RequireRelativePathes;
		_ShowNewFolderButton = showNewFolderButton;
		if (string.IsNullOrEmpty(CurrentPath) && RememberedPathKey != null)
			CurrentPath = VisualGDB.Common_GUI.CommonGUIPreferences.Instance.TryGetPath(RememberedPathKey, null);
		DialogResult result = ShowDialog();
		saveRelatively = cbRelative.Visible && cbRelative.Checked;
		return result;
	}

	public DialogResult ShowDialog(bool showNewFolderButton)
	{
		bool unused;
		return ShowDialog(out unused, showNewFolderButton);
	}

	bool _ShowNewFolderButton = true;

	void OnBrowseClick(object sender, EventArgs e)
	{
		using (var dlg = new FolderBrowserDialog())
		{
			dlg.RootFolder = SelectedPath;
			dlg.ShowNewFolderButton = _ShowNewFolderButton;
			if (Directory.Exists(CurrentPath))
				dlg.SelectedPath = CurrentPath;
			if (dlg.ShowDialog(this) == DialogResult.OK)
				CurrentPath = dlg.SelectedPath;
		}
	}

	void OnPathChanged(object sender, EventArgs e)
	{
		bOK.Enabled = CurrentPath.Trim() != "";
	}

	void OnOKClick(object sender, EventArgs e)
	{
		string path = CurrentPath.Trim().TrimEnd('\\', '/');
		// A folder already in the caller's list would be listed twice, so the dialog stays open.
		if (KnownPaths != null && KnownPaths.Any(p => string.Equals((p ?? "").TrimEnd('\\', '/'), path, StringComparison.InvariantCultureIgnoreCase)))
		{
			MessageBox.Show(this, path + " is already in the list", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return;
		}
		CurrentPath = path;
		DialogResult = DialogResult.OK;
		Close();
	}

	private void InitializeComponent()
	{
		txtPath = new TextBox();
		bBrowse = new Button();
		cbRelative = new CheckBox();
		bOK = new Button();
		bCancel = new Button();
		SuspendLayout();

		txtPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
		txtPath.Location = new Point(12, 12);
		txtPath.Name = "txtPath";
		txtPath.Size = new Size(346, 20);
		txtPath.TabIndex = 0;
		txtPath.TextChanged += OnPathChanged;

		bBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
		bBrowse.Location = new Point(364, 10);
		bBrowse.Name = "bBrowse";
		bBrowse.Size = new Size(30, 23);
		bBrowse.TabIndex = 1;
		bBrowse.Text = "...";
		bBrowse.UseVisualStyleBackColor = true;
		bBrowse.Click += OnBrowseClick;

		cbRelative.AutoSize = true;
		cbRelative.Location = new Point(12, 40);
		cbRelative.Name = "cbRelative";
		cbRelative.TabIndex = 2;
		cbRelative.Visible = false;

		bOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		bOK.Enabled = false;
		bOK.Location = new Point(238, 68);
		bOK.Name = "bOK";
		bOK.Size = new Size(75, 23);
		bOK.TabIndex = 3;
		bOK.Text = "OK";
		bOK.UseVisualStyleBackColor = true;
		bOK.Click += OnOKClick;

		bCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
		bCancel.DialogResult = DialogResult.Cancel;
		bCancel.Location = new Point(319, 68);
		bCancel.Name = "bCancel";
		bCancel.Size = new Size(75, 23);
		bCancel.TabIndex = 4;
		bCancel.Text = "Cancel";
		bCancel.UseVisualStyleBackColor = true;

		AcceptButton = bOK;
		CancelButton = bCancel;
		ClientSize = new Size(406, 103);
		Controls.Add(txtPath);
		Controls.Add(bBrowse);
		Controls.Add(cbRelative);
		Controls.Add(bOK);
		Controls.Add(bCancel);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		Name = "FolderBrowser";
		Text = "Select Folder";
		ResumeLayout(false);
		PerformLayout();
	}
}
