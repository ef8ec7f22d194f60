using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalmeZa.Commands;

/// <summary>
/// A one-line text box that holds a separated list (directories, names or NAME=value variables),
/// with a "..." button that opens the list in an editor dialog, one item a row.
/// </summary>
[DefaultEvent("ValueChanged")]
public class ListEditorControl : UserControl
{
	/// <summary>
	/// What the items of the list are; it picks the dialog the "..." button opens.
	/// </summary>
	public enum EditorKind
	{
		StringList,
		Directory,
		DirectoryRecursive,
		VariableList,
	}

	/// <summary>
	/// What the editor dialog knows about an item the user picked. Handled is set when the user
	/// asked for the path to be stored relatively.
	/// </summary>
	public class EditorState
	{
		public bool Handled;
	}

	/// <summary>
	/// Lets a handler rewrite an item the user picked or typed, before it goes into the list.
	/// The state is null when no dialog option feeds it.
	/// </summary>
	public delegate void EditingHandler(object sender, ref string value, EditorState state);

	/// <summary>
	/// Lets a handler rewrite a stored item for display or browsing (for example, a relative path
	/// into a full one).
	/// </summary>
	public delegate void TextTransformHandler(object sender, ref string value);

	private TextBox _TxtValue;
	private Button _BtnEdit;
	private EditorKind _ListType = EditorKind.StringList;
	private string _Separator = ";";

	/// <summary>Raised whenever the text of the list changes, typed or edited in the dialog.</summary>
	public event EventHandler ValueChanged;
	/// <summary>Called for each item the user adds or edits in the dialog.</summary>
	public event EditingHandler Editing;
	/// <summary>Called with a stored item before the dialog browses from it.</summary>
	public event TextTransformHandler TextTransforming;

	[DefaultValue(EditorKind.StringList)]
	public EditorKind ListType
	{
		get { return _ListType; }
		set { _ListType = value; }
	}

	/// <summary>
	/// Whether the items are directories. Setting it switches between a directory list and a plain
	/// string list.
	/// </summary>
	[DefaultValue(false)]
	public bool DirectoryMode
	{
		get { return _ListType == EditorKind.Directory || _ListType == EditorKind.DirectoryRecursive; }
		set
		{
			if (value != DirectoryMode)
				_ListType = value ? EditorKind.Directory : EditorKind.StringList;
		}
	}

	/// <summary>
	/// Lets files and folders dragged from the shell be dropped on the control; each dropped path
	/// is added to the list.
	/// </summary>
	[DefaultValue(false)]
	public bool ShellExtensionHackEnabled
	{
		get { return AllowDrop; }
		set { AllowDrop = value; }
	}

	/// <summary>The text between two items in the one-line form. An empty value means ";".</summary>
	[DefaultValue(";")]
	public string Separator
	{
		get { return _Separator; }
		set { _Separator = string.IsNullOrEmpty(value) ? ";" : value; }
	}

	/// <summary>The folder a directory browser starts from when a new item is added.</summary>
	[DefaultValue(null)]
	public string DefaultValue { get; set; }

	public override string Text
	{
		get { return _TxtValue.Text; }
		set { _TxtValue.Text = value ?? ""; }
	}

	public string ControlName
	{
		get { return Name; }
		set
		{
			_TxtValue.Name = value + "_txtValue";
			_BtnEdit.Name = value + "_btnEdit";
			Name = value;
		}
	}

	/// <summary>
	/// The items of the list: the text split at the separator, each trimmed, empty ones left out.
	/// Setting null or an empty array clears the text.
	/// </summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[Browsable(false)]
	public string[] Items
	{
		get { return SplitItems(Text, Separator); }
		set { Text = value == null ? "" : string.Join(Separator, value.Where(v => !string.IsNullOrEmpty(v))); }
	}

	/// <summary>Same as <see cref="Items"/>.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[Browsable(false)]
	public string[] Values
	{
		get { return Items; }
		set { Items = value; }
	}

