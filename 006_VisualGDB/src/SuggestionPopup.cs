using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// The drop-down list of suggestions under a text box (or another IWindowHost). It shows the
/// items of a suggestion list with their images, narrows them to those starting with the typed
/// word (FilterItems), and hands the item the user picks back to the host through ProcessKey. Keys typed
/// while the list has the focus go on to the host, so typing is not interrupted.
/// </summary>
public class SuggestionPopup : Form
{
	const int MaxVisibleItems = 12;

	readonly IWindowHost _Host;
	readonly SuggestionSource _Source;
	readonly ListBox _List;
	readonly bool _CloseOnPick;
	ISuggestionList _Suggestions;
	Image[] _Images = new Image[0];
	IProjectInfo[] _AllItems = new IProjectInfo[0];
	string _Filter;

	/// <summary>A list over fixed suggestions.</summary>
	public SuggestionPopup(ISuggestionList list, IWindowHost host, bool closeOnPick)
		: this(host, closeOnPick)
	{
		SetList(list);
	}

	/// <summary>
	/// A list over a suggestion source, narrowed to the words that start with text (all words when
	/// text is null); FilterItems narrows it again as the user types.
	/// </summary>
	public SuggestionPopup(SuggestionSource source, string text, IWindowHost host, bool closeOnPick)
		: this(host, closeOnPick)
	{
		_Source = source ?? throw new ArgumentNullException(nameof(source));
		_Filter = text;
		SetList(source.CreateList(null));
		ApplyFilter(text);
	}

	SuggestionPopup(IWindowHost host, bool closeOnPick)
	{
		_Host = host ?? throw new ArgumentNullException(nameof(host));
		_CloseOnPick = closeOnPick;

		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		TopMost = true;
		KeyPreview = true;

		_List = new ListBox
		{
			Dock = DockStyle.Fill,
			BorderStyle = BorderStyle.FixedSingle,
			DrawMode = DrawMode.OwnerDrawFixed,
			IntegralHeight = false,
		};
		_List.DrawItem += OnDrawItem;
		_List.DoubleClick += (s, e) => Pick(Keys.Enter);
		Controls.Add(_List);
	}

	/// <summary>The list's background color; the default window color when not set.</summary>
	public Color ListBackColor
	{
		get => _List.BackColor;
		set => _List.BackColor = value.IsEmpty ? SystemColors.Window : value;
	}

	/// <summary>True while the list is shown.</summary>
	public bool IsShown => Visible;

	protected override bool ShowWithoutActivation => true;

	void SetList(ISuggestionList list)
	{
		_Suggestions = list;
		_Images = list?.ImageList?.OfType<Image>().ToArray() ?? new Image[0];
		_AllItems = list?.Items?.ToArray() ?? new IProjectInfo[0];
		_List.ItemHeight = Math.Max(Font.Height + 2, _Images.Length > 0 ? _Images.Max(i => i.Height) + 2 : 0);
		ApplyFilter(_Filter);
	}

	void ApplyFilter(string prefix)
	{
		_Filter = prefix;
		var matching = string.IsNullOrEmpty(prefix) ? _AllItems : _AllItems.Where(i => i.Name != null && i.Name.StartsWith(prefix, StringComparison.Ordinal)).ToArray();

		_List.BeginUpdate();
		try
		{
			_List.Items.Clear();
			foreach (var item in matching)
				_List.Items.Add(item);
			if (_List.Items.Count > 0)
				_List.SelectedIndex = 0;
		}
		finally
		{
			_List.EndUpdate();
		}
	}

	/// <summary>Hides the list.</summary>
	public void HideList()
	{
		if (Visible)
			Hide();
	}

