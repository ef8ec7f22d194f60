using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using MeldeTia.Tools;

/// <summary>
/// A text box holding a file (or folder) path, with a "..." button that browses for it locally,
/// or on the remote host when one is set.
/// </summary>
[DefaultEvent("PathChanged")]
public class PathTextBox : FileSelectorBase
{
	/// <summary>
	/// Lets a handler rewrite a path by reference.
	/// </summary>
	public delegate void PathChangedHandler(object sender, ref string path);

	private TextBox _TxtPath;
	private Button _BtnBrowse;

	/// <summary>
	/// Called with the current text before the dialog is shown; may change where it starts.
	/// </summary>
	public event PathChangedHandler PathExpanding;
	/// <summary>
	/// Called with the path the user picked; may rewrite it before it goes into the text box.
	/// Not called when the dialog is cancelled.
	/// </summary>
	public event PathChangedHandler FixSelectedPath;
	/// <summary>
	/// Raised whenever the path text changes, typed or picked.
	/// </summary>
	public event EventHandler PathChanged;

	[DefaultValue(null)]
	public string OpenDialogTitle { get; set; }

	[DefaultValue(RemoteFileDialog.DialogMode.Open)]
	public RemoteFileDialog.DialogMode OpenFileMode { get; set; } = RemoteFileDialog.DialogMode.Open;

	/// <summary>
	/// Browse for a folder instead of a file (local browsing only).
	/// </summary>
	[DefaultValue(false)]
	public bool UseFolderDialog { get; set; }

	/// <summary>
	/// The path the dialog starts from while the text box is empty (the selector's DefaultPath).
	/// </summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string InitialPath { get { return DefaultPath; } set { DefaultPath = value; } }

	/// <summary>
	/// Directory that relative paths in the text box are taken from when browsing locally; the
	/// dialog also starts there while the box and InitialPath are empty.
	/// </summary>
	[DefaultValue(null)]
	public string BaseDirectory { get; set; }

	// The names that the older settings forms use for the same settings.

	/// <summary>The dialog filter (see Filter).</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string filter { get { return Filter; } set { Filter = value; } }

	/// <summary>The dialog filter (see Filter).</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string FileDialogFilter { get { return Filter; } set { Filter = value; } }

	/// <summary>Browse for a folder (see UseFolderDialog).</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public bool directoryMode { get { return UseFolderDialog; } set { UseFolderDialog = value; } }

	/// <summary>The directory relative paths refer to (see BaseDirectory).</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string referenceForRelativePaths { get { return BaseDirectory; } set { BaseDirectory = value; } }

	/// <summary>Open or save dialog (see OpenFileMode).</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public RemoteFileDialog.DialogMode Mode { get { return OpenFileMode; } set { OpenFileMode = value; } }

	/// <summary>Browse on RemoteHost when it names a host; false keeps browsing on this machine.</summary>
	[DefaultValue(true)]
	public bool UseRemoteHost { get; set; } = true;

	/// <summary>The directory remote browsing starts in while the box is empty; null for the host's default.</summary>
	[DefaultValue(null)]
	public string RemoteDirectory { get; set; }

	/// <summary>The host to browse on; null browses locally (see RemoteHost).</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public ZalmeZa.Commands.RemoteHostSettings ShowRemote { get { return RemoteHost; } set { RemoteHost = value; } }

	/// <summary>Rewrites the picked path (see FixSelectedPath).</summary>
	public event PathChangedHandler OnAdjustinitial
	{
		add { FixSelectedPath += value; }
		remove { FixSelectedPath -= value; }
	}

	/// <summary>The title of the browse dialog (see OpenDialogTitle).</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string PromptTemplate { get { return OpenDialogTitle; } set { OpenDialogTitle = value; } }

	/// <summary>The path text changed (see PathChanged).</summary>
	public event EventHandler SettingsChanged
	{
		add { PathChanged += value; }
		remove { PathChanged -= value; }
	}

	/// <summary>The path text changed (see PathChanged).</summary>
	public event EventHandler ValueChanged
	{
		add { PathChanged += value; }
		remove { PathChanged -= value; }
	}