	/// <summary>Same as <see cref="Items"/>.</summary>
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	[Browsable(false)]
	public string[] ContentControl
	{
		get { return Items; }
		set { Items = value; }
	}

	public ListEditorControl()
	{
		_TxtValue = new TextBox();
		_BtnEdit = new Button();
		SuspendLayout();
		_BtnEdit.Text = "...";
		_BtnEdit.Dock = DockStyle.Right;
		_BtnEdit.Width = 26;
		_BtnEdit.Click += btnEdit_Click;
		_TxtValue.Dock = DockStyle.Fill;
		_TxtValue.TextChanged += (s, e) => ValueChanged?.Invoke(this, e);
		Controls.Add(_TxtValue);
		Controls.Add(_BtnEdit);
		Height = _TxtValue.PreferredHeight;
		ResumeLayout(false);
	}

	/// <summary>
	/// Splits a one-line list at the separator. Items are trimmed; empty ones are left out.
	/// </summary>
	public static string[] SplitItems(string text, string separator)
	{
		if (string.IsNullOrEmpty(text))
			return new string[0];
		return text.Split(new[] { string.IsNullOrEmpty(separator) ? ";" : separator }, StringSplitOptions.None)
			.Select(s => s.Trim())
			.Where(s => s != "")
			.ToArray();
	}

	void btnEdit_Click(object sender, EventArgs e)
	{
		string[] result = DirectoryMode ? EditDirectories(Items) : EditStrings(Items);
		if (result == null)
			return;

		if (_ListType == EditorKind.VariableList)
		{
			// Each entry must be NAME=value or a "<setup file" line; a bad one is refused and the
			// text is left as it was.
			ModifiedEnvirionment env;
			string joined = string.Join("|", result);
			if (!ModifiedEnvirionment.TestConversionFromSingleString(joined, out env))
			{
				MessageBox.Show(this, "Each variable must be given as NAME=value.", "Edit Variables", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
		}

		Items = result;
	}

	string[] EditStrings(string[] items)
	{
		using (ListEditForm form = new ListEditForm(Editing, TextTransforming))
		{
			form.Text = _ListType == EditorKind.VariableList ? "Edit Variables" : "Edit List";
			form.Items = items;
			return form.ShowDialog(this) == DialogResult.OK ? form.Items : null;
		}
	}

	string[] EditDirectories(string[] items)
	{
		using (BaseForm form = new BaseForm())
		{
			DirectoryListEditControl editor = new DirectoryListEditControl
			{
				Dock = DockStyle.Fill,
				Padding = new Padding(10),
				InitialPath = DefaultValue,
				// The handler of a recursive directory list stores paths relatively when asked, so
				// the browser offers that option.
				SaveRelative = _ListType == EditorKind.DirectoryRecursive,
			};
			if (Editing != null)
				editor.PathChosen += Editing;
			if (TextTransforming != null)
				editor.PathResolving += TextTransforming;
			editor.Items = items;
			form.Text = "Edit Directories";
			form.ClientSize = new Size(484, 262);
			form.MinimumSize = new Size(242, 152);
			form.Controls.Add(editor);
			form.Controls.SetChildIndex(editor, 0);
			return form.ShowDialog(this) == DialogResult.OK ? editor.Items : null;
		}
	}

	protected override void OnDragEnter(DragEventArgs drgevent)
	{
		base.OnDragEnter(drgevent);
		if (drgevent.Data != null && drgevent.Data.GetDataPresent(DataFormats.FileDrop))
			drgevent.Effect = DragDropEffects.Copy;
	}

	protected override void OnDragDrop(DragEventArgs drgevent)
	{
		base.OnDragDrop(drgevent);
		string[] dropped = drgevent.Data?.GetData(DataFormats.FileDrop) as string[];
		if (dropped == null || dropped.Length == 0)
			return;
		List<string> items = new List<string>(Items);
		foreach (string path in dropped)
		{
			string item = path;
			Editing?.Invoke(this, ref item, null);
			if (!string.IsNullOrEmpty(item) && !items.Contains(item))
				items.Add(item);
		}
		Items = items.ToArray();
	}
}
