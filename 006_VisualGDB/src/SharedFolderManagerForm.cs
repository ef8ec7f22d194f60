/*
 * Shows a two-tab manager for folder sharing between this Windows machine and remote Linux hosts.
 * The first tab lists local Windows shares and, for the selected share, the hosts and mount points
 * that use it. The second tab lists Linux Samba shares connected to this machine. Each list item
 * carries its model object in Tag, which handlers read back with an `as` cast and skip when the
 * cast fails. Add and remove handlers change m_Settings before the matching list. Status icons use
 * index 0 for a working mapping and 1 for a failed one.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Collections.Generic;

using ZalmeZa.Commands;
using VisualGDB.Mount_Manager;
using MeldeTia.Tools;

public class SharedFolderManagerForm : BaseForm2
{
    /// <summary>
    /// Path mapper taken from the host connection factory. The constructor fills all three lists
    /// from it, and every add or remove handler writes to it before touching the list view.
    /// </summary>
    private SharedFolderManager m_Settings;

    private System.ComponentModel.IContainer components;
    private TabControl tcTabs;
    private TabPage tpSharedFolders;
    private TabPage tpMountedFolders;
    private Button btnDone;
    private Label lblSharedFoldersDesc;
    private SplitContainer splitContainer1;
    private ListView lvSharedFolders;
    private ListView lvSharedFolderMounts;
    private ColumnHeader chDirectory;
    private ColumnHeader chShareName;
    private ColumnHeader chUsedBy;
    private ColumnHeader chMachine;
    private ColumnHeader chMountPoint;
    protected Button removeSharedFolderButton;
    protected Button newSharedFolderButton;
    private ColumnHeader chUserName;
    protected Button removeMountPointButton;
    protected Button newMountPointButton;
    private Button btnTestSharedFolderMount;
    private Panel pnlSharedFolders;
    protected Button removeMountedFolderButton;
    protected Button connectShareButton;
    private ListView lvMountedFolders;
    private ColumnHeader chLinuxMachine;
    private ColumnHeader chLinuxDirectory;
    private ColumnHeader chLinuxShareName;
    private ColumnHeader chLocalPath;
    private ColumnHeader chLinuxUserName;
    private Label lblDescription;
    private Label lblHeading;
    private PictureBox pbIcon;
    private Button btnUnmount;
    private ImageList ilIcons;
    private PictureBox pbSharedIcon;
    private PictureBox pbMountedIcon;
    private Label lblSharedLinux;
    private Button btnDisconnectLinuxShare;
    private Button btnTestLinuxShare;
    private Button btnOpen;

    /// <summary>
    /// InitializeComponent must run first because the fill methods add items to list views it
    /// creates. RefreshMountedFolderStatus runs after FillMountList because it only sets icons on
    /// items already in lvMountedFolders. ApplyProductName receives the form and the labels whose
    /// text holds the {ProductName} token.
    /// </summary>
    public SharedFolderManagerForm()
    {
        InitializeComponent();
        m_Settings = HostHelpers.AppServices.HostConnectionFactory.PathMapper;

        InitSharedFoldersPage();

        FillMountList();

        RefreshMountedFolderStatus();

        ControlLayout.ApplyProductName(new Control[] { this, lblDescription, lblSharedFoldersDesc, lblSharedLinux, lblHeading });
    }

    /// <summary>
    /// Selects the first shared folder whose path matches by PathUtils.ComparePaths. That selection
    /// raises OnSelectedSharedFolderChanged, which refills lvSharedFolderMounts, so the second loop
    /// searches the mounts of that folder. Host names are compared with ==, so case must match
    /// exactly. A null argument does nothing.
    /// </summary>
    public void SelectFolderAndHost(string folderPath, RemoteHostSettings remoteHost)
    {
        if (folderPath == null || remoteHost == null)
            return;

        foreach (ListViewItem item in lvSharedFolders.Items)
            if (item.Tag is SharedWindowsFolder && PathUtils.ComparePaths(folderPath, ((SharedWindowsFolder)item.Tag).FolderPath))
            {
                item.Selected = true;
                break;
            }

        foreach (ListViewItem item in lvSharedFolderMounts.Items)
            if (item.Tag is SharedFolderManager.MountInfo && (item.Tag as SharedFolderManager.MountInfo).HostName == remoteHost.HostName)
            {
                item.Selected = true;
                return;
            }
    }

    /// <summary>
    /// Finds the first Linux share record on the same host whose FolderPath contains the given
    /// path, selects it and switches to the second tab (index 1). Nothing happens when no record
    /// matches.
    /// </summary>
    public void SelectMountedFolder(RemoteHostSettings remoteHost, string vkdCurrentProjectFilePath)
    {
        if (vkdCurrentProjectFilePath == null || remoteHost == null)
            return;

        foreach (ListViewItem item in lvMountedFolders.Items)
            if (item.Tag is SharedFolderManager.SharedFolderRecord)
            {
                SharedFolderManager.SharedFolderRecord folder = item.Tag as SharedFolderManager.SharedFolderRecord;
                if (PathHelper.IsSubPathOf(vkdCurrentProjectFilePath, folder.FolderPath, false) && remoteHost.HostName == folder.HostName)
                {
                    item.Selected = true;
                    tcTabs.SelectedIndex = 1;
                    return;
                }
            }
    }

    /// <summary>
    /// Adds a row for each configured Windows share, then fills in its "Used by" column.
    /// </summary>
    void InitSharedFoldersPage()
    {
        foreach (SharedWindowsFolder folder in m_Settings.SharedWindowsFolders)
        {
            var item = NewSharedFolderItem(folder);
            UpdateSharedFolderUsageStatus(item);
        }
    }

    void FillMountList()
    {
        foreach (SharedFolderManager.SharedFolderRecord folder in m_Settings.GetSharedUnixFolderRecords())
        {
            AddSharedLinuxFolder(folder);
        }
    }

    /// <summary>
    /// Takes one snapshot of current network connections keyed by name. A row whose UncPath is a
    /// key gets icon 0, any other gets icon 1, and rows without a record Tag are skipped. Any
    /// exception is swallowed, which leaves the existing icons as they were.
    /// </summary>
    void RefreshMountedFolderStatus()
    {
        try
        {
            Dictionary<string, NetworkConnection.NetResource> connections = NetworkConnection.GetConnectionsByName();
            foreach (ListViewItem item in lvMountedFolders.Items)
            {
                SharedFolderManager.SharedFolderRecord folder = item.Tag as SharedFolderManager.SharedFolderRecord;
                if (folder != null)
                {
                    bool status = connections.ContainsKey(folder.UncPath);
                    item.ImageIndex = status ? 0 : 1;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Reads the share name from sub-item 1 and writes sub-item 2, the "Used by" column, so the row
    /// must come from NewSharedFolderItem. For example, 0 mounts gives "0 machines", 1 mount gives
    /// that host's name, and 3 gives "3 machines".
    /// </summary>
    void UpdateSharedFolderUsageStatus(ListViewItem item)
    {
        string shareName = item.SubItems[1].Text;
        List<SharedFolderManager.MountInfo> usages = m_Settings.GetMountsForShare(shareName);
        int count = usages.Count;
        string info = count.ToString() + " machines";
        if (usages.Count == 1)
            info = usages[0].HostName;
        item.SubItems[2].Text = info;
    }

    /// <summary>
    /// Sub-item order is Directory, Share Name, Used by, User Name, matching the column headers.
    /// The empty Used by cell is filled by UpdateSharedFolderUsageStatus.
    /// </summary>
    ListViewItem NewSharedFolderItem(SharedWindowsFolder folder)
    {
        ListViewItem newItem = new ListViewItem(folder.FolderPath);
        newItem.Tag = folder;
        newItem.SubItems.Add(folder.ShareName);
        newItem.SubItems.Add("");
        newItem.SubItems.Add(folder.UserName);

        lvSharedFolders.Items.Add(newItem);

        return newItem;
    }

    /// <summary>
    /// If AddSharedFolder throws, no row is added. A row added here has an empty "Used by" cell
    /// until usage is refreshed. The diagnostics message is shown even when the dialog is
    /// cancelled.
    /// </summary>
    private void OnNewSharedFolder(object sender, EventArgs e)
    {
        NewSharedFolderForm dlg = new NewSharedFolderForm();
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            try
            {
                SharedWindowsFolder folder = dlg.SelectedFolder;

                m_Settings.AddSharedFolder(folder);
                NewSharedFolderItem(folder);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }
        if (HostHelpers.AppServices.ShowDiagnostics)
            MessageDialogs.ShowTestCompleted();
    }

    /// <summary>
    /// The share is dropped from settings and from the list before the user is asked. Answering No
    /// keeps the Windows share on the machine while the manager forgets it. Removing the row
    /// changes the selection, which clears the mount list and disables its panel.
    /// </summary>
    private void OnRemoveSharedFolder(object s, EventArgs a)
    {
        if (lvSharedFolders.SelectedItems.Count < 1)
            return;

        SharedWindowsFolder folder = lvSharedFolders.SelectedItems[0].Tag as SharedWindowsFolder;
        if (folder == null)
            return;
        try
        {
            m_Settings.RemoveSharedFolder(folder);
            lvSharedFolders.Items.RemoveAt(lvSharedFolders.SelectedIndices[0]);
            if (MessageDialogs.AskYesNo("Stop sharing the folder?"))
                NetShareManager.DeleteShare(folder.ShareName);
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Adds a mount of the selected share on a host chosen in the dialog. It then recounts "Used
    /// by" on the same selected row, which is still selected because the dialog is modal.
    /// </summary>
    private void OnNewSharedFolderUsage(object s, EventArgs a)
    {
        if (lvSharedFolders.SelectedItems.Count < 1)
            return;

        SharedWindowsFolder folder = lvSharedFolders.SelectedItems[0].Tag as SharedWindowsFolder;
        if (folder == null)
            return;

        NewMountPointForm dialog = new NewMountPointForm(folder, this.m_Settings);
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            try
            {
                SharedFolderManager.MountInfo newSpec = m_Settings.AddMountedFolder(dialog.HostName, folder.ShareName, dialog.MountPoint, dialog.HostAddress);
                AddMountedFolder(newSpec);
                UpdateSharedFolderUsageStatus(lvSharedFolders.SelectedItems[0]);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
            if (HostHelpers.AppServices.ShowDiagnostics)
                MessageDialogs.ShowTestCompleted();
        }
    }

    /// <summary>
    /// Saves the share chosen in the dialog, lists it, and recomputes every Linux row's icon from
    /// the current connection table.
    /// </summary>
    private void OnNewSambaSharedFolder(object sender, EventArgs e)
    {
        ConnectShareDialog dlg = new ConnectShareDialog(m_Settings);
        if (dlg.ShowDialog() == DialogResult.OK)
        {
            try
            {
                m_Settings.SaveSharedUnixFolder(dlg.MountEntry);
                if (dlg.MountEntry != null)
                    AddSharedLinuxFolder(dlg.MountEntry);
                RefreshMountedFolderStatus();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }
        if (HostHelpers.AppServices.ShowDiagnostics)
            MessageDialogs.ShowTestCompleted();
    }

    /// <summary>
    /// The whole body is inside the try so that failures from the remote unmount are reported. The
    /// record is removed before the prompt, so declining leaves the folder mounted on the host. The
    /// root connection is opened per call and disposed by the using block. The final "Used by"
    /// refresh reads the selected shared-folder row, and this panel is enabled only while such a
    /// row is selected.
    /// </summary>
    private void OnRemoveMountedFolder(object s, EventArgs a)
    {
        try
        {
            if (lvSharedFolderMounts.SelectedItems.Count < 1)
                return;

            SharedFolderManager.MountInfo spec = lvSharedFolderMounts.SelectedItems[0].Tag as SharedFolderManager.MountInfo;
            if (spec == null)
                return;
            m_Settings.RemoveMountedFolder(spec);
            lvSharedFolderMounts.Items.RemoveAt(lvSharedFolderMounts.SelectedIndices[0]);
            if (MessageDialogs.AskYesNo("Unmount '{0}' now?", spec.MountPoint))
            {
                using (TargetController connection = HostHelpers.AppServices.HostConnectionFactory.OpenRootConnection(spec.HostName, true))
                {
                    SambaShareManager.Unmount(connection, spec.MountPoint);
                }
            }
            UpdateSharedFolderUsageStatus(lvSharedFolders.SelectedItems[0]);
            if (HostHelpers.AppServices.ShowDiagnostics)
                MessageDialogs.ShowTestCompleted();
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// For each mount, opens a root connection to its host and checks that the Windows folder
    /// appears at the mount point. If the check fails and the user agrees, it remounts with the
    /// folder's user name and decrypted saved password, then checks again. An exception is reported
    /// per mount, the row gets icon 1, and the loop moves on.
    /// </summary>
    private void OnTestSharedFolderMounts(object sender, EventArgs a)
    {
        if (lvSharedFolders.SelectedItems.Count < 1)
            return;

        SharedWindowsFolder folder = lvSharedFolders.SelectedItems[0].Tag as SharedWindowsFolder;
        if (folder == null)
            return;

        // Declared as IEnumerable because Items and SelectedItems are different collection types.
        // With no selection, every listed mount is tested.
        System.Collections.IEnumerable items;
        if (lvSharedFolderMounts.SelectedItems.Count == 0)
            items = lvSharedFolderMounts.Items;
        else
            items = this.lvSharedFolderMounts.SelectedItems;

        foreach (ListViewItem item in items)
        {
            bool result = false;
            SharedFolderManager.MountInfo spec = item.Tag as SharedFolderManager.MountInfo;
            if (spec != null)
            {
                try
                {
                    using (TargetController connection = HostHelpers.AppServices.HostConnectionFactory.OpenRootConnection(spec.HostName, true))
                    {
                        if (m_Settings.VerifyMapping(connection, folder.FolderPath, spec.MountPoint, null, null))
                            result = true;
                        else if (MessageDialogs.AskWarning("The folder {0} is not mounted to {1}:{2}. Do you want to repair it?", folder.FolderPath, spec.HostName, spec.MountPoint))
                        {
                            SambaShareManager.MountShare(connection, spec.AddressForLocalMachine, folder.ShareName, spec.MountPoint, folder.UserName, PasswordProtector.DecryptPassword(folder.EncryptedSavedPassword, "PASSWORD_ENTROPY_PLACEHOLDER"), null);
                            if (m_Settings.VerifyMapping(connection, folder.FolderPath, spec.MountPoint, null, null))
                                result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }

                item.ImageIndex = result ? 0 : 1;
            }
        }

        if (HostHelpers.AppServices.ShowDiagnostics)
            MessageDialogs.ShowTestCompleted();
    }

    /// <summary>
    /// Clears the mount list on every change so mounts of the previous folder never remain. The
    /// lower panel is enabled only when the selected row's Tag is a SharedWindowsFolder. A null
    /// result from GetMountsForShare leaves the list empty.
    /// </summary>
    private void OnSelectedSharedFolderChanged(object sender, EventArgs e)
    {
        removeSharedFolderButton.Enabled = splitContainer1.Panel2.Enabled = lvSharedFolders.SelectedItems.Count > 0;
        lvSharedFolderMounts.Items.Clear();
        if (lvSharedFolders.SelectedItems.Count < 1)
            return;

        SharedWindowsFolder folder = lvSharedFolders.SelectedItems[0].Tag as SharedWindowsFolder;
        splitContainer1.Panel2.Enabled = folder != null;
        if (folder == null)
            return;

        List<SharedFolderManager.MountInfo> mounts = m_Settings.GetMountsForShare(folder.ShareName);
        if (mounts == null)
            return;
        foreach (SharedFolderManager.MountInfo mount in mounts)
            AddMountedFolder(mount);
    }

    /// <summary>
    /// Columns are Machine and Mount Point. No icon is set until a test or unmount runs.
    /// </summary>
    void AddMountedFolder(SharedFolderManager.MountInfo newSpec)
    {
        ListViewItem newItem = new ListViewItem(newSpec.HostName);
        newItem.SubItems.Add(newSpec.MountPoint);
        lvSharedFolderMounts.Items.Add(newItem);
        newItem.Tag = newSpec;
    }

    /// <summary>
    /// Unmounts each selected mount on its host and marks it with icon 1. The mount stays in
    /// settings and in the list. A failure is reported and the next item is still processed.
    /// </summary>
    private void OnUnmount(object sender, EventArgs e)
    {
        foreach (ListViewItem item in lvSharedFolderMounts.SelectedItems)
            try
            {
                SharedFolderManager.MountInfo mount = item.Tag as SharedFolderManager.MountInfo;
                if (mount == null)
                    continue;

                using (TargetController connection = HostHelpers.AppServices.HostConnectionFactory.OpenRootConnection(mount.HostName, true))
                {
                    SambaShareManager.Unmount(connection, mount.MountPoint);
                    item.ImageIndex = 1;
                }
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }

        if (HostHelpers.AppServices.ShowDiagnostics)
            MessageDialogs.ShowTestCompleted();
    }

    /// <summary>
    /// The Local Path column shows the mapped drive when one is set, otherwise the UNC path.
    /// Sub-item order must match the five column headers.
    /// </summary>
    void AddSharedLinuxFolder(SharedFolderManager.SharedFolderRecord folder)
    {
        ListViewItem newItem = new ListViewItem(folder.HostName);
        newItem.SubItems.Add(folder.FolderPath);
        newItem.SubItems.Add(folder.ShareName);
        if (!string.IsNullOrEmpty(folder.LocalNetworkDrive))
            newItem.SubItems.Add(folder.LocalNetworkDrive);
        else
            newItem.SubItems.Add(folder.UncPath);
        newItem.SubItems.Add(folder.UserName);
        newItem.Tag = folder;
        lvMountedFolders.Items.Add(newItem);
    }

    /// <summary>
    /// The record and row are removed before the prompt. Disconnecting cancels the EffectivePath
    /// connection, while the prompt text shows UncPath.
    /// </summary>
    private void OnRemoveSharedSambaFolder(object sender, EventArgs e)
    {
        if (lvMountedFolders.SelectedItems.Count < 1)
            return;

        SharedFolderManager.SharedFolderRecord folder = lvMountedFolders.SelectedItems[0].Tag as SharedFolderManager.SharedFolderRecord;
        if (folder == null)
            return;

        try
        {
            m_Settings.RemoveSharedUnixFolder(folder);
            lvMountedFolders.Items.RemoveAt(lvMountedFolders.SelectedIndices[0]);
            if (MessageDialogs.AskYesNo("Disconnect {0} now?", folder.UncPath))
                NetworkConnection.CancelConnection(folder.EffectivePath);
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }

        if (HostHelpers.AppServices.ShowDiagnostics)
            MessageDialogs.ShowTestCompleted();
    }

    /// <summary>
    /// For each selected share, connects it with a credential prompt, then verifies on the host
    /// through a root connection that EffectivePath maps to FolderPath. A failed verification shows
    /// an error and icon 1. A failed connect is caught by the outer try and leaves the icon
    /// unchanged. Afterwards RefreshMountedFolderStatus resets every row's icon from the connection
    /// table, replacing the icons set here.
    /// </summary>
    private void OnTestAddedMount(object sender, EventArgs e)
    {
        foreach (ListViewItem item in lvMountedFolders.SelectedItems)
            try
            {
                SharedFolderManager.SharedFolderRecord folder = item.Tag as SharedFolderManager.SharedFolderRecord;
                if (folder == null)
                    continue;

                NetworkConnection.ConnectWithPrompt(folder.HostName, folder.ShareName, folder.UserName, PasswordProtector.DecryptPassword(folder.EncryptedPassword, "PASSWORD_ENTROPY_PLACEHOLDER"), folder.LocalNetworkDrive, true);
                bool success = false;

                try
                {
                    using (TargetController connection = HostHelpers.AppServices.HostConnectionFactory.OpenRootConnection(folder.HostName, true))
                    {
                        if (m_Settings.VerifyMapping(connection, folder.EffectivePath, folder.FolderPath, null, null))
                            success = true;
                        else
                            MessageDialogs.ShowError("The mapping {0} <=> {1}:{2} is not valid. Please recheck samba server settings.", folder.EffectivePath, folder.HostName, folder.FolderPath);
                    }
                }
                catch (Exception ex)
                {
                    MessageDialogs.HandleException(ex);
                }

                item.ImageIndex = success ? 0 : 1;
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }

        RefreshMountedFolderStatus();

        if (HostHelpers.AppServices.ShowDiagnostics)
            MessageDialogs.ShowTestCompleted();
    }

    /// <summary>
    /// Cancels each selected connection, then recomputes icons. The records stay in settings.
    /// </summary>
    private void OnDisconnectLinuxShare(object sender, EventArgs e)
    {
        foreach (ListViewItem item in lvMountedFolders.SelectedItems)
            try
            {
                SharedFolderManager.SharedFolderRecord folder = item.Tag as SharedFolderManager.SharedFolderRecord;
                if (folder == null)
                    continue;

                NetworkConnection.CancelConnection(folder.EffectivePath);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }

        RefreshMountedFolderStatus();

        if (HostHelpers.AppServices.ShowDiagnostics)
            MessageDialogs.ShowTestCompleted();
    }

    /// <summary>
    /// Process.Start on a folder path opens it in the Windows shell.
    /// </summary>
    private void OnOpenSharedFolderInExplorer(object s, EventArgs a)
    {
        if (lvMountedFolders.SelectedItems.Count < 1)
            return;

        SharedFolderManager.SharedFolderRecord folder = lvMountedFolders.SelectedItems[0].Tag as SharedFolderManager.SharedFolderRecord;
        if (folder == null)
            return;

        try
        {
            Process.Start(folder.EffectivePath);
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Unmount handles any number of selected mounts. Remove is enabled only for exactly one,
    /// because its handler acts on the first selected item.
    /// </summary>
    private void OnSelectedMountChanged(object sender, EventArgs e)
    {
        btnUnmount.Enabled = lvSharedFolderMounts.SelectedIndices.Count > 0;
        removeMountPointButton.Enabled = lvSharedFolderMounts.SelectedIndices.Count == 1;
    }

    /// <summary>
    /// Disconnect and test loop over all selected shares. Remove and open act only on the first
    /// one, so they require a single selection.
    /// </summary>
    private void OnSelectedLinuxMountChanged(object sender, EventArgs e)
    {
        btnDisconnectLinuxShare.Enabled = btnTestLinuxShare.Enabled = lvMountedFolders.SelectedIndices.Count > 0;
        removeMountedFolderButton.Enabled = btnOpen.Enabled = lvMountedFolders.SelectedIndices.Count == 1;
    }

    /// <summary>
    /// Disposes designer components such as ilIcons before the base form cleanup.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the layout and wires every event handler. The ilIcons key order fixes index 0 as the
    /// check image and 1 as the delete image used for status. The lower split panel and the remove
    /// buttons start disabled until a selection enables them. btnDone is both the accept and cancel
    /// button and closes with OK.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SharedFolderManagerForm));
        this.tcTabs = new TabControl();
        this.tpSharedFolders = new TabPage();
        this.pbSharedIcon = new PictureBox();
        this.splitContainer1 = new SplitContainer();
        this.removeSharedFolderButton = new Button();
        this.newSharedFolderButton = new Button();
        this.lvSharedFolders = new ListView();
        this.chDirectory = new ColumnHeader();
        this.chShareName = new ColumnHeader();
        this.chUsedBy = new ColumnHeader();
        this.chUserName = new ColumnHeader();
        this.btnUnmount = new Button();
        this.btnTestSharedFolderMount = new Button();
        this.removeMountPointButton = new Button();
        this.newMountPointButton = new Button();
        this.lvSharedFolderMounts = new ListView();
        this.chMachine = new ColumnHeader();
        this.chMountPoint = new ColumnHeader();
        this.ilIcons = new ImageList(this.components);
        this.lblSharedFoldersDesc = new Label();
        this.tpMountedFolders = new TabPage();
        this.pbMountedIcon = new PictureBox();
        this.lblSharedLinux = new Label();
        this.pnlSharedFolders = new Panel();
        this.btnOpen = new Button();
        this.btnDisconnectLinuxShare = new Button();
        this.btnTestLinuxShare = new Button();
        this.removeMountedFolderButton = new Button();
        this.connectShareButton = new Button();
        this.lvMountedFolders = new ListView();
        this.chLinuxMachine = new ColumnHeader();
        this.chLinuxDirectory = new ColumnHeader();
        this.chLinuxShareName = new ColumnHeader();
        this.chLocalPath = new ColumnHeader();
        this.chLinuxUserName = new ColumnHeader();
        this.btnDone = new Button();
        this.lblDescription = new Label();
        this.lblHeading = new Label();
        this.pbIcon = new PictureBox();
        this.tcTabs.SuspendLayout();
        this.tpSharedFolders.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.pbSharedIcon).BeginInit();
        this.splitContainer1.Panel1.SuspendLayout();
        this.splitContainer1.Panel2.SuspendLayout();
        this.splitContainer1.SuspendLayout();
        this.tpMountedFolders.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.pbMountedIcon).BeginInit();
        this.pnlSharedFolders.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.pbIcon).BeginInit();
        this.SuspendLayout();
        // 
        // tcTabs
        // 
        this.tcTabs.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.tcTabs.Controls.Add(this.tpSharedFolders);
        this.tcTabs.Controls.Add(this.tpMountedFolders);
        this.tcTabs.Location = new System.Drawing.Point(12, 82);
        this.tcTabs.Name = "tcTabs";
        this.tcTabs.SelectedIndex = 0;
        this.tcTabs.Size = new System.Drawing.Size(640, 339);
        this.tcTabs.TabIndex = 1;
        // 
        // tpSharedFolders
        // 
        this.tpSharedFolders.Controls.Add(this.pbSharedIcon);
        this.tpSharedFolders.Controls.Add(this.splitContainer1);
        this.tpSharedFolders.Controls.Add(this.lblSharedFoldersDesc);
        this.tpSharedFolders.Location = new System.Drawing.Point(4, 22);
        this.tpSharedFolders.Name = "tpSharedFolders";
        this.tpSharedFolders.Padding = new Padding(3);
        this.tpSharedFolders.Size = new System.Drawing.Size(632, 313);
        this.tpSharedFolders.TabIndex = 0;
        this.tpSharedFolders.Text = "Shared Windows Folders";
        this.tpSharedFolders.UseVisualStyleBackColor = true;
        // 
        // pbSharedIcon
        // 
        this.pbSharedIcon.Image = (System.Drawing.Image)resources.GetObject("pbSharedIcon.Image");
        this.pbSharedIcon.Location = new System.Drawing.Point(3, 3);
        this.pbSharedIcon.Name = "pbSharedIcon";
        this.pbSharedIcon.Size = new System.Drawing.Size(137, 50);
        this.pbSharedIcon.TabIndex = 2;
        this.pbSharedIcon.TabStop = false;
        // 
        // splitContainer1
        // 
        this.splitContainer1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.splitContainer1.Location = new System.Drawing.Point(3, 59);
        this.splitContainer1.Name = "splitContainer1";
        this.splitContainer1.Orientation = Orientation.Horizontal;
        this.splitContainer1.Panel1.Controls.Add(this.removeSharedFolderButton);
        this.splitContainer1.Panel1.Controls.Add(this.newSharedFolderButton);
        this.splitContainer1.Panel1.Controls.Add(this.lvSharedFolders);
        this.splitContainer1.Panel2.Controls.Add(this.btnUnmount);
        this.splitContainer1.Panel2.Controls.Add(this.btnTestSharedFolderMount);
        this.splitContainer1.Panel2.Controls.Add(this.removeMountPointButton);
        this.splitContainer1.Panel2.Controls.Add(this.newMountPointButton);
        this.splitContainer1.Panel2.Controls.Add(this.lvSharedFolderMounts);
        this.splitContainer1.Panel2.Enabled = false;
        this.splitContainer1.Size = new System.Drawing.Size(626, 251);
        this.splitContainer1.SplitterDistance = 121;
        this.splitContainer1.TabIndex = 1;
        // 
        // removeSharedFolderButton
        // 
        this.removeSharedFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.removeSharedFolderButton.Enabled = false;
        this.removeSharedFolderButton.Image = (System.Drawing.Image)resources.GetObject("btnRemoveSharedFolder.Image");
        this.removeSharedFolderButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.removeSharedFolderButton.Location = new System.Drawing.Point(475, 33);
        this.removeSharedFolderButton.Name = "btnRemoveSharedFolder";
        this.removeSharedFolderButton.Size = new System.Drawing.Size(148, 24);
        this.removeSharedFolderButton.TabIndex = 3;
        this.removeSharedFolderButton.Text = "Remove";
        this.removeSharedFolderButton.UseVisualStyleBackColor = true;
        this.removeSharedFolderButton.Click += new EventHandler(this.OnRemoveSharedFolder);
        // 
        // newSharedFolderButton
        // 
        this.newSharedFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.newSharedFolderButton.Image = (System.Drawing.Image)resources.GetObject("btnNewSharedFolder.Image");
        this.newSharedFolderButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.newSharedFolderButton.Location = new System.Drawing.Point(475, 3);
        this.newSharedFolderButton.Name = "btnNewSharedFolder";
        this.newSharedFolderButton.Size = new System.Drawing.Size(148, 24);
        this.newSharedFolderButton.TabIndex = 2;
        this.newSharedFolderButton.Text = "New shared folder";
        this.newSharedFolderButton.UseVisualStyleBackColor = true;
        this.newSharedFolderButton.Click += new EventHandler(this.OnNewSharedFolder);
        // 
        // lvSharedFolders
        // 
        this.lvSharedFolders.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.lvSharedFolders.Columns.AddRange(new ColumnHeader[] { this.chDirectory, this.chShareName, this.chUsedBy, this.chUserName });
        this.lvSharedFolders.FullRowSelect = true;
        this.lvSharedFolders.GridLines = true;
        this.lvSharedFolders.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        this.lvSharedFolders.HideSelection = false;
        this.lvSharedFolders.Location = new System.Drawing.Point(3, 3);
        this.lvSharedFolders.MultiSelect = false;
        this.lvSharedFolders.Name = "lvSharedFolders";
        this.lvSharedFolders.Size = new System.Drawing.Size(466, 119);
        this.lvSharedFolders.TabIndex = 1;
        this.lvSharedFolders.UseCompatibleStateImageBehavior = false;
        this.lvSharedFolders.View = View.Details;
        this.lvSharedFolders.SelectedIndexChanged += new EventHandler(this.OnSelectedSharedFolderChanged);
        // 
        // chDirectory
        // 
        this.chDirectory.Text = "Directory";
        this.chDirectory.Width = 160;
        // 
        // chShareName
        // 
        this.chShareName.Text = "Share Name";
        this.chShareName.Width = 80;
        // 
        // chUsedBy
        // 
        this.chUsedBy.Text = "Used by";
        this.chUsedBy.Width = 100;
        // 
        // chUserName
        // 
        this.chUserName.Text = "User Name";
        this.chUserName.Width = 118;
        // 
        // btnUnmount
        // 
        this.btnUnmount.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.btnUnmount.Enabled = false;
        this.btnUnmount.Image = (System.Drawing.Image)resources.GetObject("btnUnmount.Image");
        this.btnUnmount.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnUnmount.Location = new System.Drawing.Point(475, 92);
        this.btnUnmount.Name = "btnUnmount";
        this.btnUnmount.Size = new System.Drawing.Size(148, 23);
        this.btnUnmount.TabIndex = 5;
        this.btnUnmount.Text = "Unmount";
        this.btnUnmount.UseVisualStyleBackColor = true;
        this.btnUnmount.Click += new EventHandler(this.OnUnmount);
        // 
        // btnTestSharedFolderMount
        // 
        this.btnTestSharedFolderMount.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.btnTestSharedFolderMount.Image = (System.Drawing.Image)resources.GetObject("btnTestSharedFolderMount.Image");
        this.btnTestSharedFolderMount.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnTestSharedFolderMount.Location = new System.Drawing.Point(475, 63);
        this.btnTestSharedFolderMount.Name = "btnTestSharedFolderMount";
        this.btnTestSharedFolderMount.Size = new System.Drawing.Size(148, 23);
        this.btnTestSharedFolderMount.TabIndex = 4;
        this.btnTestSharedFolderMount.Text = "Test and repair";
        this.btnTestSharedFolderMount.UseVisualStyleBackColor = true;
        this.btnTestSharedFolderMount.Click += new EventHandler(this.OnTestSharedFolderMounts);
        // 
        // removeMountPointButton
        // 
        this.removeMountPointButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.removeMountPointButton.Enabled = false;
        this.removeMountPointButton.Image = (System.Drawing.Image)resources.GetObject("btnRemoveSharedFolderMount.Image");
        this.removeMountPointButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.removeMountPointButton.Location = new System.Drawing.Point(475, 33);
        this.removeMountPointButton.Name = "btnRemoveSharedFolderMount";
        this.removeMountPointButton.Size = new System.Drawing.Size(148, 24);
        this.removeMountPointButton.TabIndex = 3;
        this.removeMountPointButton.Text = "Remove mount point";
        this.removeMountPointButton.UseVisualStyleBackColor = true;
        this.removeMountPointButton.Click += new EventHandler(this.OnRemoveMountedFolder);
        // 
        // newMountPointButton
        // 
        this.newMountPointButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.newMountPointButton.Image = (System.Drawing.Image)resources.GetObject("btnNewSharedFolderMount.Image");
        this.newMountPointButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.newMountPointButton.Location = new System.Drawing.Point(475, 3);
        this.newMountPointButton.Name = "btnNewSharedFolderMount";
        this.newMountPointButton.Size = new System.Drawing.Size(148, 24);
        this.newMountPointButton.TabIndex = 2;
        this.newMountPointButton.Text = "New mount point";
        this.newMountPointButton.UseVisualStyleBackColor = true;
        this.newMountPointButton.Click += new EventHandler(this.OnNewSharedFolderUsage);
        // 
        // lvSharedFolderMounts
        // 
        this.lvSharedFolderMounts.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.lvSharedFolderMounts.Columns.AddRange(new ColumnHeader[] { this.chMachine, this.chMountPoint });
        this.lvSharedFolderMounts.FullRowSelect = true;
        this.lvSharedFolderMounts.GridLines = true;
        this.lvSharedFolderMounts.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        this.lvSharedFolderMounts.HideSelection = false;
        this.lvSharedFolderMounts.Location = new System.Drawing.Point(3, 3);
        this.lvSharedFolderMounts.Name = "lvSharedFolderMounts";
        this.lvSharedFolderMounts.Size = new System.Drawing.Size(466, 120);
        this.lvSharedFolderMounts.SmallImageList = this.ilIcons;
        this.lvSharedFolderMounts.TabIndex = 1;
        this.lvSharedFolderMounts.UseCompatibleStateImageBehavior = false;
        this.lvSharedFolderMounts.View = View.Details;
        this.lvSharedFolderMounts.SelectedIndexChanged += new EventHandler(this.OnSelectedMountChanged);
        // 
        // chMachine
        // 
        this.chMachine.Text = "Machine";
        this.chMachine.Width = 160;
        // 
        // chMountPoint
        // 
        this.chMountPoint.Text = "Mount Point";
        this.chMountPoint.Width = 238;
        // 
        // ilIcons
        // 
        this.ilIcons.ImageStream = (ImageListStreamer)resources.GetObject("ilIcons.ImageStream");
        this.ilIcons.TransparentColor = System.Drawing.Color.Transparent;
        this.ilIcons.Images.SetKeyName(0, "check.png");
        this.ilIcons.Images.SetKeyName(1, "delete_smaller.png");
        // 
        // lblSharedFoldersDesc
        // 
        this.lblSharedFoldersDesc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lblSharedFoldersDesc.Location = new System.Drawing.Point(146, 3);
        this.lblSharedFoldersDesc.Name = "lblSharedFoldersDesc";
        this.lblSharedFoldersDesc.Size = new System.Drawing.Size(483, 50);
        this.lblSharedFoldersDesc.TabIndex = 0;
        this.lblSharedFoldersDesc.Text = resources.GetString("lblSharedFoldersDesc.Text");
        // 
        // tpMountedFolders
        // 
        this.tpMountedFolders.Controls.Add(this.pbMountedIcon);
        this.tpMountedFolders.Controls.Add(this.lblSharedLinux);
        this.tpMountedFolders.Controls.Add(this.pnlSharedFolders);
        this.tpMountedFolders.Location = new System.Drawing.Point(4, 22);
        this.tpMountedFolders.Name = "tpMountedFolders";
        this.tpMountedFolders.Padding = new Padding(3);
        this.tpMountedFolders.Size = new System.Drawing.Size(632, 313);
        this.tpMountedFolders.TabIndex = 1;
        this.tpMountedFolders.Text = "Shared Linux Folders";
        this.tpMountedFolders.UseVisualStyleBackColor = true;
        // 
        // pbMountedIcon
        // 
        this.pbMountedIcon.Image = (System.Drawing.Image)resources.GetObject("pbMountedIcon.Image");
        this.pbMountedIcon.Location = new System.Drawing.Point(3, 3);
        this.pbMountedIcon.Name = "pbMountedIcon";
        this.pbMountedIcon.Size = new System.Drawing.Size(137, 50);
        this.pbMountedIcon.TabIndex = 4;
        this.pbMountedIcon.TabStop = false;
        // 
        // lblSharedLinux
        // 
        this.lblSharedLinux.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lblSharedLinux.Location = new System.Drawing.Point(146, 3);
        this.lblSharedLinux.Name = "lblSharedLinux";
        this.lblSharedLinux.Size = new System.Drawing.Size(483, 50);
        this.lblSharedLinux.TabIndex = 0;
        this.lblSharedLinux.Text = resources.GetString("lblSharedLinux.Text");
        // 
        // pnlSharedFolders
        // 
        this.pnlSharedFolders.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.pnlSharedFolders.Controls.Add(this.btnOpen);
        this.pnlSharedFolders.Controls.Add(this.btnDisconnectLinuxShare);
        this.pnlSharedFolders.Controls.Add(this.btnTestLinuxShare);
        this.pnlSharedFolders.Controls.Add(this.removeMountedFolderButton);
        this.pnlSharedFolders.Controls.Add(this.connectShareButton);
        this.pnlSharedFolders.Controls.Add(this.lvMountedFolders);
        this.pnlSharedFolders.Location = new System.Drawing.Point(3, 59);
        this.pnlSharedFolders.Name = "pnlSharedFolders";
        this.pnlSharedFolders.Size = new System.Drawing.Size(626, 251);
        this.pnlSharedFolders.TabIndex = 1;
        // 
        // btnOpen
        // 
        this.btnOpen.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.btnOpen.Enabled = false;
        this.btnOpen.Image = (System.Drawing.Image)resources.GetObject("btnOpen.Image");
        this.btnOpen.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnOpen.Location = new System.Drawing.Point(475, 121);
        this.btnOpen.Name = "btnOpen";
        this.btnOpen.Size = new System.Drawing.Size(148, 23);
        this.btnOpen.TabIndex = 6;
        this.btnOpen.Text = "Open in Explorer";
        this.btnOpen.UseVisualStyleBackColor = true;
        this.btnOpen.Click += new EventHandler(this.OnOpenSharedFolderInExplorer);
        // 
        // btnDisconnectLinuxShare
        // 
        this.btnDisconnectLinuxShare.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.btnDisconnectLinuxShare.Enabled = false;
        this.btnDisconnectLinuxShare.Image = (System.Drawing.Image)resources.GetObject("btnDisconnectLinuxShare.Image");
        this.btnDisconnectLinuxShare.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnDisconnectLinuxShare.Location = new System.Drawing.Point(475, 92);
        this.btnDisconnectLinuxShare.Name = "btnDisconnectLinuxShare";
        this.btnDisconnectLinuxShare.Size = new System.Drawing.Size(148, 23);
        this.btnDisconnectLinuxShare.TabIndex = 5;
        this.btnDisconnectLinuxShare.Text = "Disconnect";
        this.btnDisconnectLinuxShare.UseVisualStyleBackColor = true;
        this.btnDisconnectLinuxShare.Click += new EventHandler(this.OnDisconnectLinuxShare);
        // 
        // btnTestLinuxShare
        // 
        this.btnTestLinuxShare.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.btnTestLinuxShare.Enabled = false;
        this.btnTestLinuxShare.Image = (System.Drawing.Image)resources.GetObject("btnTestLinuxShare.Image");
        this.btnTestLinuxShare.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnTestLinuxShare.Location = new System.Drawing.Point(475, 63);
        this.btnTestLinuxShare.Name = "btnTestLinuxShare";
        this.btnTestLinuxShare.Size = new System.Drawing.Size(148, 23);
        this.btnTestLinuxShare.TabIndex = 4;
        this.btnTestLinuxShare.Text = "Test and repair";
        this.btnTestLinuxShare.UseVisualStyleBackColor = true;
        this.btnTestLinuxShare.Click += new EventHandler(this.OnTestAddedMount);
        // 
        // removeMountedFolderButton
        // 
        this.removeMountedFolderButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.removeMountedFolderButton.Enabled = false;
        this.removeMountedFolderButton.Image = (System.Drawing.Image)resources.GetObject("btnRemoveMountedFolder.Image");
        this.removeMountedFolderButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.removeMountedFolderButton.Location = new System.Drawing.Point(475, 33);
        this.removeMountedFolderButton.Name = "btnRemoveMountedFolder";
        this.removeMountedFolderButton.Size = new System.Drawing.Size(148, 24);
        this.removeMountedFolderButton.TabIndex = 3;
        this.removeMountedFolderButton.Text = "Remove";
        this.removeMountedFolderButton.UseVisualStyleBackColor = true;
        this.removeMountedFolderButton.Click += new EventHandler(this.OnRemoveSharedSambaFolder);
        // 
        // connectShareButton
        // 
        this.connectShareButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        this.connectShareButton.Image = (System.Drawing.Image)resources.GetObject("btnNewMountedFolder.Image");
        this.connectShareButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.connectShareButton.Location = new System.Drawing.Point(475, 3);
        this.connectShareButton.Name = "btnNewMountedFolder";
        this.connectShareButton.Size = new System.Drawing.Size(148, 24);
        this.connectShareButton.TabIndex = 2;
        this.connectShareButton.Text = "Connect a new share";
        this.connectShareButton.UseVisualStyleBackColor = true;
        this.connectShareButton.Click += new EventHandler(this.OnNewSambaSharedFolder);
        // 
        // lvMountedFolders
        // 
        this.lvMountedFolders.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.lvMountedFolders.Columns.AddRange(new ColumnHeader[] { this.chLinuxMachine, this.chLinuxDirectory, this.chLinuxShareName, this.chLocalPath, this.chLinuxUserName });
        this.lvMountedFolders.FullRowSelect = true;
        this.lvMountedFolders.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        this.lvMountedFolders.HideSelection = false;
        this.lvMountedFolders.Location = new System.Drawing.Point(3, 3);
        this.lvMountedFolders.Name = "lvMountedFolders";
        this.lvMountedFolders.Size = new System.Drawing.Size(466, 245);
        this.lvMountedFolders.SmallImageList = this.ilIcons;
        this.lvMountedFolders.TabIndex = 1;
        this.lvMountedFolders.UseCompatibleStateImageBehavior = false;
        this.lvMountedFolders.View = View.Details;
        this.lvMountedFolders.SelectedIndexChanged += new EventHandler(this.OnSelectedLinuxMountChanged);
        // 
        // chLinuxMachine
        // 
        this.chLinuxMachine.Text = "Machine";
        // 
        // chLinuxDirectory
        // 
        this.chLinuxDirectory.Text = "Directory";
        // 
        // chLinuxShareName
        // 
        this.chLinuxShareName.Text = "Share name";
        this.chLinuxShareName.Width = 80;
        // 
        // chLocalPath
        // 
        this.chLocalPath.Text = "Local Path";
        this.chLocalPath.Width = 100;
        // 
        // chLinuxUserName
        // 
        this.chLinuxUserName.Text = "User Name";
        this.chLinuxUserName.Width = 100;
        // 
        // btnDone
        // 
        this.btnDone.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.btnDone.DialogResult = DialogResult.OK;
        this.btnDone.Location = new System.Drawing.Point(577, 427);
        this.btnDone.Name = "btnDone";
        this.btnDone.Size = new System.Drawing.Size(75, 23);
        this.btnDone.TabIndex = 100;
        this.btnDone.Text = "Done";
        this.btnDone.UseVisualStyleBackColor = true;
        // 
        // lblDescription
        // 
        this.lblDescription.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lblDescription.Location = new System.Drawing.Point(82, 34);
        this.lblDescription.Name = "lblDescription";
        this.lblDescription.Size = new System.Drawing.Size(570, 42);
        this.lblDescription.TabIndex = 0;
        this.lblDescription.Text = "{ProductName} can automatically connect remote Linux computers to your shared folders when you build your projects. It can also mount Linux folders shared via Samba.";
        // 
        // lblHeading
        // 
        this.lblHeading.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lblHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
        this.lblHeading.Location = new System.Drawing.Point(82, 9);
        this.lblHeading.Name = "lblHeading";
        this.lblHeading.Size = new System.Drawing.Size(570, 25);
        this.lblHeading.TabIndex = 0;
        this.lblHeading.Text = "{ProductName} Shared Folder Manager";
        this.lblHeading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // pbIcon
        // 
        this.pbIcon.Image = (System.Drawing.Image)resources.GetObject("pbIcon.Image");
        this.pbIcon.Location = new System.Drawing.Point(12, 12);
        this.pbIcon.Name = "pbIcon";
        this.pbIcon.Size = new System.Drawing.Size(64, 64);
        this.pbIcon.TabIndex = 13;
        this.pbIcon.TabStop = false;
        // 
        // SharedFolderManagerForm
        // 
        this.AcceptButton = this.btnDone;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.CancelButton = this.btnDone;
        this.ClientSize = new System.Drawing.Size(664, 462);
        this.Controls.Add(this.lblDescription);
        this.Controls.Add(this.lblHeading);
        this.Controls.Add(this.pbIcon);
        this.Controls.Add(this.btnDone);
        this.Controls.Add(this.tcTabs);
        this.MinimumSize = new System.Drawing.Size(556, 485);
        this.Name = "SharedFolderManagerForm";
        this.Text = "{ProductName} Shared Folder Manager";
        this.tcTabs.ResumeLayout(false);
        this.tpSharedFolders.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.pbSharedIcon).EndInit();
        this.splitContainer1.Panel1.ResumeLayout(false);
        this.splitContainer1.Panel2.ResumeLayout(false);
        this.splitContainer1.ResumeLayout(false);
        this.tpMountedFolders.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.pbMountedIcon).EndInit();
        this.pnlSharedFolders.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.pbIcon).EndInit();
        this.ResumeLayout(false);
    }
}