	[DefaultValue(true)]
	public bool BrowseEnabled
	{
		get { return _BtnBrowse.Enabled; }
		set { _BtnBrowse.Enabled = value; }
	}

	protected override Control InnerControl => _TxtPath;

	public override string Text
	{
		get { return _TxtPath.Text; }
		set { _TxtPath.Text = value ?? ""; }
	}

	public string ControlName
	{
		get { return Name; }
		set
		{
			_TxtPath.Name = value + "_txtPath";
			_BtnBrowse.Name = value + "_btnBrowse";
			Name = value;
		}
	}

	public PathTextBox()
	{
		_TxtPath = new TextBox();
		_BtnBrowse = new Button();
		SuspendLayout();
		_BtnBrowse.Text = "...";
		_BtnBrowse.Dock = DockStyle.Right;
		_BtnBrowse.Width = 26;
		_BtnBrowse.Click += btnBrowse_Click;
		_TxtPath.Dock = DockStyle.Fill;
		_TxtPath.TextChanged += (s, e) => PathChanged?.Invoke(this, e);
		Controls.Add(_TxtPath);
		Controls.Add(_BtnBrowse);
		Height = _TxtPath.PreferredHeight;
		ResumeLayout(false);
	}

	void btnBrowse_Click(object sender, EventArgs e)
	{
		string text = string.IsNullOrEmpty(Text) ? InitialPath ?? BaseDirectory ?? "" : Text;
		PathExpanding?.Invoke(this, ref text);
		string selected;
		try
		{
			selected = Browse(text);
		}
		catch (Exception ex)
		{
			MessageBox.Show(ex.Message, "Browse", MessageBoxButtons.OK, MessageBoxIcon.Error);
			return;
		}
		if (selected == null)
			return;
		selected = NormalizePickedPath(selected);
		FixSelectedPath?.Invoke(this, ref selected);
		Text = selected;
	}

	string Browse(string current)
	{
		if (UseRemoteHost && !string.IsNullOrEmpty(RemoteHost?.HostName))
			return BrowseForFile(current, RemoteHost, RemoteDirectory, OpenFileMode);

		string dir = null;
		try
		{
			if (current != "" && !string.IsNullOrEmpty(BaseDirectory) && !Path.IsPathRooted(current))
				current = Path.Combine(BaseDirectory, current);
			if (current != "")
				dir = Directory.Exists(current) ? current : Path.GetDirectoryName(Path.GetFullPath(current));
		}
		catch (ArgumentException)
		{
		}

		if (UseFolderDialog)
		{
			using (FolderBrowserDialog dlg = new FolderBrowserDialog())
			{
				dlg.Description = OpenDialogTitle;
				dlg.SelectedPath = dir ?? "";
				return dlg.ShowDialog(this) == DialogResult.OK ? dlg.SelectedPath : null;
			}
		}

		using (FileDialog dlg = OpenFileMode == RemoteFileDialog.DialogMode.Save ? (FileDialog)new SaveFileDialog() : new OpenFileDialog())
		{
			dlg.Filter = Filter ?? "";
			if (OpenDialogTitle != null)
				dlg.Title = OpenDialogTitle;
			dlg.InitialDirectory = dir ?? "";
			dlg.FileName = current == "" || Directory.Exists(current) ? "" : Path.GetFileName(current);
			return dlg.ShowDialog(this) == DialogResult.OK ? dlg.FileName : null;
		}
	}

	/// <summary>
	/// Browses the file system of the given host. Returns the picked path, or null when cancelled.
	/// </summary>
	public static string BrowseForFile(string initialPath, ZalmeZa.Commands.RemoteHostSettings host, string initialDir, RemoteFileDialog.DialogMode mode)
	{
		using (TargetController session = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(host, AccessFlags8.None, null))
			return RemoteFileDialog.BrowseForFile(new MessageHandler(session.OpenSession), string.IsNullOrEmpty(initialPath) ? null : initialPath, initialDir, host.HostName, mode);
	}
}
