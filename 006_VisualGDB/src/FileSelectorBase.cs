using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ZalmeZa.Commands;

/// <summary>
/// Base of the path selector controls (a text or combo box with a browse button): the inner
/// control holds the path; the base adds the placeholder shown while it is empty, the file
/// filter of the browse dialog, the default path, the remote host paths are picked on and the
/// resolution of relative paths and macros against a project.
/// </summary>
public abstract class FileSelectorBase : UserControl
{
	string _Placeholder;
	bool _ShowPlaceholder = true;

	/// <summary>The control holding the path (a text box or a combo box).</summary>
	protected abstract Control InnerControl { get; }

	public override string Text
	{
		get => InnerControl?.Text ?? base.Text;
		set
		{
			if (InnerControl != null)
				InnerControl.Text = value;
			else
				base.Text = value;
		}
	}

	/// <summary>The text shown in the empty box (Windows cue banner).</summary>
	[DefaultValue(null)]
	public string Placeholder
	{
		get => _Placeholder;
		set { _Placeholder = value; UpdatePlaceholder(); }
	}

	[DefaultValue(true)]
	public bool ShowPlaceholder
	{
		get => _ShowPlaceholder;
		set { _ShowPlaceholder = value; UpdatePlaceholder(); }
	}

	/// <summary>The file filter of the browse dialog ("Name|*.ext|..."); null for all files.</summary>
	[DefaultValue(null)]
	public string Filter { get; set; }

	/// <summary>The file filter of the browse dialog (see Filter).</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string OpenFileFilter { get => Filter; set => Filter = value; }

	/// <summary>An empty path is acceptable; the forms that check their inputs read it.</summary>
	[DefaultValue(false)]
	public bool IsOptional { get; set; }

	/// <summary>
	/// A picked path is written with forward slashes (for paths a Unix-style tool reads) instead
	/// of the backslashes the Windows dialogs give.
	/// </summary>
	[DefaultValue(false)]
	public bool KeepForwardSlashes { get; set; }

	/// <summary>A path picked in a dialog as the box takes it (see KeepForwardSlashes).</summary>
	protected string NormalizePickedPath(string path)
	{
		if (path != null && KeepForwardSlashes)
			return path.Replace('\\', '/');
		return path;
	}

	/// <summary>The path used while the box is empty, and where browsing starts then.</summary>
	[DefaultValue(null)]
	public string DefaultPath { get; set; }

	/// <summary>Whether ResolvedPath expands macros and makes relative paths absolute.</summary>
	[DefaultValue(true)]
	public bool AutoResolvePaths { get; set; } = true;

	/// <summary>The project whose macros and directory paths are resolved against; null for none.</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DefaultValue(null)]
	internal ProjectContext4 Project { get; set; }

	/// <summary>The host paths are picked on; null for this machine.</summary>
	[Browsable(false)]
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[DefaultValue(null)]
	public RemoteHostSettings RemoteHost { get; set; }

	/// <summary>
	/// The path the box stands for: its text (or the default path when it is empty), with the
	/// project's macros expanded and a relative path taken from the default path's folder when
	/// AutoResolvePaths is set.
	/// </summary>
	[Browsable(false)]
	public string ResolvedPath
	{
		get
		{
			string path = string.IsNullOrEmpty(Text) ? DefaultPath : Text;
			if (!AutoResolvePaths || string.IsNullOrEmpty(path))
				return path;
			if (Project?.CommandTransformer != null && path.Contains("$("))
				path = Project.CommandTransformer.ExpandVariables(path);
			if (!Path.IsPathRooted(path) && !string.IsNullOrEmpty(DefaultPath) && Path.IsPathRooted(DefaultPath) && !ReferenceEquals(path, DefaultPath))
				path = Path.Combine(DefaultPath, path);
			return path;
		}
	}

	/// <summary>
	/// The host to browse on: the given one, else RemoteHost; null (this machine) when neither
	/// names a host.
	/// </summary>
	protected RemoteHostSettings ResolveHost(RemoteHostSettings host)
	{
		var result = host ?? RemoteHost;
		return string.IsNullOrEmpty(result?.HostName) ? null : result;
	}

	/// <summary>
	/// Expands the project's macros in a path about to be browsed, so that the dialog starts in the
	/// folder it names. Returns the project's variables when the path had macros (CollapseMacros
	/// then puts them back into the picked path), else null.
	/// </summary>
	protected VariableManager ExpandMacros(ref string path)
	{
		var variables = AutoResolvePaths ? Project?.CommandTransformer : null;
		if (variables == null || path == null || !path.Contains("$("))
			return null;
		path = variables.ExpandVariables(path);
		return variables;
	}

	/// <summary>
	/// Writes a picked path with the macros of the variables ExpandMacros returned, where the path
	/// lies under their values; with no variables the path stays as it is.
	/// </summary>
	protected void CollapseMacros(VariableManager variables, ref string path)
	{
		if (variables != null && !string.IsNullOrEmpty(path))
			path = variables.ToMacroPath(path);
	}

	protected override void OnHandleCreated(EventArgs e)
	{
		base.OnHandleCreated(e);
		UpdatePlaceholder();
	}

	const int EM_SETCUEBANNER = 0x1501, CB_SETCUEBANNER = 0x1703;

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

	void UpdatePlaceholder()
	{
		var inner = InnerControl;
		if (inner == null || !inner.IsHandleCreated || Environment.OSVersion.Platform != PlatformID.Win32NT)
			return;
		string text = _ShowPlaceholder ? (_Placeholder ?? "") : "";
		try
		{
			SendMessage(inner.Handle, inner is ComboBox ? CB_SETCUEBANNER : EM_SETCUEBANNER, IntPtr.Zero, text);
		}
		catch (EntryPointNotFoundException)
		{
		}
		catch (DllNotFoundException)
		{
		}
	}
}
