/*
 * Lists one cache entry's directory mappings and runs actions on them. The constructor lays out a
 * three-column list and three buttons, then calls Reload to fill one row per mapping. Synchronize
 * and RemoveSelected read the selected rows through each row's Tag and call into the entry. Both
 * then call Reload, so the list always shows the entry's current state.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ZalmeZa.Commands;

/// <summary>
/// Shows the remote directories that one host's include directory cache holds (with the local
/// copy and whether it was synchronized) and lets the user synchronize them again or drop them.
/// </summary>
internal class CacheEditorDialog : FormBase
{
	readonly BuildHelpers.CacheEntry _Entry;
	readonly ListView _List = new ListView();
	/// <summary>
	/// Passed by ref to TryResolveHost, so whatever host it leaves here is reused by later
	/// Synchronize clicks in the same dialog.
	/// </summary>
	RemoteHostSettings _Host;

	public CacheEditorDialog(BuildHelpers.CacheEntry entry)
	{
		_Entry = entry ?? throw new ArgumentNullException(nameof(entry));
		_Host = entry.Host;
		Text = "Cached Directories of " + entry.Info;
		StartPosition = FormStartPosition.CenterParent;
		ShowInTaskbar = false;
		ClientSize = new System.Drawing.Size(620, 320);

		_List.View = View.Details;
		_List.FullRowSelect = true;
		_List.HideSelection = false;
		_List.Columns.Add("Remote directory", 250);
		_List.Columns.Add("Local copy", 250);
		_List.Columns.Add("Synchronized", 90);
		// The list ends 12 pixels from the right edge (12 + 596 = 620 - 12). The buttons sit at y
		// 282, 10 pixels below the list.
		_List.SetBounds(12, 12, 596, 260);
		_List.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

		var resync = new Button { Text = "Synchronize", Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
		resync.SetBounds(12, 282, 100, 26);
		resync.Click += (s, e) => Synchronize();
		var remove = new Button { Text = "Remove", Anchor = AnchorStyles.Bottom | AnchorStyles.Left };
		remove.SetBounds(118, 282, 100, 26);
		remove.Click += (s, e) => RemoveSelected();
		var close = new Button { Text = "Close", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
		close.SetBounds(533, 282, 75, 26);

		Controls.Add(_List);
		Controls.Add(resync);
		Controls.Add(remove);
		Controls.Add(close);
		// Enter and Esc both press Close, which returns DialogResult.OK.
		AcceptButton = CancelButton = close;
		Reload();
	}

	void Reload()
	{
		_List.Items.Clear();
		foreach (var mapping in _Entry.Mappings.OrderBy(m => m.Key, StringComparer.Ordinal))
		{
			// Tag keeps the remote directory key, which is what SelectedDirectories reads back.
			var item = new ListViewItem(new[] { mapping.Key, mapping.Value, _Entry.IsSynchronized(mapping.Key) ? "Yes" : "No" }) { Tag = mapping.Key };
			_List.Items.Add(item);
		}
	}

	string[] SelectedDirectories => _List.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray();

	void RemoveSelected()
	{
		var dirs = SelectedDirectories;
		if (dirs.Length == 0)
			return;
		// Gives "directory" for one selection and "directories" otherwise, for example "Remove the
		// cached copy of 3 directories?".
		if (!MessageDialogs.AskYesNo("Remove the cached copy of " + dirs.Length + " director" + (dirs.Length == 1 ? "y" : "ies") + "?", new object[0]))
			return;
		foreach (var dir in dirs)
			_Entry.Remove(dir);
		Reload();
	}

	void Synchronize()
	{
		var dirs = SelectedDirectories;
		// With no selection, every listed directory is synchronized.
		if (dirs.Length == 0)
			dirs = _List.Items.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray();
		if (dirs.Length == 0 || !SshConnectionPickerForm.TryResolveHost(ref _Host, _Entry.Host, _Entry.Info))
			return;
		try
		{
			// Statistics of each directory are folded into one total, starting from the default
			// value.
			var total = default(SourceLocation);
			foreach (var dir in dirs)
				total = SourceLocation.Combine(total, _Entry.Synchronize(dir, _Host, null, null).Statistics);
			MessageDialogs.ShowInfo("Synchronization complete. " + total.Summarize(), new object[0]);
		}
		catch (Exception ex)
		{
			// If one directory fails, those already synchronized stay done, and Reload below still
			// refreshes the Synchronized column.
			MessageDialogs.HandleException(ex);
		}
		Reload();
	}
}
