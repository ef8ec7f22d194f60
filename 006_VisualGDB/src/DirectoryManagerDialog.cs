/*
 * Shows the hosts whose include directories are cached and lets the user add, edit, remove or
 * re-synchronize them through a shared BuildHelpers instance. RefreshList rebuilds the list from
 * that instance and disables the selection-dependent buttons; the selection handler enables them
 * again. Each action works on the current selection and ends by calling RefreshList. Reload
 * resolves each selected entry's host and synchronizes every mapping, adding up the statistics.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows;
using ZalmeZa.Commands;

public class DirectoryManagerDialog : FormBase 
{
	IContainer _components;
	ListView _hosts;
	ColumnHeader _hostName;
	ColumnHeader _statistics;
	Button _bEdit;
	Button _bRemove;
	Button _bAdd;
	Button _bDone;
	BuildHelpers _tracker;
	ColumnHeader _lastUpdated;
	Button _bReload;
	/// <summary>
	/// Passed by ref to TryResolveHost for each selected entry, so a resolved host carries over to
	/// later entries and later Reload clicks.
	/// </summary>
	RemoteHostSettings _lastHost;
	Label _lblDescription;

	public DirectoryManagerDialog()
	{
		InitializeComponent();
		_tracker = new BuildHelpers();
		ControlLayout.ApplyProductName(this, _lblDescription);
		RefreshList();
	}

	private void RefreshList()
	{
		// A default DateTime means no modification time, and such rows get no Last Updated cell.
		var lastDefault = new DateTime();
		_hosts.Items.Clear();
		// Clearing the items drops the selection, so these stay off until ItemSelectionChanged
		// fires again.
		_bEdit.Enabled = _bRemove.Enabled = _bReload.Enabled = false;
		var ret = _tracker.ListEntries();
		if (ret == null)
			return;
		for (int i = 0; i < ret.Length; i++)
		{
			var item = _hosts.Items.Add(ret[i].Id);
			// The Tag keeps the entry, which Edit and Reload cast back to
			// HostFormatter.HostIdentity.
			item.Tag = ret[i];
			var info = _tracker.CreateEntry(ret[i], false);
			item.SubItems.Add(info.MappingCount.ToString());
			var lst = info.GetLastModified();
			if (lst != lastDefault)
				item.SubItems.Add(lst.ToString());
		}
	}

	private void _bEdit_Click(object sender, System.EventArgs e)
	{
		if (_hosts.SelectedItems.Count != 1)
			return;
		var inf = _tracker.CreateEntry((HostFormatter.HostIdentity)_hosts.SelectedItems[0].Tag, false);
		new CacheEditorDialog(inf).ShowDialog();
		RefreshList();
	}

	private void _hosts_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
	{
		// Edit needs exactly one selected row, while Remove and Reload accept several.
		_bEdit.Enabled = _hosts.SelectedItems.Count == 1;
		_bRemove.Enabled = _bReload.Enabled = _hosts.SelectedItems.Count >= 1;
	}

	private void _bRemove_Click(object sender, System.EventArgs e)
	{
		foreach (ListViewItem li in _hosts.SelectedItems)
			_tracker.RemoveCached(li.Text);
		RefreshList();
		if (HostHelpers.AppServices.ShowDiagnostics)
			MessageDialogs.ShowTestCompleted();
	}

	private void _bAdd_Click(object sender, System.EventArgs e)
	{
		RemoteHostSettings host = SshConnectionPickerForm.ShowPicker(null, "Please specify a host to import include directories from:");
		if (host != null)
		{
			_tracker.GetEntryForHost(host, true);
			RefreshList();
		}
	}

	private void _bReload_Click(object sender, System.EventArgs e)
	{
		// The default value is the starting total that each Combine call adds to.
		SourceLocation fullPriority = default(SourceLocation);
		foreach (ListViewItem li in _hosts.SelectedItems)
		{
			var inf = _tracker.CreateEntry((HostFormatter.HostIdentity)li.Tag, false);
			// Copying the mappings first means the loop goes through them as they were before any
			// Synchronize call.
			var originalMappings = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>(inf.Mappings);
			// If the host can't be resolved, the entry is skipped and adds nothing to the total.
			if (!SshConnectionPickerForm.TryResolveHost(ref _lastHost, inf.Host, inf.Info))
				continue;

			foreach (var item in originalMappings)
				fullPriority = SourceLocation.Combine(fullPriority, inf.Synchronize(item.Key, _lastHost, null, null).Statistics);
		}
		RefreshList();
		MessageDialogs.ShowInfo("Synchronization complete. " + fullPriority.ToString());
	}

	/// <summary>
	/// Wired to the list's DoubleClick and does the same as Edit.
	/// </summary>
	private void _bRemove_Copy_Click(object sender, System.EventArgs e)
	{
		if (_hosts.SelectedItems.Count != 1)
			return;
		var inf = _tracker.CreateEntry((HostFormatter.HostIdentity)_hosts.SelectedItems[0].Tag, false);
		new CacheEditorDialog(inf).ShowDialog();
		RefreshList();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (_components != null)) 
		{
			_components.Dispose();
		}
		base.Dispose(disposing);
	}


	private void InitializeComponent()
	{
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DirectoryManagerDialog));
		this._hosts = new System.Windows.Forms.ListView();
		this._hostName = new System.Windows.Forms.ColumnHeader();
		this._statistics = new System.Windows.Forms.ColumnHeader();
		this._lastUpdated = new System.Windows.Forms.ColumnHeader();
		this._bEdit = new System.Windows.Forms.Button();
		this._bRemove = new System.Windows.Forms.Button();
		this._bAdd = new System.Windows.Forms.Button();
		this._bDone = new System.Windows.Forms.Button();
		this._bReload = new System.Windows.Forms.Button();
		this._lblDescription = new System.Windows.Forms.Label();
		this.SuspendLayout();
		// 
		// lvHosts
		// 
		this._hosts.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
		this._hosts.Columns.AddRange(new ColumnHeader[] {
        this._hostName,
        this._statistics,
        this._lastUpdated});
		this._hosts.FullRowSelect = true;
		this._hosts.GridLines = true;
		this._hosts.HeaderStyle = ColumnHeaderStyle.Nonclickable;
		this._hosts.HideSelection = false;
		this._hosts.Location = new System.Drawing.Point(13, 31);
		this._hosts.Name = "lvHosts";
		this._hosts.Size = new System.Drawing.Size(445, 219);
		this._hosts.TabIndex = 0;
		this._hosts.UseCompatibleStateImageBehavior = false;
		this._hosts.View = System.Windows.Forms.View.Details;
		this._hosts.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this._hosts_ItemSelectionChanged);
		this._hosts.DoubleClick += new System.EventHandler(this._bRemove_Copy_Click);
		// 
		// hostName
		// 
		this._hostName.Text = "Host Name";
		this._hostName.Width = 121;
		// 
		// statistics
		// 
		this._statistics.Text = "Mapped Directory Count";
		this._statistics.Width = 130;
		// 
		// lastUpdated
		// 
		this._lastUpdated.Text = "Last Updated";
		this._lastUpdated.Width = 124;
		// 
		// bEdit
		// 
		this._bEdit.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
		this._bEdit.Enabled = false;
		this._bEdit.Image = ((System.Drawing.Image)(resources.GetObject("bEdit.Image")));
		this._bEdit.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this._bEdit.Location = new System.Drawing.Point(464, 31);
		this._bEdit.Name = "bEdit";
		this._bEdit.Size = new System.Drawing.Size(96, 23);
		this._bEdit.TabIndex = 1;
		this._bEdit.Text = "&Edit";
		this._bEdit.UseVisualStyleBackColor = true;
		this._bEdit.Click += new System.EventHandler(this._bEdit_Click);
		// 
		// bRemove
		// 
		this._bRemove.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
		this._bRemove.Enabled = false;
		this._bRemove.Image = ((System.Drawing.Image)(resources.GetObject("bRemove.Image")));
		this._bRemove.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this._bRemove.Location = new System.Drawing.Point(464, 89);
		this._bRemove.Name = "bRemove";
		this._bRemove.Size = new System.Drawing.Size(96, 23);
		this._bRemove.TabIndex = 3;
		this._bRemove.Text = "&Remove";
		this._bRemove.UseVisualStyleBackColor = true;
		this._bRemove.Click += new System.EventHandler(this._bRemove_Click);
		// 
		// bAdd
		// 
		this._bAdd.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
		this._bAdd.Image = ((System.Drawing.Image)(resources.GetObject("bAdd.Image")));
		this._bAdd.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this._bAdd.Location = new System.Drawing.Point(464, 60);
		this._bAdd.Name = "bAdd";
		this._bAdd.Size = new System.Drawing.Size(96, 23);
		this._bAdd.TabIndex = 2;
		this._bAdd.Text = "&Add";
		this._bAdd.UseVisualStyleBackColor = true;
		this._bAdd.Click += new System.EventHandler(this._bAdd_Click);
		// 
		// bDone
		// 
		this._bDone.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
		this._bDone.DialogResult = System.Windows.Forms.DialogResult.OK;
		this._bDone.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this._bDone.Location = new System.Drawing.Point(464, 227);
		this._bDone.Name = "bDone";
		this._bDone.Size = new System.Drawing.Size(96, 23);
		this._bDone.TabIndex = 5;
		this._bDone.Text = "&Done";
		this._bDone.UseVisualStyleBackColor = true;
		// 
		// bReload
		// 
		this._bReload.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
		this._bReload.Enabled = false;
		this._bReload.Image = ((System.Drawing.Image)(resources.GetObject("bReload.Image")));
		this._bReload.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
		this._bReload.Location = new System.Drawing.Point(464, 119);
		this._bReload.Name = "bReload";
		this._bReload.Size = new System.Drawing.Size(96, 23);
		this._bReload.TabIndex = 4;
		this._bReload.Text = "Re&load";
		this._bReload.UseVisualStyleBackColor = true;
		this._bReload.Click += new System.EventHandler(this._bReload_Click);
		// 
		// lblDescription
		// 
		this._lblDescription.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
					| AnchorStyles.Right)));
		this._lblDescription.Location = new System.Drawing.Point(12, 9);
		this._lblDescription.Name = "lblDescription";
		this._lblDescription.Size = new System.Drawing.Size(548, 19);
		this._lblDescription.TabIndex = 6;
		this._lblDescription.Text = "{ProductName} caches the include directories from the following hosts and allows " +
			"IntelliSense to parse them:";
		// 
		// SourceCacheForm
		// 
		this.AcceptButton = this._bDone;
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.ClientSize = new System.Drawing.Size(572, 262);
		this.Controls.Add(this._lblDescription);
		this.Controls.Add(this._bReload);
		this.Controls.Add(this._bDone);
		this.Controls.Add(this._bAdd);
		this.Controls.Add(this._bRemove);
		this.Controls.Add(this._bEdit);
		this.Controls.Add(this._hosts);
		this.MinimizeBox = false;
		this.MinimumSize = new System.Drawing.Size(360, 222);
		this.Name = "SourceCacheForm";
		this.ShowIcon = false;
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		this.Text = "{ProductName} Source Cache Manager";
		this.ResumeLayout(false);

	}
}
