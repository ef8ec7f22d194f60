/*
 * Lets the user edit, per project configuration, the ordered list of include directories held in
 * m_Dirs and shown in lvDirectories. PageFactory creates the page and calls
 * TryUpdateProjectContext first, so the host, mapping, macros and project folder are set before
 * LoadSettings copies context.IncludeDirectories into m_Dirs and reads m_Hst. Button handlers
 * change m_Dirs through addDir, changeDir and removeDir, raise SettingsChanged, and call updateUi,
 * which rebuilds every row from m_Dirs and picks its icon by whether a source mapper or the host's
 * cache entry resolves it. SaveSettings writes m_Dirs back into the context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VisualGDBProjectHelpers;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using ZalmeZa.Commands;
using VisualGDB.Properties;

partial class IntelliSenseDirectoriesPage : SettingsPage, IPropertyPage
{
    /// <summary>
    /// Each value is used directly as an ImageIndex into ilDirectoryTypeIcons, so the order here
    /// must match the image list's order, 0 to 3.
    /// </summary>
    private enum DirectoryKind
    {
        Unknown,
        Cached,
        Warning,
        Remote,
    };
    /// <summary>
    /// The constructor assigns a new instance again; LoadSettings uses it to look up the host's
    /// cache entry.
    /// </summary>
    BuildHelpers cache = new BuildHelpers();
    public string RemoteHostName { get { if (m_Hst != null) return m_Hst.HostName; else return null; } }
    /// <summary>
    /// Cache entry for m_Hst. It stays null with no valid host or a LinuxSubsystem transport at
    /// load, and until ensureConnected creates it; most handlers return early while it is null.
    /// </summary>
    BuildHelpers.CacheEntry m_Remote;
    RemoteHostSettings m_Hst;
    /// <summary>
    /// Working copy of the include directories, in saved order. It is null until LoadSettings runs,
    /// and then addDir, removeDir and updateUi do nothing.
    /// </summary>
    List<string> m_Dirs;
    SourceDirMapping m_Map;
    VariableManager m_Macros;
    string m_HostProjectDirPath;
    IProjectConfiguration m_Configuration;

    AutoSizeKind IPropertyPage.AutoSizeMode
    {
        get
        {
            return AutoSizeKind.GrowAndShrink;
        }
    }

    public IntelliSenseDirectoriesPage()
    {
        InitializeComponent();
        copyToolStripMenuItem.ShortcutKeys = Keys.C | Keys.Control;
        copyToolStripMenuItem.ShortcutKeyDisplayString = "Ctrl+C";
        cache = new BuildHelpers();
        m_Remote = null;
        m_Dirs = null;
    }

    /// <summary>
    /// Each path goes through addDir, so duplicates are skipped and SettingsChanged fires once per
    /// new entry; the list is rebuilt once at the end.
    /// </summary>
    public void AddPaths(List<string> Dirs)
    {
        if (Dirs == null || Dirs.Count < 1)
            return;
        foreach (var d in Dirs)
            addDir(d);
        updateUi();
    }
    void updateUi()
    {
        lvDirectories.Items.Clear();
        // The list was just cleared, so this resets the buttons for an empty selection; the
        // handler reads only list state, so null arguments are fine.
        lvDirectories_ItemSelectionChanged(null, null);
        ISourceMapper lfs = HostHelpers.GlobalServices.GetHostSettings(m_Hst, HostRoles.SourceSettings.Allow);
        bool AnyMapped = false;
        if(m_Dirs == null)
            return;
        // Empty and null entries get no row, so row indices can fall behind m_Dirs indices;
        // btnSwitchRemotePaths_Click counts rows to make up for this.
        foreach (var d in m_Dirs)
            if (d != "" && d != null)
            {
                if (lfs != null)
                {
                    string LocalID = lfs.GetLocalIdForPath(d);
                    if (LocalID == null)
                        lvDirectories.Items.Add(d).ImageIndex = (int)DirectoryKind.Unknown;
                    else
                        lvDirectories.Items.Add(LocalID).ImageIndex = (int)DirectoryKind.Cached;
                }
                else if (d.StartsWith("vgdb://remote"))
                    lvDirectories.Items.Add(d.Substring("vgdb://remote".Length)).ImageIndex = (int)DirectoryKind.Remote;
                else if (m_Remote != null)
                {
                    string LocalID = m_Remote.ResolvePath(d);
                    if (LocalID != null)
                    {
                        lvDirectories.Items.Add(LocalID).ImageIndex = (int)DirectoryKind.Cached;
                        AnyMapped = true;
                    }
                    else
                    {
                        bool DirExists = false;
                        // Relative entries are also tried against the project folder. Any
                        // exception, such as from bad path characters, counts as "does not exist"
                        // and gives a Warning icon.
                        try { DirExists = Directory.Exists(d) || Directory.Exists(Path.Combine(m_HostProjectDirPath, d)); } catch { }
                        if (DirExists)
                            lvDirectories.Items.Add(d).ImageIndex = (int)DirectoryKind.Unknown;
                        else
                            lvDirectories.Items.Add(d).ImageIndex = (int)DirectoryKind.Warning;
                    }
                }
                else
                    lvDirectories.Items.Add(d).ImageIndex = (int)DirectoryKind.Unknown;
            }
        // Conversion is offered only when some entry resolved through the cache, the same test
        // btnSwitchRemotePaths_Click applies.
        btnSwitchRemotePaths.Enabled = AnyMapped;
    }

    /// <summary>
    /// Duplicates are found by exact, case-sensitive string match; SettingsChanged fires only when
    /// something was actually added.
    /// </summary>
    private void addDir(string v)
    {
        if (m_Dirs == null || v == null)
            return;
        if (!m_Dirs.Contains(v))
        {
            m_Dirs.Add(v);
            OnChanged();
        }
    }

    /// <summary>
    /// Replaces src in place to keep its position, or appends dest if src is absent. The in-place
    /// path raises no SettingsChanged, so btnEdit_Click raises it afterwards.
    /// </summary>
    private void changeDir(string src, string dest)
    {
        if (m_Dirs == null || dest == null)
            return;
        if (!m_Dirs.Contains(src))
        {
            addDir(dest);
            return;
        }
        int pos = m_Dirs.IndexOf(src);
        if (pos >= 0 && pos < m_Dirs.Count)
            m_Dirs[pos] = dest;
        else
            addDir(dest);
    }

    /// <summary>
    /// Removes the first match only, and raises SettingsChanged even if v was not in the list.
    /// </summary>
    private void removeDir(string v)
    {
        if (m_Dirs == null || v == null)
            return;
        m_Dirs.Remove(v);
        OnChanged();
    }

    /// <summary>
    /// Creates the cache entry on first need (passing true, unlike LoadSettings). Returns false
    /// when the host is invalid or no entry can be had.
    /// </summary>
    private bool ensureConnected()
    {
        if (m_Remote == null)
        {
            if (RemoteHostSettings.IsValid(m_Hst))
                m_Remote = this.cache.GetEntryForHost(m_Hst, true);
            if (m_Remote == null)
                return false;
        }
        return true;
    }

    private void btnManualEdit_Click(object sender, EventArgs e)
    {
        if (m_Remote == null)
            return;
        new CacheEditorDialog(m_Remote).ShowDialog();
    }

    /// <summary>
    /// The entry added to m_Dirs is the cache's local directory for the picked remote path. If
    /// Synchronize returns no value, the user either deletes the partial cache, and then nothing is
    /// added, or keeps it and the entry is added.
    /// </summary>
    private void btnAddRemote_Click(object sender, EventArgs e)
    {
        if (!ensureConnected())
            return;
        DirectoryPickerDialog frm = new DirectoryPickerDialog(m_Hst);
        List<string> All = new List<string>();
        foreach (var kv in m_Remote.Mappings)
            All.Add(kv.Key);

        frm.KnownHosts = All.ToArray();
        if (frm.ShowDialog() == DialogResult.OK)
        {
            var r = m_Remote.Synchronize(frm.FilenameMask, m_Hst, null, null);
            if (!r.HasValue)
            {
                if (MessageDialogs.AskError("There were problems caching the remote directory.\n Do you want to delete the partial cache?"))
                    m_Remote.Remove(frm.FilenameMask);
                else
                    addDir(m_Remote.GetLocalDirectory(frm.FilenameMask, false));
            }
            else
                addDir(m_Remote.GetLocalDirectory(frm.FilenameMask, false));
            updateUi();
        }
    }

    /// <summary>
    /// A row's text comes from ResolvePath on the stored entry, so GetLocalDirectory maps it back
    /// to the string held in m_Dirs; rows the cache does not know are removed by their text.
    /// </summary>
    private void btnRemove_Click(object sender, EventArgs e)
    {
        foreach (ListViewItem i in lvDirectories.SelectedItems)
            if (m_Remote != null)
            {
                string Rmt = m_Remote.GetLocalDirectory(i.Text, false);
                if (Rmt != null)
                {
                    removeDir(Rmt);
                    if (MessageDialogs.AskYesNo("Do you also want to delete the cached files?"))
                        m_Remote.Remove(i.Text);
                }
                else
                    removeDir(i.Text);
            }
            else
                removeDir(i.Text);
        updateUi();
    }

    /// <summary>
    /// Remove needs at least one row; Up, Down and Open Local need exactly one. Edit is also barred
    /// for Warning rows. Reload needs a selected row other than Unknown.
    /// </summary>
    private void lvDirectories_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
    {
        btnRemove.Enabled = btnReload.Enabled = lvDirectories.SelectedItems.Count >= 1;
        btnUp.Enabled = btnDown.Enabled = lvDirectories.SelectedItems.Count == 1;
        btnOpenLocal.Enabled = lvDirectories.SelectedItems.Count == 1;
        btnEdit.Enabled = lvDirectories.SelectedItems.Count == 1 && lvDirectories.SelectedItems[0].ImageIndex != (int)DirectoryKind.Warning;
        bool AnyMapped = false;
        foreach (ListViewItem l in lvDirectories.SelectedItems)
            AnyMapped |= l.ImageIndex != (int)DirectoryKind.Unknown;
        // Replaces the value set on the first line of this handler.
        btnReload.Enabled = lvDirectories.SelectedItems.Count >= 1 && AnyMapped;
    }

    /// <summary>
    /// Only Unknown rows show raw local paths, so only they are given to the browser as known
    /// paths.
    /// </summary>
    private void btnAddLocal_Click(object sender, EventArgs e)
    {
        List<string> UsedPaths = new List<string>();
        foreach (ListViewItem l in lvDirectories.Items)
            if (l.ImageIndex == (int)DirectoryKind.Unknown)
                UsedPaths.Add(l.Text);
        FolderBrowser f = new FolderBrowser();
        f.SelectedPath = Environment.SpecialFolder.MyComputer;
        f.KnownPaths = UsedPaths.ToArray();
        if (f.ShowDialog(true) == DialogResult.OK)
        {
            addDir(f.CurrentPath);
            updateUi();
        }
    }

    /// <summary>
    /// Each selected row is mapped through MapToLocal, and duplicates are dropped by the dictionary
    /// key. The sync is forced and covers subdirectories. A fresh BuildHelpers is used here, not
    /// the cache field.
    /// </summary>
    private void btnReload_Click(object sender, EventArgs e)
    {
        try
        {
            BuildHelpers c = new BuildHelpers();
            if (m_Dirs == null || m_Remote == null || lvDirectories.SelectedItems.Count < 1)
                return;
            Dictionary<string, bool> Filters = new Dictionary<string, bool>();
            foreach (ListViewItem l in lvDirectories.SelectedItems)
            {
                string LocalMapped = m_Remote.MapToLocal(l.Text);
                if (LocalMapped != null && !Filters.ContainsKey(LocalMapped))
                    Filters.Add(LocalMapped, /*ApplyToAllSubdirectories*/true);
            }
            c.SyncDirectories(m_Hst, Filters.Keys, BuildHelpers.SyncMode.Default, m_Map, m_Macros, null, /*Force*/true);
        }
        catch (Exception ex) { MessageDialogs.HandleException(ex); }
    }

    public event SettingsChangedHandler SettingsChanged;

    /// <summary>
    /// Every change to m_Dirs reports ProjectOptionFlags.None.
    /// </summary>
    private void OnChanged()
    {
        if (SettingsChanged != null)
           SettingsChanged(this, ProjectOptionFlags.None);
    }

    /// <summary>
    /// With error set to true, any call written against this member fails to compile; a call made
    /// at run time throws.
    /// </summary>
    [Obsolete("Use a specialized version instead", true)]
    public void ExportSettings(object parent, IProjectServiceHost parentData)
    {
        throw new NotSupportedException();
    }

    [Obsolete("Use a specialized version instead", true)]
    public void ImportSettings(object parent, object parentData)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Unlike btnReload_Click, this resolves every stored entry rather than the selection; entries
    /// the cache cannot resolve are skipped.
    /// </summary>
    private void btnReloadAll_Click(object sender, EventArgs e)
    {
        try
        {
            BuildHelpers c = new BuildHelpers();
            if (m_Dirs == null || m_Remote == null)
                return;
            List<string> RemoteMapped = new List<string>();
            foreach(string d in m_Dirs)
                if (d != "" && d != null)
                {
                    string LocalMapped = m_Remote.ResolvePath(d);
                    if (LocalMapped != null)
                        RemoteMapped.Add(LocalMapped);
                }
            c.SyncDirectories(m_Hst, RemoteMapped, BuildHelpers.SyncMode.Default, m_Map, m_Macros, null, /*Force*/true);
         }
        catch (Exception ex) { MessageDialogs.HandleException(ex); }
    }

    /// <summary>
    /// Warning and Remote rows match neither branch of btnEdit_Click, so double-clicking them does
    /// nothing.
    /// </summary>
    private void lvDirectories_DoubleClick(object sender, EventArgs e)
    {
        btnEdit_Click(sender, e);
    }

    /// <summary>
    /// Unknown rows get a local folder browser and an in-place replacement. Cached rows get the
    /// remote picker: the old mapping is dropped from the list and the cache, then the new path is
    /// synchronized.
    /// </summary>
    private void btnEdit_Click(object sender, EventArgs e)
    {
        if (lvDirectories.SelectedIndices.Count != 1)
            return;
        if (lvDirectories.SelectedItems[0].ImageIndex == (int)DirectoryKind.Unknown)
        {
            FolderBrowser f = new FolderBrowser();
            f.SelectedPath = Environment.SpecialFolder.MyComputer;
            f.CurrentPath = lvDirectories.SelectedItems[0].Text;
            string original = f.CurrentPath;
            if (f.ShowDialog(true) == DialogResult.OK)
                if (original != f.CurrentPath)
                {
                    changeDir(original, f.CurrentPath);
                    updateUi();
                    OnChanged();
                }
        }
        else if (lvDirectories.SelectedItems[0].ImageIndex == (int)DirectoryKind.Cached)
        {
            if (!ensureConnected())
                return;
            DirectoryPickerDialog frm = new DirectoryPickerDialog(m_Hst);
            string original;
            frm.FilenameMask = original = lvDirectories.SelectedItems[0].Text;
            List<string> All = new List<string>();
            foreach (var kv in m_Remote.Mappings)
                All.Add(kv.Key);
            frm.KnownHosts = All.ToArray();
            if (frm.ShowDialog() == DialogResult.OK && original != frm.FilenameMask)
            {
                // The old entry is removed before the new sync. If the sync fails and the user
                // deletes the partial cache, the list keeps neither entry.
                removeDir(m_Remote.GetLocalDirectory(original, false));
                m_Remote.Remove(original);
                var r = m_Remote.Synchronize(frm.FilenameMask, m_Hst, null, null);
                if (!r.HasValue)
                {
                    if (MessageDialogs.AskError("There were problems caching the remote directory.\n Do you want to delete the partial cache?"))
                        m_Remote.Remove(frm.FilenameMask);
                    else
                        addDir(m_Remote.GetLocalDirectory(frm.FilenameMask, false));
                }
                else
                    addDir(m_Remote.GetLocalDirectory(frm.FilenameMask, false));
                updateUi();
                OnChanged();
            }
        }
    }

    /// <summary>
    /// The selected row's index is used as the m_Dirs index. updateUi clears the selection, so the
    /// moved row is selected again afterwards.
    /// </summary>
    private void btnUp_Click(object sender, EventArgs e)
    {
        if (lvDirectories.SelectedItems.Count != 1)
            return;
        int i = lvDirectories.SelectedIndices[0];
        if (i <= 0)
            return;
        string val = m_Dirs[i];
        m_Dirs.RemoveAt(i);
        m_Dirs.Insert(i - 1, val);
        OnChanged();
        updateUi();
        // updateUi can produce fewer rows than m_Dirs has entries, so the index is checked before
        // use.
        if (i - 1 < lvDirectories.Items.Count)
            lvDirectories.Items[i - 1].Selected = true;
    }

    private void btnDown_Click(object sender, EventArgs e)
    {
        if (lvDirectories.SelectedItems.Count != 1)
            return;
        int i = lvDirectories.SelectedIndices[0];
        // With three entries, i = 2 is already last, so nothing moves.
        if (i >= m_Dirs.Count - 1)
            return;
        string val = m_Dirs[i];
        m_Dirs.RemoveAt(i);
        m_Dirs.Insert(i + 1, val);
        OnChanged();
        updateUi();
        if (i + 1 < lvDirectories.Items.Count)
            lvDirectories.Items[i + 1].Selected = true;
    }

    /// <summary>
    /// When the path contains "$", macros are expanded, keeping the text as is if expansion yields
    /// null. LinuxSubsystem hosts map it through the source mapper, other hosts through the cache.
    /// Relative paths with no mapping are joined to the project folder. A missing folder prompts
    /// removal by the row's text.
    /// </summary>
    void OpenLocal()
    {
        if (lvDirectories.SelectedItems.Count != 1)
            return;
        try
        {
            string PathToOpen = lvDirectories.SelectedItems[0].Text;
            if (PathToOpen.Contains("$"))
                PathToOpen = (m_Macros == null ? null : m_Macros.ExpandMacros(PathToOpen)) ?? PathToOpen;
            string SymlinkTarget = null;
            if (m_Hst != null && m_Hst.Transport == TransportType.LinuxSubsystem)
            {
                SymlinkTarget = HostHelpers.GlobalServices.GetHostSettings(m_Hst, HostRoles.SourceSettings.Block).GetLocalPath(PathToOpen);
            } else {
                if(m_Remote != null)
                   SymlinkTarget = m_Remote.GetLocalDirectory(PathToOpen, false);
            }
            if (SymlinkTarget == null && !Path.IsPathRooted(PathToOpen))
                PathToOpen = Path.Combine(m_HostProjectDirPath, PathToOpen);
            if (SymlinkTarget != null)
                Process.Start(SymlinkTarget);
            else if (Directory.Exists(PathToOpen))
                Process.Start(PathToOpen);
            else if (MessageDialogs.AskYesNo("The directory cannot be opened as it does not exist.\n Do you want to remove it from the includes?"))
            {
                removeDir(lvDirectories.SelectedItems[0].Text);
                updateUi();
            }
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    private void btnOpenLocal_Click(object sender, EventArgs e)
    {
        OpenLocal();
    }

    public Control Control { get { return this; } }

    /// <summary>
    /// SortOrder is 5 * 1024 * 1024 = 5242880. The page gets its project context before it is
    /// returned, which LoadSettings relies on.
    /// </summary>
    internal class PageFactory : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2 { public int SortOrder { get { return 5 * 1024 * 1024; } } public Image Icon { get { return Resources.intellisense_dir; } } public string Title { get { return "IntelliSense Directories"; } } public IPropertyPage CreatePropertyPage(ProjectContext3 manager, ComponentPair globalSettings) { IntelliSenseDirectoriesPage page = new IntelliSenseDirectoriesPage(); page.TryUpdateProjectContext(manager, globalSettings); return page; } }

    /// <summary>
    /// m_Dirs is a copy, so the context is untouched until SaveSettings. Host-related controls
    /// appear only for a valid host; LinuxSubsystem hosts get no cache entry here.
    /// </summary>
    public void LoadSettings(BuildProjectContext context, IProjectConfiguration configuration)
    {
        m_Configuration = configuration;
        if (context.IncludeDirectories == null)
            m_Dirs = new List<string>();
        else
            m_Dirs = new List<string>(context.IncludeDirectories);

        btnAddRemote.Visible = pnlLocal.Visible = btnReload.Visible = m_Hst != null && m_Hst.Valid;
        if (m_Hst != null && m_Hst.Valid && cache != null && m_Hst.Transport != TransportType.LinuxSubsystem)
        {
            m_Remote = cache.GetEntryForHost(m_Hst, false);
            btnManualEdit.Enabled = m_Remote != null;
        }
        // updateUi below runs the selection handler, which sets btnReload.Enabled again from the
        // selection; the value set here stays on btnReloadAll.
        btnReloadAll.Enabled = btnReload.Enabled = m_Hst == null || m_Hst.Transport != TransportType.LinuxSubsystem;

        updateUi();
    }

    /// <summary>
    /// The context list is replaced as a whole; with m_Dirs null it is left empty.
    /// </summary>
    public void SaveSettings(BuildProjectContext context)
    {
        context.IncludeDirectories.Clear();
        if (m_Dirs != null)
            context.IncludeDirectories.AddRange(m_Dirs);
    }

    /// <summary>
    /// A null manager leaves the earlier host, mapping, macros and folder in place; the method
    /// returns true in every case.
    /// </summary>
    public bool TryUpdateProjectContext(ProjectContext3 manager, ComponentPair globalSettings)
    {
        if (manager != null)
        {
            m_Hst = manager.DefaultRemoteHost;
            m_Map = manager.DirectoryMapping;
            m_Macros = manager.CommandTransformer;
            m_HostProjectDirPath = manager.ProjectFolder;
        }
        return true;
    }

    /// <summary>
    /// When the menu was opened over the list, the helper copies column 0 of the row under it.
    /// Otherwise, as with the Ctrl+C shortcut, the first selected row's text is copied.
    /// </summary>
    private void copyToolStripMenuItem_Click(object sender, EventArgs e)
    {
        if (contextMenuStrip.SourceControl is ListView)
        {
            ListViewClipboardHelper.CopySubItemToClipboard(contextMenuStrip, 0);
            return;
        }
        if (lvDirectories.SelectedIndices.Count == 0)
            return;
        Clipboard.SetText(lvDirectories.Items[lvDirectories.SelectedIndices[0]].Text);
    }

    private void contextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // The menu opens only when the helper finds a list item under it.
        e.Cancel = ListViewClipboardHelper.GetListViewHitTestInfo(contextMenuStrip) == null;
    }

    private void btnSwitchRemotePaths_Click(object sender, EventArgs e)
    {
        if (!MessageDialogs.AskYesNo("Do you want to convert local directory paths stored in .vcxproj files to remote paths? This will only work if your project is using Clang IntelliSense."))
            return;
        int Updated = 0;
        int Row = -1;
        for (int i = 0; i < m_Dirs.Count; i++)
        {
            string d = m_Dirs[i];
            if (d != "" && d != null)
                Row++;
            if (d != "" && d != null && m_Remote != null)
            {
                string LocalMapped = m_Remote.ResolvePath(d);
                if (LocalMapped != null)
                {
                    m_Dirs[i] = "vgdb://remote" + LocalMapped;
                    lvDirectories.Items[Row].ImageIndex = (int)DirectoryKind.Remote;
                    Updated++;
                }
            }
        }
        if(SettingsChanged != null)
            SettingsChanged(this, ProjectOptionFlags.None);
        MessageDialogs.ShowInfo(string.Format("Converted {0} paths.", Updated));
    }

    /// <summary>
    /// Wired to pnlLocal.SizeChanged. It keeps equal margins on both sides: a button at Left 3 in a
    /// 783-wide panel gets width 777.
    /// </summary>
    private void gbLocal_SizeChanged(object sender, EventArgs e)
    {
        pnlLocal.SuspendLayout();
        foreach (var b in pnlLocal.Controls.OfType<Button>())
            b.Width = pnlLocal.ClientSize.Width - 2 * b.Left;
        pnlLocal.ResumeLayout();
    }
}
