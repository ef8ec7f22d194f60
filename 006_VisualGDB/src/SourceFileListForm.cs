/*
 * Shows the source file names returned by the session's debugger in two tabs: a virtual list with
 * a substring filter, and a folder tree built on demand. LoadSourcePaths fills and sorts AllFiles.
 * The list view builds rows on request from AllFiles or FilteredFiles, depending on _isFiltered,
 * and ApplyFilter switches between the two by resetting VirtualListSize. The tree is filled on a
 * tab change while it has no nodes, by splitting each path into a root node and nested segments.
 * GetLocalPath maps and caches local paths, and btnOpen_Click maps the selected paths and opens
 * the ones that exist locally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

class SourceFileListForm : BaseForm2
{
	/// <summary>
	/// Values equal the tab indexes: the list tab is added first (index 0) and the tree tab second
	/// (index 1), so CurrentView casts SelectedIndex directly.
	/// </summary>
	protected enum ViewMode {
		Tree = 1,
		List = 0
	}

	protected ViewMode CurrentView
	{
		get
			{
			return (ViewMode)tabs.SelectedIndex;
			}
		set
			{
			tabs.SelectedIndex = (int) value;
			}
	}


	protected DebugSession session;
	private bool _isFiltered = false;
	private System.ComponentModel.IContainer components;
	private FlickerFreeTreeView tvFiles;
	private System.Windows.Forms.ImageList ilFileSmallIcons;
	private System.Windows.Forms.TextBox txtMappedPath;
	private System.Windows.Forms.Button btnCancel;
	private System.Windows.Forms.Button btnOpen;
	private System.Windows.Forms.TabControl tabs;
	private System.Windows.Forms.TabPage tpFileTree;
	private System.Windows.Forms.TabPage tpFileList;
	private FlickerFreeListView lvFiles;
	private System.Windows.Forms.ColumnHeader mappedPath;
	private System.Windows.Forms.ColumnHeader originalPath;
	private System.Windows.Forms.Label lblFilter;
	private System.Windows.Forms.TextBox txtFilter;
	private System.Windows.Forms.Label label1;

    /// <summary>
    /// Maps each GDB path to its computed local path; entries are only ever added, so each path is
    /// translated once per form.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, string> knownTranslations = new Dictionary<string, string>();
	List<string> AllFiles = new List<string>();
	List<string> FilteredFiles = new  List<string>();

	public SourceFileListForm(DebugSession session)
	{
		InitializeComponent();

		// session must be assigned before LoadSourcePaths, which reads it.
		this.session = session;
		LoadSourcePaths();
		RefreshFileList();
	}
	
	protected void LoadSourcePaths()
	{
        // If the session or its debugger is null, both lists stay empty and the list view gets
        // size zero.
        AllFiles.Clear();
        FilteredFiles.Clear();

        if (session == null || session.Debugger == null)
            return;

        AllFiles = session.Debugger.GetVariableNames();
        AllFiles.Sort();
	}

	protected void RefreshFileList()
	{
		// An empty tree is what makes the next tab change rebuild it.
		tvFiles.Nodes.Clear();

		// In virtual mode only the row count is set here; lvFiles_RetrieveVirtualItem builds the
		// rows.
		lvFiles.VirtualListSize = AllFiles == null ? 0 : AllFiles.Count;

	    btnOpen.Enabled = false;
	}

	/// <summary>
	/// Picks the top-level node for a path, and for a rooted path that does not start with '/',
	/// strips its root through ref. Example: "C:\src\a.c" gives root "C:\" and path becomes
	/// "src\a.c"; "/usr/a.c" keeps its path and uses the "/" node.
	/// </summary>
	protected TreeNode GetOrCreateRootNode(ref string path)
	{
		// An empty path yields a detached node that AddPathToTree then ignores, because the
		// location is empty.
		if (String.IsNullOrEmpty(path))
			return new TreeNode();

        var delimiter = "/";
	    const int image = 2;
        
	    if(!path.StartsWith(delimiter) && System.IO.Path.IsPathRooted(path))
        { 
            delimiter = System.IO.Path.GetPathRoot(path);
            if (path.Length > delimiter.Length)
                path = path.Substring(delimiter.Length);
            else
                path = "";
        }

	    // The delimiter is both the search key and the key passed to Nodes.Add below, so each root
	    // is created once.
	    TreeNode[] r = tvFiles.Nodes.Find(delimiter, false);

		if (r == null || r.Length == 0)
			return tvFiles.Nodes.Add(delimiter, delimiter, image, image);

	    return r[0];
	}

    static char[] trimChar = new[] {'/', '\\'};
    /// <summary>
    /// Adds one path segment per recursive call beneath root. Example: "src/lib/a.c" adds folders
    /// "src" and "lib" with image 0 and leaf "a.c" with image 1; a later "src/b.c" reuses the
    /// existing "src" node.
    /// </summary>
    protected void AddPathToTree(string location, TreeNode root)
	{
		if (String.IsNullOrEmpty(location) || root == null)
			return;

        location = location.TrimStart(trimChar);
		int n = location.IndexOfAny(trimChar);
		var s = location;

		int image = 0;

		if (n >= 0) { 
            s = location.Substring(0, n);
			location = location.Substring(n+1);
		}
		else 
		{
			image = 1;
			location = "";
		}

		// handle references to the parent folder
        if (s == "..")
        {
            // At a top-level node there is no parent, so the segment is dropped and the rest is
            // added under the same node.
            if (root.Parent != null)
                AddPathToTree(location, root.Parent);
            else
                AddPathToTree(location, root);
            
            return;
        }


        // Nodes are keyed by segment name, so a name seen both as a file and as a folder shares
        // one node and keeps the image from its first use.
        if (root.Nodes.ContainsKey(s))
        {
            var l = root.Nodes.Find(s, false);
            AddPathToTree(location, l[0]);
        }
        else
            AddPathToTree(location, root.Nodes.Add(s, s, image, image));
	}


	void lvFiles_RetrieveVirtualItem(object sender, RetrieveVirtualItemEventArgs e)
	{
        try
        {
            // An index past the end of the active list leaves e.Item unset; any exception while
            // building the row is swallowed.
            if(!_isFiltered)
                if (AllFiles == null  || AllFiles.Count <= e.ItemIndex)
                    return;
            if (_isFiltered)
                if (FilteredFiles == null || FilteredFiles.Count <= e.ItemIndex)
                    return;

		    string srcPath = "";
		    if (_isFiltered)
			    srcPath = FilteredFiles[e.ItemIndex];
		    else
			    srcPath = AllFiles[e.ItemIndex];

            string localPath = GetLocalPath(srcPath);

            e.Item = new ListViewItem(srcPath);
            e.Item.SubItems.Add(localPath);
        }
        catch
        {
            
        }
	}

    /// <summary>
    /// Translates a path reported by GDB to a local path and caches the result.
    /// </summary>
    /// <param name="gdbPath">The path as reported by GDB.</param>
    /// <returns></returns>
    protected string GetLocalPath(string gdbPath)
    {
        // A cache hit returns at once, including cached empty and placeholder results.
        if (knownTranslations.ContainsKey(gdbPath))
            return knownTranslations[gdbPath];

        string localPath = null;
        if (session != null && session.SourceMapper != null && session.SourceMapper.directoryMapping != null)
            localPath = session.SourceMapper.directoryMapping.GDBSourcePathToLocalSourcePath(gdbPath, 
                session.PathSettings, session.HostConnection != null, false);

        // When no mapping is found, the result is placeholder text if a host connection exists and
        // an empty string otherwise; either result is cached.
        if (localPath == null)
            if (session.HostConnection != null)
                localPath = "(local source cache)";
            else
                localPath = string.Empty;

        knownTranslations.Add(gdbPath, localPath);
        return localPath;
    }

    protected void ApplyFilter(string pattern)
	{
		// Matching is a case-sensitive substring test in AllFiles order, so the filtered list
		// stays sorted.
		FilteredFiles.Clear();

	    if(String.IsNullOrEmpty(pattern))
	    {
            // Selection is cleared before the size changes because the old indexes would point at
            // rows of the other list.
            lvFiles.SelectedIndices.Clear();
            _isFiltered = false;
            lvFiles.VirtualListSize = AllFiles.Count;
		    return;
	    }


			foreach(var f in AllFiles)
				if(f.Contains(pattern))
					FilteredFiles.Add(f);
		
		
		lvFiles.SelectedIndices.Clear();

		_isFiltered = true;
	    lvFiles.VirtualListSize = FilteredFiles.Count;
	}

	private void CurTreeState_SelectedIndexChanged(object sender, EventArgs e)
	{
        // Open is enabled for a leaf tree node or for any list selection; this check does not look
        // at the node image.
        btnOpen.Enabled = ( (CurrentView == ViewMode.Tree && tvFiles.SelectedNode != null && tvFiles.SelectedNode.Nodes.Count == 0) ||
                            (CurrentView == ViewMode.List && lvFiles.SelectedIndices.Count > 0));
        // Paths containing '<' or '>' are left out of the tree.
        if (tvFiles.Nodes.Count < 1)
        {
		    try
            {
                if (AllFiles == null || AllFiles.Count < 1) 
                    return;

                tvFiles.BeginUpdate();
				foreach (var location in AllFiles)
				{
					if (location.Contains("<") || location.Contains(">")) continue;
					string p = location;
					var n = GetOrCreateRootNode(ref p);
					AddPathToTree(p, n);
				}
                tvFiles.EndUpdate();
			}
            catch (Exception exc)
			{
				 MessageDialogs.HandleException(exc);
			}
        }
	}

    private void tvFiles_AfterSelect(object sender, TreeViewEventArgs e)
    {
        // Here a tree leaf enables Open only if it has image 1, the file image set by
        // AddPathToTree.
        btnOpen.Enabled = ( (CurrentView == ViewMode.Tree && tvFiles.SelectedNode != null && tvFiles.SelectedNode.Nodes.Count == 0 && tvFiles.SelectedNode.ImageIndex == 1) ||
                            (CurrentView == ViewMode.List && lvFiles.SelectedIndices.Count > 0));

        // Folder nodes clear the mapped path box.
        if (e.Node.Nodes.Count > 0)
        {
            txtMappedPath.Text = "";
            return;
        }
		
        // do not mimic the '//' - unix stuff
        string f = e.Node.FullPath;
		// With PathSeparator "/", the "/" root node produces "//usr/a.c" as FullPath; removing one
		// character restores "/usr/a.c".
		if (f.StartsWith("//")) f = f.Substring(1);
        string localPath = GetLocalPath(f);
        txtMappedPath.Text = localPath;
    }

	private void lvFiles_SelectedIndexChanged(object sender, EventArgs e)
	{
		// Same enabling rule as the tab change handler.
		btnOpen.Enabled = (CurrentView == ViewMode.Tree && tvFiles.SelectedNode != null && tvFiles.SelectedNode.Nodes.Count == 0 
						|| CurrentView == ViewMode.List && lvFiles.SelectedIndices.Count > 0);
	}



	private void btnOpen_Click(object sender, EventArgs e)
	{
        // Returning here leaves the OK result assigned to the button in place, so the dialog
        // closes.
        if (session == null || session.SourceMapper == null)
            return;

		// check all selected files
		var fileList = new List<string>();

		// The tree tab yields the selected node's path without the doubled leading slash; the list
		// tab yields the GDB path text of each selected row.
		if (CurrentView == ViewMode.Tree)
			fileList.Add(tvFiles.SelectedNode.FullPath.StartsWith("//") ? tvFiles.SelectedNode.FullPath.Substring(1) : tvFiles.SelectedNode.FullPath);
		else if (CurrentView == ViewMode.List)
			foreach (int idx in lvFiles.SelectedIndices)
				fileList.Add(lvFiles.Items[idx].Text);

		int failures = 0;

		foreach(var f in fileList)
		{
            // Each path is mapped to a local file, with downloading allowed.
            string fLocal = session.SourceMapper.MapRemotePath(f, session.HostConnection, session.PathSettings, SourcePathMapper.SourceLookupMode.AllowDownload);

			if(File.Exists(fLocal))
				try
				{
                    HostHelpers.AppServices.ProjectRegistry?.OpenFile(fLocal, -1, -1, ExportFlags.Default);
				}
				catch(Exception exc)
				{
					failures++;
					// DialogResult None keeps the dialog open after the error is shown.
					DialogResult = DialogResult.None;
					MessageDialogs.HandleException(exc);
				}
			else
			{
				failures++;
				// A missing file is reported by name only when exactly one file was chosen.
				if (fileList.Count == 1)
				{
					DialogResult = DialogResult.None;
					MessageDialogs.ShowError("The file \"{0}\" does not exist.", new object[] { fLocal });
				}
			}
		}

		// The summary is shown, and the dialog kept open, only when at least two files failed.
		if (failures > 1)
		{
			DialogResult = DialogResult.None; 
			MessageDialogs.ShowError("{0} files could not be opened.", new object[] { failures.ToString() });
		}
	}

	private void txtFilter_TextChanged(object sender, EventArgs e)
	{
        ApplyFilter(txtFilter.Text);
	}

	private void lvFiles_MouseDoubleClick(object sender, MouseEventArgs e)
	{
		btnOpen_Click(sender, e);
	}

	private void tvFiles_DoubleClick(object sender, EventArgs e)
	{
		// A tree double-click opens only when Open is enabled; a list double-click calls
		// btnOpen_Click without that check.
		if (btnOpen.Enabled)
			btnOpen_Click(sender, e);
	}

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if(components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SourceFileListForm));
		this.tvFiles = new FlickerFreeTreeView();
		this.ilFileSmallIcons = new System.Windows.Forms.ImageList(this.components);
		this.txtMappedPath = new System.Windows.Forms.TextBox();
		this.btnCancel = new System.Windows.Forms.Button();
		this.btnOpen = new System.Windows.Forms.Button();
		this.tabs = new System.Windows.Forms.TabControl();
		this.tpFileList = new System.Windows.Forms.TabPage();
		this.lblFilter = new System.Windows.Forms.Label();
		this.txtFilter = new System.Windows.Forms.TextBox();
		this.lvFiles = new FlickerFreeListView();
		this.originalPath = new System.Windows.Forms.ColumnHeader();
		this.mappedPath = new System.Windows.Forms.ColumnHeader();
		this.tpFileTree = new System.Windows.Forms.TabPage();
		this.label1 = new System.Windows.Forms.Label();
		this.tabs.SuspendLayout();
		this.tpFileList.SuspendLayout();
		this.tpFileTree.SuspendLayout();
		this.SuspendLayout();
		// 
		// tvFiles
		// 
		this.tvFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
		this.tvFiles.HideSelection = false;
		this.tvFiles.ImageIndex = 0;
		this.tvFiles.ImageList = this.ilFileSmallIcons;
		this.tvFiles.Location = new System.Drawing.Point(3, 3);
		this.tvFiles.Name = "tvFiles";
		this.tvFiles.PathSeparator = "/";
		this.tvFiles.SelectedImageIndex = 0;
		this.tvFiles.Size = new System.Drawing.Size(695, 233);
		this.tvFiles.TabIndex = 1;
		this.tvFiles.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvFiles_AfterSelect);
		this.tvFiles.DoubleClick += new System.EventHandler(this.tvFiles_DoubleClick);
		// 
		// ilFileSmallIcons
		// 
		this.ilFileSmallIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilFileSmallIcons.ImageStream")));
		this.ilFileSmallIcons.TransparentColor = System.Drawing.Color.Transparent;
		this.ilFileSmallIcons.Images.SetKeyName(0, "FolderOpen_16x16_72.png");
		this.ilFileSmallIcons.Images.SetKeyName(1, "DocumentHS.png");
		this.ilFileSmallIcons.Images.SetKeyName(2, "drive.png");
		// 
		// txtMappedPath
		// 
		this.txtMappedPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
		this.txtMappedPath.Location = new System.Drawing.Point(3, 242);
		this.txtMappedPath.Name = "txtMappedPath";
		this.txtMappedPath.ReadOnly = true;
		this.txtMappedPath.Size = new System.Drawing.Size(695, 20);
		this.txtMappedPath.TabIndex = 2;
		// 
		// btnCancel
		// 
		this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.btnCancel.Location = new System.Drawing.Point(646, 322);
		this.btnCancel.Name = "btnCancel";
		this.btnCancel.Size = new System.Drawing.Size(75, 23);
		this.btnCancel.TabIndex = 3;
		this.btnCancel.Text = "Cancel";
		this.btnCancel.UseVisualStyleBackColor = true;
		// 
		// btnOpen
		// 
		this.btnOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.btnOpen.DialogResult = System.Windows.Forms.DialogResult.OK;
		this.btnOpen.Location = new System.Drawing.Point(565, 322);
		this.btnOpen.Name = "btnOpen";
		this.btnOpen.Size = new System.Drawing.Size(75, 23);
		this.btnOpen.TabIndex = 2;
		this.btnOpen.Text = "&Open";
		this.btnOpen.UseVisualStyleBackColor = true;
		this.btnOpen.Click += new System.EventHandler(this.btnOpen_Click);
		// 
		// tabs
		// 
		this.tabs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
		this.tabs.Controls.Add(this.tpFileList);
		this.tabs.Controls.Add(this.tpFileTree);
		this.tabs.Location = new System.Drawing.Point(12, 25);
		this.tabs.Name = "tabs";
		this.tabs.SelectedIndex = 0;
		this.tabs.Size = new System.Drawing.Size(709, 291);
		this.tabs.TabIndex = 1;
		this.tabs.SelectedIndexChanged += new System.EventHandler(this.CurTreeState_SelectedIndexChanged);
		// 
		// tpFileList
		// 
		this.tpFileList.Controls.Add(this.lblFilter);
		this.tpFileList.Controls.Add(this.txtFilter);
		this.tpFileList.Controls.Add(this.lvFiles);
		this.tpFileList.Location = new System.Drawing.Point(4, 22);
		this.tpFileList.Name = "tpFileList";
		this.tpFileList.Padding = new System.Windows.Forms.Padding(3);
		this.tpFileList.Size = new System.Drawing.Size(701, 265);
		this.tpFileList.TabIndex = 1;
		this.tpFileList.Text = "All source files";
		this.tpFileList.UseVisualStyleBackColor = true;
		// 
		// lblFilter
		// 
		this.lblFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.lblFilter.AutoSize = true;
		this.lblFilter.Location = new System.Drawing.Point(560, 6);
		this.lblFilter.Name = "lblFilter";
		this.lblFilter.Size = new System.Drawing.Size(32, 13);
		this.lblFilter.TabIndex = 2;
		this.lblFilter.Text = "Filter:";
		// 
		// txtFilter
		// 
		this.txtFilter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.txtFilter.Location = new System.Drawing.Point(598, 3);
		this.txtFilter.Name = "txtFilter";
		this.txtFilter.Size = new System.Drawing.Size(100, 20);
		this.txtFilter.TabIndex = 1;
		this.txtFilter.TextChanged += new System.EventHandler(this.txtFilter_TextChanged);
		// 
		// lvFiles
		// 
		this.lvFiles.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
		this.lvFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.originalPath,
        this.mappedPath});
		this.lvFiles.FullRowSelect = true;
		this.lvFiles.GridLines = true;
		this.lvFiles.HideSelection = false;
		this.lvFiles.Location = new System.Drawing.Point(3, 29);
		this.lvFiles.Name = "lvFiles";
		this.lvFiles.Size = new System.Drawing.Size(695, 233);
		this.lvFiles.TabIndex = 2;
		this.lvFiles.UseCompatibleStateImageBehavior = false;
		this.lvFiles.View = System.Windows.Forms.View.Details;
		this.lvFiles.VirtualMode = true;
		this.lvFiles.RetrieveVirtualItem += new System.Windows.Forms.RetrieveVirtualItemEventHandler(this.lvFiles_RetrieveVirtualItem);
		this.lvFiles.SelectedIndexChanged += new System.EventHandler(this.lvFiles_SelectedIndexChanged);
		this.lvFiles.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lvFiles_MouseDoubleClick);
		// 
		// originalPath
		// 
		this.originalPath.Text = "Path reported by GDB";
		this.originalPath.Width = 260;
		// 
		// mappedPath
		// 
		this.mappedPath.Text = "Local Win32 Path";
		this.mappedPath.Width = 260;
		// 
		// tpFileTree
		// 
		this.tpFileTree.Controls.Add(this.tvFiles);
		this.tpFileTree.Controls.Add(this.txtMappedPath);
		this.tpFileTree.Location = new System.Drawing.Point(4, 22);
		this.tpFileTree.Name = "tpFileTree";
		this.tpFileTree.Padding = new System.Windows.Forms.Padding(3);
		this.tpFileTree.Size = new System.Drawing.Size(701, 265);
		this.tpFileTree.TabIndex = 0;
		this.tpFileTree.Text = "Hierarchical view (slow)";
		this.tpFileTree.UseVisualStyleBackColor = true;
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 9);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(337, 13);
		this.label1.TabIndex = 5;
		this.label1.Text = "The following source files are listed in the currently loaded symbol files:";
		// 
		// SourceFileListForm
		// 
		this.AcceptButton = this.btnOpen;
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.CancelButton = this.btnCancel;
		this.ClientSize = new System.Drawing.Size(733, 357);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.tabs);
		this.Controls.Add(this.btnOpen);
		this.Controls.Add(this.btnCancel);
		this.MaximizeBox = true;
		this.MinimumSize = new System.Drawing.Size(300, 300);
		this.Name = "AllSourceFilesForm";
		this.Text = "Source file list";
		this.tabs.ResumeLayout(false);
		this.tpFileList.ResumeLayout(false);
		this.tpFileList.PerformLayout();
		this.tpFileTree.ResumeLayout(false);
		this.tpFileTree.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