	/// <summary>
	/// Shows the list under the host, or above it when there is no room below. With focus set
	/// the list takes the keyboard; otherwise the host keeps it.
	/// </summary>
	public void ShowList(bool focus)
	{
		Rectangle anchor = _Host.Bounds;
		int width = Math.Max(anchor.Width, 200);
		int rows = Math.Max(1, Math.Min(MaxVisibleItems, _List.Items.Count));
		ClientSize = new Size(width, rows * _List.ItemHeight + 2);

		Rectangle screen = Screen.FromRectangle(anchor).WorkingArea;
		int x = Math.Max(screen.Left, Math.Min(anchor.Left, screen.Right - Width));
		int y = anchor.Bottom;
		if (y + Height > screen.Bottom)
			y = Math.Max(screen.Top, anchor.Top - Height);
		Location = new Point(x, y);

		if (!Visible)
			Show(_Host.HostControl?.FindForm());
		if (focus)
		{
			Activate();
			_List.Focus();
		}
	}

	/// <summary>
	/// Narrows the list to the items starting with text and selects the first. When nothing
	/// matches, the list is hidden, unless keepOpen is set.
	/// </summary>
	public void FilterItems(string text, bool keepOpen)
	{
		if (_Source != null)
			SetList(_Source.CreateList(null));
		ApplyFilter(text);
		if (_List.Items.Count == 0 && !keepOpen)
			HideList();
		else if (Visible)
			ShowList(false);
	}

	/// <summary>
	/// Completes a partial word: the one matching word, or else the longest start that all the
	/// matching words share. Returns null when no word matches or nothing would be added.
	/// </summary>
	public string CompleteWord(string prefix)
	{
		prefix = prefix ?? "";
		var names = _AllItems.Select(i => i.Name).Where(n => n != null && n.StartsWith(prefix, StringComparison.Ordinal)).ToArray();
		if (names.Length == 0)
			return null;
		if (names.Length == 1)
			return names[0];

		string common = names[0];
		foreach (var name in names.Skip(1))
		{
			int len = 0;
			while (len < common.Length && len < name.Length && common[len] == name[len])
				len++;
			common = common.Substring(0, len);
		}
		return common.Length > prefix.Length ? common : null;
	}

	/// <summary>Reloads the items from the suggestion list and redraws them.</summary>
	public void Reload()
	{
		SetList(_Source != null ? _Source.CreateList(null) : _Suggestions);
		_List.Invalidate();
	}

	void Pick(Keys key)
	{
		if (!(_List.SelectedItem is IProjectInfo item))
			return;
		if (_CloseOnPick)
			HideList();
		_Host.ProcessKey(item, key);
	}

	protected override void OnKeyDown(KeyEventArgs args)
	{
		switch (args.KeyCode)
		{
			case Keys.Enter:
			case Keys.Tab:
				Pick(args.KeyCode);
				args.Handled = true;
				return;
			case Keys.Escape:
				HideList();
				_Host.HostControl?.Focus();
				args.Handled = true;
				return;
			case Keys.Up:
			case Keys.Down:
			case Keys.PageUp:
			case Keys.PageDown:
				// Moving through the list is the list's own job.
				break;
			default:
				// Anything else is typing: it goes back to the host.
				_Host.HostControl?.Focus();
				break;
		}
		base.OnKeyDown(args);
	}

	protected override void OnKeyPress(KeyPressEventArgs args)
	{
		if (args.KeyChar == ' ')
		{
			Pick(Keys.Space);
			args.Handled = true;
			return;
		}
		base.OnKeyPress(args);
	}

	void OnDrawItem(object sender, DrawItemEventArgs args)
	{
		args.DrawBackground();
		if (args.Index < 0 || args.Index >= _List.Items.Count)
			return;

		var item = (IProjectInfo)_List.Items[args.Index];
		int x = args.Bounds.Left + 2;
		if (item.Id >= 0 && item.Id < _Images.Length)
		{
			var image = _Images[item.Id];
			args.Graphics.DrawImage(image, x, args.Bounds.Top + (args.Bounds.Height - image.Height) / 2, image.Width, image.Height);
			x += image.Width + 3;
		}

		// The label (IProjectInfo.Path) is shown when the item has one, else the word.
		string text = string.IsNullOrEmpty(item.Path) ? item.Name : item.Path;
		TextRenderer.DrawText(args.Graphics, text, args.Font, new Point(x, args.Bounds.Top + 1), args.ForeColor);
		args.DrawFocusRectangle();
	}
}
