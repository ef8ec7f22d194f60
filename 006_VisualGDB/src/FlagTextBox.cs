using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BSPEngine;

/// <summary>
/// A text box for a list of compiler or linker flags (or plain words) with a button that opens a
/// list of the known flags: each on/off entry of the flag template (a property list, from
/// TemplateFile or given to Configure) adds or removes its word in the text.
/// </summary>
public class FlagTextBox : UserControl
{
	public enum TextBoxKind
	{
		/// <summary>Command-line flags, kept as typed.</summary>
		Flags,
		/// <summary>A list of words separated by spaces.</summary>
		WordList,
	}

	readonly TextBox _Text;
	readonly Button _Browse;
	PropertyList _Template;
	string _TemplateFile;

	public TextBoxKind Kind { get; set; }

	/// <summary>A name for the control that the page's settings refer to it by.</summary>
	public string ControlName { get; set; }

	/// <summary>Raised when the text changes.</summary>
	public event EventHandler ValueChanged;

	public FlagTextBox()
	{
		_Text = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
		_Browse = new Button { Text = "...", Anchor = AnchorStyles.Right | AnchorStyles.Top, Width = 28 };
		Controls.Add(_Text);
		Controls.Add(_Browse);
		_Text.TextChanged += (s, e) => ValueChanged?.Invoke(this, EventArgs.Empty);
		_Browse.Click += (s, e) => ShowFlagList();
		Height = _Text.PreferredHeight;
		LayoutChildren();
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		LayoutChildren();
	}

	void LayoutChildren()
	{
		_Browse.Height = _Text.PreferredHeight;
		_Browse.Location = new Point(Math.Max(0, Width - _Browse.Width), 0);
		_Text.Location = new Point(0, 0);
		_Text.Width = Math.Max(0, Width - _Browse.Width - 2);
	}

	public override string Text
	{
		get => _Text.Text;
		set => _Text.Text = value ?? "";
	}

	/// <summary>The words of the text (split at whitespace); setting it joins them with spaces.</summary>
	public string[] Items
	{
		get => (_Text.Text ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		set => _Text.Text = string.Join(" ", value ?? new string[0]);
	}

	/// <summary>The property list file the known flags are read from; null for none.</summary>
	public string TemplateFile
	{
		get => _TemplateFile;
		set
		{
			_TemplateFile = value;
			_Template = null;
		}
	}

	/// <summary>Uses the given list of known flags instead of a template file.</summary>
	public void Configure(PropertyList template)
	{
		_Template = template;
		_TemplateFile = null;
	}

	PropertyList LoadTemplate()
	{
		if (_Template == null && !string.IsNullOrEmpty(_TemplateFile) && File.Exists(_TemplateFile))
			_Template = XmlTools.LoadObject<PropertyList>(_TemplateFile);
		return _Template;
	}

	/// <summary>
	/// The on/off flags of the template with the word each one stands for.
	/// </summary>
	IEnumerable<KeyValuePair<string, PropertyEntry.Boolean>> KnownFlags()
	{
		var template = LoadTemplate();
		if (template == null)
			yield break;
		foreach (var group in template.PropertyGroups ?? new List<PropertyGroup>())
			foreach (var entry in (group.Properties ?? new List<PropertyEntry>()).OfType<PropertyEntry.Boolean>())
			{
				string word = entry.ValueForTrue ?? entry.UniqueID;
				if (!string.IsNullOrEmpty(word))
					yield return new KeyValuePair<string, PropertyEntry.Boolean>(word, entry);
			}
	}

	void ShowFlagList()
	{
		var flags = KnownFlags().ToList();
		if (flags.Count == 0)
		{
			MessageBox.Show(this, "No known flags are defined for this setting.", ControlName ?? Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
			return;
		}

		var current = new HashSet<string>(Items);
		using (var form = new Form { Text = ControlName ?? Name, FormBorderStyle = FormBorderStyle.SizableToolWindow, StartPosition = FormStartPosition.CenterParent, Size = new Size(420, 360), ShowInTaskbar = false })
		{
			var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
			foreach (var flag in flags)
				list.Items.Add(new FlagItem(flag.Key, flag.Value), current.Contains(flag.Key));
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			form.Controls.Add(list);
			form.Controls.Add(ok);
			form.AcceptButton = ok;
			if (form.ShowDialog(this) != DialogResult.OK)
				return;

			var words = Items.ToList();
			for (int i = 0; i < list.Items.Count; i++)
			{
				var item = (FlagItem)list.Items[i];
				bool on = list.GetItemChecked(i);
				if (on && !words.Contains(item.Word))
					words.Add(item.Word);
				else if (!on)
					words.RemoveAll(w => w == item.Word);
			}
			Items = words.ToArray();
		}
	}

	class FlagItem
	{
		public readonly string Word;
		readonly PropertyEntry.Boolean _Entry;

		public FlagItem(string word, PropertyEntry.Boolean entry)
		{
			Word = word;
			_Entry = entry;
		}

		public override string ToString() => string.IsNullOrEmpty(_Entry.Name) || _Entry.Name == Word ? Word : Word + " - " + _Entry.Name;
	}
}
