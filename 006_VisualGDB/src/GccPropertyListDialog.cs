using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BSPEngine;

/// <summary>
/// Edits a list of GCC flags: the known on/off flags (from the GCC flag list) are check boxes and
/// the flags typed in the text box below are kept as they are. CustomPropertyValue is the whole
/// flag string, read when the dialog opens and written when it is closed with OK.
/// </summary>
internal class GccPropertyListDialog : Form
{
	readonly CheckedListBox _Known = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true };
	readonly TextBox _Text = new TextBox { Dock = DockStyle.Bottom };
	PropertyList _Flags;

	public GccPropertyListDialog()
	{
		Text = "GCC Flags";
		FormBorderStyle = FormBorderStyle.SizableToolWindow;
		Size = new Size(480, 420);
		ShowInTaskbar = false;
		var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
		var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
		var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
		buttons.Controls.Add(cancel);
		buttons.Controls.Add(ok);
		Controls.Add(_Known);
		Controls.Add(_Text);
		Controls.Add(buttons);
		AcceptButton = ok;
		CancelButton = cancel;
		_Known.ItemCheck += (s, e) => BeginInvoke(new Action(UpdateText));
	}

	/// <summary>The known flags the check boxes offer (the GCC flag list).</summary>
	public PropertyList AvailableForStandardGCCFlags
	{
		get => _Flags;
		set
		{
			_Flags = value;
			Fill(CustomPropertyValue);
		}
	}

	/// <summary>The flags as one string, separated by spaces.</summary>
	public string CustomPropertyValue
	{
		get => _Text.Text;
		set => Fill(value);
	}

	IEnumerable<KeyValuePair<string, string>> KnownFlags()
	{
		foreach (var group in _Flags?.PropertyGroups ?? new List<PropertyGroup>())
			foreach (var entry in (group.Properties ?? new List<PropertyEntry>()).OfType<PropertyEntry.Boolean>())
			{
				string word = entry.ValueForTrue ?? entry.UniqueID;
				if (!string.IsNullOrEmpty(word))
					yield return new KeyValuePair<string, string>(word, string.IsNullOrEmpty(entry.Name) || entry.Name == word ? word : word + " - " + entry.Name);
			}
	}

	void Fill(string flags)
	{
		var words = (flags ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
		_Known.Items.Clear();
		foreach (var flag in KnownFlags())
			_Known.Items.Add(new FlagItem(flag.Key, flag.Value), words.Contains(flag.Key));
		_Text.Text = string.Join(" ", words);
	}

	/// <summary>The checked known flags are added to the text and the unchecked ones removed; other flags stay.</summary>
	void UpdateText()
	{
		var words = _Text.Text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
		for (int i = 0; i < _Known.Items.Count; i++)
		{
			var item = (FlagItem)_Known.Items[i];
			bool on = _Known.GetItemChecked(i);
			if (on && !words.Contains(item.Word))
				words.Add(item.Word);
			else if (!on)
				words.RemoveAll(w => w == item.Word);
		}
		_Text.Text = string.Join(" ", words);
	}

	/// <summary>Shows the dialog over the active window of the application, or in the middle of the screen without one.</summary>
	public DialogResult ShowDialogSafeCentered()
	{
		var owner = Form.ActiveForm;
		StartPosition = owner != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
		return owner != null ? ShowDialog(owner) : ShowDialog();
	}

	class FlagItem
	{
		public readonly string Word;
		readonly string _Label;

		public FlagItem(string word, string label)
		{
			Word = word;
			_Label = label;
		}

		public override string ToString() => _Label;
	}
}
