/*
 * Provides a tabbed window for managing SSH connections, host-wide settings, connection aliases
 * and local VMs. Connection and alias edits go straight to the shared stores reached through
 * HostHelpers.AppServices.HostConnectionFactory, and aliases are saved after each change.
 * Host-wide settings are loaded into wrappers the first time their tab is opened and are written
 * back only in OnFormClosed. The alias grid and the VM list are rebuilt every time their tab is
 * selected. List items and grid rows carry their settings, alias or VM object in Tag, and the
 * handlers read it back from there.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using ZalmeZa.Commands;
using VisualTTY;
using VisualGDB.Common_GUI.WPF;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms.Integration;
using System.Collections.Specialized;

public class HostManagerForm : BaseForm2
{
    /// <summary>
    /// Assigned from the application's connection factory in the constructor; the connection
    /// handlers read and change this store directly.
    /// </summary>
    protected ConnectionStore ConnectionStore;

    /// <summary>
    /// Separate store for host-wide settings; it is filled into wrappers on the first visit to the
    /// host-settings tab and saved when the form closes.
    /// </summary>
    private HostWideSettingsStore hostSettingsStore = new HostWideSettingsStore();
    /// <summary>
    /// Stays null until the host-wide settings tab is first selected, and OnFormClosed uses that
    /// null to skip writing wrappers back.
    /// </summary>
    private ObservableCollection<HostSettingsWrapper> hostSettingsWrappers = null;

    private System.ComponentModel.IContainer components = null;
    private global::System.Windows.Forms.ListView HostsListView;
    private global::System.Windows.Forms.ColumnHeader HostNameColumn;
    private global::System.Windows.Forms.ColumnHeader UserNameColumn;
    private global::System.Windows.Forms.ColumnHeader AuthTypeColumn;
    protected global::System.Windows.Forms.Button EditButton;
    protected global::System.Windows.Forms.Button DeleteButton;
    protected global::System.Windows.Forms.Button AddButton;
    private global::System.Windows.Forms.ToolTip ToolTip;
    protected global::System.Windows.Forms.Button TestConnectionButton;
    protected global::System.Windows.Forms.Button OpenShellButton;
    private global::System.Windows.Forms.Button DoneButton;
    protected global::System.Windows.Forms.Button SessionDebuggerButton;
    private global::System.Windows.Forms.PictureBox LogoPictureBox;
    private global::System.Windows.Forms.Label HeadingLabel;
    private global::System.Windows.Forms.Label DescriptionLabel;
    private global::System.Windows.Forms.TabControl MainTabControl;
    private global::System.Windows.Forms.TabPage ConnectionsPage;
    private global::System.Windows.Forms.TabPage HostSettingsPage;
    private global::System.Windows.Forms.DataGridViewTextBoxColumn HostNameGridColumn;
    private global::System.Windows.Forms.DataGridViewTextBoxColumn TempDirGridColumn;
    private global::System.Windows.Forms.DataGridViewTextBoxColumn ExtraEnvGridColumn;
    private global::System.Windows.Forms.TabPage AliasesPage;
    protected global::System.Windows.Forms.Button AddAliasButton;
    protected global::System.Windows.Forms.Button RemoveAliasButton;
    private DataGridView AliasesGrid;
    private DataGridViewTextBoxColumn AliasNameColumn;
    private DataGridViewComboBoxColumn TargetConnectionColumn;
    private DataGridViewTextBoxColumn AliasNameGridColumn;
    private TabPage VagrantPage;
    protected Button NewVmButton;
    private ElementHost SettingsElementHost;
    protected Button DeleteVmButton;
    private ListView VmsListView;
    private ColumnHeader VmNameColumn;
    private ColumnHeader VmFolderColumn;
    private ColumnHeader VmStateColumn;
    protected Button VagrantConnectButton;
    protected Button RefreshVmsButton;
    protected Button StartVmButton;
    protected Button SuspendVmButton;
    protected Button StopVmButton;
    /// <summary>
    /// WPF editor hosted in SettingsElementHost; its DataContext is set to the wrapper collection
    /// whenever the host-settings tab is selected.
    /// </summary>
    private PerHostSettingsEditor HostSettingsEditor;

    public HostManagerForm()
    {
        // Must run before RefreshConnections, which fills HostsListView.
        InitializeComponent();
        ConnectionStore = HostHelpers.AppServices.HostConnectionFactory.ConnectionStore;
        RefreshConnections();

        // A missing key or value, or a value that is not an int, gives null, and GetValueOrDefault
        // turns that into 0 so the button stays hidden; any nonzero value shows and enables it.
        var showSSHDebugger = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings")?.GetValue("ShowSSHSessionDebugger") as int?;
        if (showSSHDebugger.GetValueOrDefault() != 0)
        {
            this.SessionDebuggerButton.Visible = true;
            this.SessionDebuggerButton.Enabled = true;
        }

        // When the Admin flag is off, the aliases tab is removed, so its grid and buttons cannot
        // be reached.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
            MainTabControl.TabPages.Remove(this.AliasesPage);

        ControlLayout.ApplyProductName(new Control[] { this.DescriptionLabel });
    }

    /// <summary>
    /// Rebuilds the list from the store. Each item's Tag holds its SSHConnectionSettings for the
    /// other handlers, and the sub-item order (host, user, authentication type) matches the columns
    /// and the indexes EditButton_Click writes to. The "G" format gives the enum member name.
    /// </summary>
    protected void RefreshConnections()
    {
        HostsListView.Items.Clear();
        foreach (SSHConnectionSettings host in ConnectionStore.Hosts)
        {
            ListViewItem lvItem = HostsListView.Items.Add(host.HostName);
            lvItem.Tag = host;
            lvItem.SubItems.Add(host.UserName);
            lvItem.SubItems.Add(host.AuthenticationType.ToString("G"));
        }
    }

    /// <summary>
    /// Also reached through the Delete key. Shared connections show an error once per item and stay
    /// in the list; the others are removed from the store and from the list.
    /// </summary>
    private void DeleteButton_Click(object sender, EventArgs e)
    {
        if (HostsListView.SelectedIndices.Count < 1)
            return;

        foreach (ListViewItem item in HostsListView.SelectedItems)
        {
            SSHConnectionSettings host = item.Tag as SSHConnectionSettings;
            if (host != null)
            {
                if (host.IsShared)
                {
                    MessageDialogs.ShowError(new UserFacingException("This connection is a part of VisualGDB Team Settings. Please use the Team Settings Manager window to remove it.").Message, new object[0]);
                }
                else
                {
                    ConnectionStore.RemoveHost(host);
                    HostsListView.Items.Remove(item);
                }
            }
        }
    }

    private void HostsListView_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Edit, open console and test act on a single connection, so they need exactly one
        // selected item; Remove works on any non-empty selection.
        EditButton.Enabled = OpenShellButton.Enabled = TestConnectionButton.Enabled = HostsListView.SelectedIndices.Count == 1;
        DeleteButton.Enabled = HostsListView.SelectedIndices.Count > 0;
    }

    private void HostsListView_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Delete)
            DeleteButton_Click(sender, e);
    }

    /// <summary>
    /// Also wired to the list's DoubleClick. When the editor returns OK, the store is updated and
    /// the selected item is changed in place rather than rebuilt, so the selection is kept.
    /// </summary>
    private void EditButton_Click(object sender, EventArgs e)
    {
        if (HostsListView.SelectedItems.Count < 1)
            return;

        SSHConnectionSettings s = HostsListView.SelectedItems[0].Tag as SSHConnectionSettings;
        if (s.IsShared)
        {
            MessageDialogs.ShowError(new UserFacingException("This connection is a part of VisualGDB Team Settings. Please use the Team Settings Manager window to edit it.").Message, new object[0]);
            return;
        }
        if (s != null)
        {
            ConnectionFactory.ConnectionEditResult args = ConnectionFactory.ShowConnectionEditor(ConnectionFactory.EditConnectionMode, s, null, null);
            if (args.DoneOK)
            {
                s = args.NewSettings;
                ConnectionStore.UpdateHost(s, null);
                HostsListView.SelectedItems[0].Tag = s;
                HostsListView.SelectedItems[0].SubItems[0].Text = s.HostName;
                HostsListView.SelectedItems[0].SubItems[1].Text = s.UserName;
                HostsListView.SelectedItems[0].SubItems[2].Text = s.AuthenticationType.ToString("G");
            }
            // Runs whether or not the editor returned OK, whenever it produced adjusted per-host
            // settings.
            if (args.AdjustedPerHostSettings != null)
                HostHelpers.AppServices.HostConnectionFactory.SetPerHostSettings(args.NewSettings, args.AdjustedPerHostSettings);
        }
    }

    /// <summary>
    /// Opens the editor in new-connection mode and, on OK, stores the result with the trace log as
    /// the message callback. It then rebuilds the whole list so the new entry appears.
    /// </summary>
    private void AddButton_Click(object sender, EventArgs e)
    {
        ConnectionFactory.ConnectionEditResult args = ConnectionFactory.ShowConnectionEditor(ConnectionFactory.NewConnectionMode, null, null, null);
        if (args.DoneOK)
        {
            ConnectionStore.UpdateHost(args.NewSettings, new Action<string>(Logger.TraceLog.WriteLine));
            RefreshConnections();
        }
        // As with editing, adjusted per-host settings are applied even when the dialog did not
        // return OK.
        if (args.AdjustedPerHostSettings != null)
            HostHelpers.AppServices.HostConnectionFactory.SetPerHostSettings(args.NewSettings, args.AdjustedPerHostSettings);
    }

    private void TestConnectionButton_Click(object sender, EventArgs e)
    {
        if (HostsListView.SelectedItems.Count < 1)
            return;

        SSHConnectionSettings s = HostsListView.SelectedItems[0].Tag as SSHConnectionSettings;

        if (s == null)
            return;

        try
        {
            ConnectionFactory factory = HostHelpers.AppServices.HostConnectionFactory;

            // Only the user and host names are copied into an SSH RemoteHostSettings, and the
            // factory connects with those.
            var properties = new RemoteHostSettings();
            properties.Transport = TransportType.SSH;
            properties.UserName = s.UserName;
            properties.HostName = s.HostName;

            using (TargetController client = factory.Connect(properties, AccessFlags8.None, null))
            {
                if (client == null)
                    throw new Exception("Cannot connect to target");

                // Any exception here, including the one raised for a null client, ends up in
                // HandleException.
                List<string> reply = client.ExecuteLines("pwd", "", null, null, -1, true);
                // Exactly one line counts as success, and the format puts the user at {0}, the
                // host at {1} and the pwd output at {2}.
                if (reply != null && reply.Count == 1)
                    MessageDialogs.ShowInfo("Successfully connected to {1} as {0}.\n'pwd' returned {2}", new object[] { s.UserName, s.HostName, reply[0] });
                else
                {
                    // The header goes in at index 0, so the loop starts at 1 and labels each line
                    // with its original index i-1. For example, the replies "a" and "b" become
                    // "Output from 'pwd':", "  [0] a", "  [1] b" and "--- end ---".
                    reply.Insert(0, "Output from 'pwd':");
                    for (int i = 1; i < reply.Count; i++)
                        reply[i] = "  [" + (i - 1) + "] " + reply[i];
                    reply.Add("--- end ---");
                    MessageDialogs.ShowErrorWithDetails("Connected to " + s.HostName + " as " + s.UserName + ", but 'pwd' returned an unexpected reply.", reply);
                }
            }
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }

    }

    private void OpenShellButton_Click(object sender, EventArgs e)
    {
        if (HostsListView.SelectedItems.Count < 1)
            return;

        SSHConnectionSettings s = HostsListView.SelectedItems[0].Tag as SSHConnectionSettings;
        // Passes the connection's FileName to ConnectionFactory.OpenFileInEditor.
        ConnectionFactory.OpenFileInEditor(s.FileName);
    }

    private void SessionDebuggerButton_Click(object sender, EventArgs e)
    {
        // Opens a new non-modal diagnostics window on every click.
        new SshDiagnosticsForm().Show();
    }

    private void MainTabControl_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Every page is matched by reference, so reordering or removing tabs does not change
        // which branch runs.
        if (MainTabControl.SelectedTab == HostSettingsPage)
        {
            // The wrappers are built once and the CollectionChanged handler is attached once.
            // Later visits reuse the same collection, so unsaved edits survive tab switches until
            // the form closes.
            if (hostSettingsWrappers == null)
            {
                hostSettingsWrappers = new ObservableCollection<HostSettingsWrapper>(
                    from wr in hostSettingsStore.GetAllSettings() select new HostSettingsWrapper(wr));
                hostSettingsWrappers.CollectionChanged += HostSettings_CollectionChanged;
            }
            HostSettingsEditor.DataContext = hostSettingsWrappers;
        }
        else if (MainTabControl.SelectedTab == AliasesPage)
        {
            // Both the rows and the combo items are cleared, because this branch runs again on
            // every visit to the tab.
            AliasesGrid.Rows.Clear();
            this.TargetConnectionColumn.Items.Clear();

            // Maps each target to true when it comes from a current connection and to false when
            // it is known only from an alias.
            var present = new Dictionary<RemoteHostSettings, bool>();

            foreach (SSHConnectionSettings h in HostHelpers.AppServices.HostConnectionFactory.ConnectionStore.Hosts)
            {
                var rh = new RemoteHostSettings() { Transport = TransportType.SSH, UserName = h.UserName, HostName = h.HostName };
                present[rh] = true;
                this.TargetConnectionColumn.Items.Add(rh);
            }

            // A target that no connection provides is added to the combo items once and marked
            // false. For example, two aliases pointing at a removed host add one combo item, and
            // both of their rows show the unavailable label.
            foreach (ConnectionAliasStore.AliasRecord alias in HostHelpers.AppServices.HostConnectionFactory.Aliases.GetAliases())
            {
                bool existing;
                // When the lookup fails, existing is set to false by TryGetValue, which sends the
                // first alias for an unknown target down the unavailable path too.
                if (!present.TryGetValue(alias.Target, out existing))
                {
                    this.TargetConnectionColumn.Items.Add(alias.Target);
                    present[alias.Target] = false;
                }

                var host = alias.Target;

                if (!existing)
                {
                    // The suffix goes on a clone, so the combo item and the stored alias target
                    // keep their plain text.
                    host = alias.Target.Clone();
                    host.UserVisibleSuffix = " (unavailable)";
                }

                AliasesGrid.Rows.Add(new object[] { alias.AliasName, host });
                // The alias record in Tag is what the remove, edit and delete handlers use to
                // check IsShared.
                AliasesGrid.Rows[AliasesGrid.Rows.Count - 1].Tag = alias;
            }
        }
        else if (MainTabControl.SelectedTab == VagrantPage)
        {
            RefreshVmList();
        }
    }

    /// <summary>
    /// Only removals reach the store right away, keyed by host name; additions are ignored here,
    /// and edited values wait for OnFormClosed.
    /// </summary>
    private void HostSettings_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        var action = e.Action;
        if (action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove)
        {
            foreach (HostSettingsWrapper r in e.OldItems)
                hostSettingsStore.RemoveSettings(r.HostName);
        }
    }

    private void AddAliasButton_Click(object sender, EventArgs e)
    {
        // ShowDialog returns a nullable bool, so both a null result and false count as cancel. The
        // alias is added and saved before its row is shown, and the row's Tag gets the returned
        // record.
        using (var nca = new NewConnectionAliasWindow(null, false))
            if (nca.ShowDialog() == true)
            {
                var alias = HostHelpers.AppServices.HostConnectionFactory.Aliases.AddAlias(nca.AliasName, nca.TargetConnection);
                HostHelpers.AppServices.HostConnectionFactory.Aliases.Save();

                this.AliasesGrid.Rows.Add(new object[] { nca.AliasName, nca.TargetConnection });
                this.AliasesGrid.Rows[AliasesGrid.Rows.Count - 1].Tag = alias;
            }
    }

    private void RemoveAliasButton_Click(object sender, EventArgs e)
    {
        // The selected rows are copied first because removing rows from the grid changes
        // SelectedRows while it is being enumerated.
        var toRemove = new List<DataGridViewRow>();
        foreach (DataGridViewRow r in AliasesGrid.SelectedRows)
            toRemove.Add(r);

        // Shared aliases stay and show an error; the others are removed from the grid and from the
        // store, using the name in cell 0.
        foreach (var r in toRemove)
            if (((ConnectionAliasStore.AliasRecord)r.Tag).IsShared)
                MessageDialogs.ShowError(new UserFacingException("Cannot delete an alias that is shared via Team Settings. Please stop sharing it first.").Message, new object[0]);
            else
            {
                AliasesGrid.Rows.Remove(r);
                HostHelpers.AppServices.HostConnectionFactory.Aliases.RemoveAlias((string)r.Cells[0].Value);
            }

        // Saves once after the loop, even when nothing was removed.
        HostHelpers.AppServices.HostConnectionFactory.Aliases.Save();
    }

    private void AliasesGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
    {
        // Only the target column is handled, because the alias-name column is read-only.
        if (e.ColumnIndex == this.TargetConnectionColumn.Index)
        {
            var row = AliasesGrid.Rows[e.RowIndex];
            var alias = (ConnectionAliasStore.AliasRecord)row.Tag;
            if(alias.IsShared)
               throw new UserFacingException("Cannot edit an alias that is shared via Team Settings. Please stop sharing it first.");

            RemoteHostSettings sel = null;
            // The edited combo cell is matched to an item by comparing ToString text, which
            // recovers the RemoteHostSettings object to store.
            foreach (RemoteHostSettings s in this.TargetConnectionColumn.Items)
                if (s.ToString() == row.Cells[1].Value.ToString())
                {
                    sel = s;
                    break;
                }
            if (sel == null)
                throw new Exception("Cannot find " + row.Cells[1].Value.ToString());

            // AddAlias is called with the row's existing name and the newly chosen target, and the
            // result is saved. The cell is then given the object itself rather than its text.
            HostHelpers.AppServices.HostConnectionFactory.Aliases.AddAlias((string)row.Cells[0].Value, sel);
            HostHelpers.AppServices.HostConnectionFactory.Aliases.Save();
            row.Cells[1].Value = sel;
        }
    }

    private void AliasesGrid_UserDeletingRow(object sender, DataGridViewRowCancelEventArgs e)
    {
        // Runs before the grid removes the row; shared aliases are kept and the deletion is
        // cancelled, otherwise the alias is dropped from the store and saved.
        if (((ConnectionAliasStore.AliasRecord)e.Row.Tag).IsShared)
        {
            MessageDialogs.ShowError(new UserFacingException("Cannot delete an alias that is shared via Team Settings. Please stop sharing it first.").Message, new object[0]);
            e.Cancel = true;
            return;
        }
        HostHelpers.AppServices.HostConnectionFactory.Aliases.RemoveAlias((string)e.Row.Cells[0].Value);
        HostHelpers.AppServices.HostConnectionFactory.Aliases.Save();
    }

    private void RefreshVmsButton_Click(object sender, EventArgs e)
    {
        RefreshVmList();
    }

    /// <summary>
    /// Shows the name, or the id when the name is null, then the path and the state, with the VM
    /// object in Tag. Any exception is caught and ignored, which can leave the list empty or only
    /// partly filled.
    /// </summary>
    private void RefreshVmList()
    {
        try
        {
            VmsListView.Items.Clear();
            foreach (VagrantManager.VagrantVm m in VagrantManager.GetMachines())
            {
                var item = new ListViewItem(m.Name ?? m.Id);
                item.SubItems.Add(m.Path);
                item.SubItems.Add(m.State);
                item.Tag = m;
                VmsListView.Items.Add(item);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns default(VagrantManager.VagrantVm) when nothing is selected or the Tag holds another
    /// type, and callers check IsValid on the result.
    /// </summary>
    private VagrantManager.VagrantVm SelectedMachine
    {
        get
        {
            if (this.VmsListView.SelectedIndices.Count < 1 || !(VmsListView.SelectedItems[0].Tag is VagrantManager.VagrantVm))
                return default(VagrantManager.VagrantVm);
            return (VagrantManager.VagrantVm)VmsListView.SelectedItems[0].Tag;
        }
    }

    private void NewVmButton_Click(object sender, EventArgs e)
    {
        // The list is refreshed only when the dialog returns OK.
        using (var sheet = new NewVmDialog())
            if (sheet.ShowDialog2() == DialogResult.OK)
                RefreshVmList();
    }

    /// <summary>
    /// Asks for confirmation, then runs "destroy -f" on the selected VM through RunVagrant, which
    /// reads the selection again and refreshes. After that it offers to delete the VM folder
    /// recursively and refreshes once more. RunVagrant handles its own exceptions, so this catch
    /// covers Directory.Delete and the calls around it.
    /// </summary>
    private void DeleteVmButton_Click(object sender, EventArgs e)
    {
        var vm = SelectedMachine;
        if (!vm.IsValid)
            return;

        if (!MessageDialogs.AskYesNo("Do you really want to delete " + vm.ToString() + "and its configuration?", new object[0]))
            return;

        try
        {
            RunVagrant("destroy -f", "Deleting VM");
            
            if(MessageDialogs.AskYesNo("Delete " + vm.Path + "?", new object[0]))
                Directory.Delete(vm.Path, true);

            RefreshVmList();
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Reads the selection again, so it acts on whatever row is selected at the moment the button
    /// is clicked. The command runs inside ExecuteSafe with op_name as the operation name, and the
    /// callback returns 0 only because ExecuteSafe&lt;int&gt; needs a result. The list is refreshed
    /// afterwards so the state column catches up.
    /// </summary>
    private void RunVagrant(string command, string op_name)
    {
        try
        {
            var vm = SelectedMachine;
            if (!vm.IsValid)
                return;

            HostHelpers.AppServices.ExecuteSafe<int>(new IOperationCallback<int>(task =>
            {
                VagrantManager.RunCommand(vm, command, task);
                return 0;
            }), op_name, 0, new string[] { op_name });

            RefreshVmList();
        }
        catch(Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    private void VagrantConnectButton_Click(object sender, EventArgs e)
    {
        var vm = SelectedMachine;
        if (!vm.IsValid)
            return;

        // Starts a new process of the running executable, passing "/vagrant_ssh:" plus the VM id
        // wrapped in quotes so it arrives as one argument.
        System.Diagnostics.Process.Start(System.Reflection.Assembly.GetExecutingAssembly().Location, "\"/vagrant_ssh:" + vm.Id + "\"");
    }

    private void VmsListView_SelectedIndexChanged(object sender, EventArgs e)
    {
        // Every action on a particular VM follows whether the selection is valid; New VM and
        // Refresh stay enabled.
        DeleteVmButton.Enabled = VagrantConnectButton.Enabled = StartVmButton.Enabled = StopVmButton.Enabled = SuspendVmButton.Enabled = SelectedMachine.IsValid;
    }

    private void StartVmButton_Click(object sender, EventArgs e)
    {
        RunVagrant("up", "Starting VM");
    }

    private void StopVmButton_Click(object sender, EventArgs e)
    {
        RunVagrant("halt", "Stopping VM");
    }

    private void SuspendVmButton_Click(object sender, EventArgs e)
    {
        RunVagrant("suspend", "Suspending VM");
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // Only wrappers whose Usaved flag is true are written back. Save runs on every close, even
        // if the host-settings tab was never opened.
        if (hostSettingsWrappers != null)
            foreach (var d in from wr in hostSettingsWrappers where wr.Usaved select wr)
                hostSettingsStore.SetSettings(d.HostName, d.Settings);

        hostSettingsStore.Save();
    }

    protected override void Dispose(bool disposing)
    {
        // Disposes the designer container, which owns the tooltip.
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. The Name values and resource keys are literal strings such as
    /// "btnOpenShell" that differ from the field names, so renaming a field does not change a
    /// resource lookup. DoneButton returns Cancel and is the form's CancelButton, so Esc closes the
    /// window too, and that close leads to OnFormClosed and the settings save.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HostManagerForm));
        this.ToolTip = new System.Windows.Forms.ToolTip(this.components);
        this.OpenShellButton = new System.Windows.Forms.Button();
        this.TestConnectionButton = new System.Windows.Forms.Button();
        this.EditButton = new System.Windows.Forms.Button();
        this.DeleteButton = new System.Windows.Forms.Button();
        this.AddButton = new System.Windows.Forms.Button();
        this.AddAliasButton = new System.Windows.Forms.Button();
        this.RemoveAliasButton = new System.Windows.Forms.Button();
        this.NewVmButton = new System.Windows.Forms.Button();
        this.DeleteVmButton = new System.Windows.Forms.Button();
        this.VagrantConnectButton = new System.Windows.Forms.Button();
        this.DoneButton = new System.Windows.Forms.Button();
        this.DescriptionLabel = new System.Windows.Forms.Label();
        this.HeadingLabel = new System.Windows.Forms.Label();
        this.LogoPictureBox = new System.Windows.Forms.PictureBox();
        this.SessionDebuggerButton = new System.Windows.Forms.Button();
        this.HostsListView = new System.Windows.Forms.ListView();
        this.HostNameColumn = new System.Windows.Forms.ColumnHeader();
        this.UserNameColumn = new System.Windows.Forms.ColumnHeader();
        this.AuthTypeColumn = new System.Windows.Forms.ColumnHeader();
        this.MainTabControl = new System.Windows.Forms.TabControl();
        this.ConnectionsPage = new System.Windows.Forms.TabPage();
        this.HostSettingsPage = new System.Windows.Forms.TabPage();
        this.AliasesPage = new System.Windows.Forms.TabPage();
        this.AliasesGrid = new System.Windows.Forms.DataGridView();
        this.AliasNameColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.TargetConnectionColumn = new System.Windows.Forms.DataGridViewComboBoxColumn();
        this.VagrantPage = new System.Windows.Forms.TabPage();
        this.StartVmButton = new System.Windows.Forms.Button();
        this.VmsListView = new System.Windows.Forms.ListView();
        this.VmNameColumn = new System.Windows.Forms.ColumnHeader();
        this.VmFolderColumn = new System.Windows.Forms.ColumnHeader();
        this.VmStateColumn = new System.Windows.Forms.ColumnHeader();
        this.SuspendVmButton = new System.Windows.Forms.Button();
        this.StopVmButton = new System.Windows.Forms.Button();
        this.RefreshVmsButton = new System.Windows.Forms.Button();
        this.HostNameGridColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.TempDirGridColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.ExtraEnvGridColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.AliasNameGridColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
        this.SettingsElementHost = new System.Windows.Forms.Integration.ElementHost();
        this.HostSettingsEditor = new VisualGDB.Common_GUI.WPF.PerHostSettingsEditor();
        ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).BeginInit();
        this.MainTabControl.SuspendLayout();
        this.ConnectionsPage.SuspendLayout();
        this.HostSettingsPage.SuspendLayout();
        this.AliasesPage.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.AliasesGrid)).BeginInit();
        this.VagrantPage.SuspendLayout();
        this.SuspendLayout();
        // 
        // btnOpenShell
        // 
        this.OpenShellButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.OpenShellButton.Enabled = false;
        this.OpenShellButton.Image = ((System.Drawing.Image)(resources.GetObject("btnOpenShell.Image")));
        this.OpenShellButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.OpenShellButton.Location = new System.Drawing.Point( 551, 126 );
        this.OpenShellButton.Name = "btnOpenShell";
        this.OpenShellButton.Size = new System.Drawing.Size(132, 24);
        this.OpenShellButton.TabIndex = 8;
        this.OpenShellButton.Text = "Open console";
        this.ToolTip.SetToolTip(this.OpenShellButton, "Open Shell");
        this.OpenShellButton.UseVisualStyleBackColor = true;
        this.OpenShellButton.Click += new System.EventHandler(this.OpenShellButton_Click);
        // 
        // btnTestConnection
        // 
        this.TestConnectionButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.TestConnectionButton.Enabled = false;
        this.TestConnectionButton.Image = ((System.Drawing.Image)(resources.GetObject("btnTestConnection.Image")));
        this.TestConnectionButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.TestConnectionButton.Location = new System.Drawing.Point( 551, 96 );
        this.TestConnectionButton.Name = "btnTestConnection";
        this.TestConnectionButton.Size = new System.Drawing.Size(132, 24);
        this.TestConnectionButton.TabIndex = 7;
        this.TestConnectionButton.Text = "Test connection";
        this.ToolTip.SetToolTip(this.TestConnectionButton, "Test Connection");
        this.TestConnectionButton.UseVisualStyleBackColor = true;
        this.TestConnectionButton.Click += new System.EventHandler(this.TestConnectionButton_Click);
        // 
        // btnEdit
        // 
        this.EditButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.EditButton.Enabled = false;
        this.EditButton.Image = ((System.Drawing.Image)(resources.GetObject("btnEdit.Image")));
        this.EditButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.EditButton.Location = new System.Drawing.Point( 551, 66 );
        this.EditButton.Name = "btnEdit";
        this.EditButton.Size = new System.Drawing.Size(132, 24);
        this.EditButton.TabIndex = 4;
        this.EditButton.Text = "Edit settings";
        this.ToolTip.SetToolTip(this.EditButton, "Edit");
        this.EditButton.UseVisualStyleBackColor = true;
        this.EditButton.Click += new System.EventHandler(this.EditButton_Click);
        // 
        // btnDelete
        // 
        this.DeleteButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.DeleteButton.Enabled = false;
        this.DeleteButton.Image = ((System.Drawing.Image)(resources.GetObject("btnDelete.Image")));
        this.DeleteButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.DeleteButton.Location = new System.Drawing.Point( 551, 36 );
        this.DeleteButton.Name = "btnDelete";
        this.DeleteButton.Size = new System.Drawing.Size(132, 24);
        this.DeleteButton.TabIndex = 6;
        this.DeleteButton.Text = "Remove";
        this.ToolTip.SetToolTip(this.DeleteButton, "Remove");
        this.DeleteButton.UseVisualStyleBackColor = true;
        this.DeleteButton.Click += new System.EventHandler(this.DeleteButton_Click);
        // 
        // btnAdd
        // 
        this.AddButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.AddButton.Image = ((System.Drawing.Image)(resources.GetObject("btnAdd.Image")));
        this.AddButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.AddButton.Location = new System.Drawing.Point( 551, 6 );
        this.AddButton.Name = "btnAdd";
        this.AddButton.Size = new System.Drawing.Size(132, 24);
        this.AddButton.TabIndex = 5;
        this.AddButton.Text = "New connection";
        this.ToolTip.SetToolTip(this.AddButton, "Add");
        this.AddButton.UseVisualStyleBackColor = true;
        this.AddButton.Click += new System.EventHandler(this.AddButton_Click);
        // 
        // btnAddAlias
        // 
        this.AddAliasButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.AddAliasButton.Image = ((System.Drawing.Image)(resources.GetObject("btnAddAlias.Image")));
        this.AddAliasButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.AddAliasButton.Location = new System.Drawing.Point( 554, 3 );
        this.AddAliasButton.Name = "btnAddAlias";
        this.AddAliasButton.Size = new System.Drawing.Size(132, 24);
        this.AddAliasButton.TabIndex = 9;
        this.AddAliasButton.Text = "Add alias";
        this.ToolTip.SetToolTip(this.AddAliasButton, "Add");
        this.AddAliasButton.UseVisualStyleBackColor = true;
        this.AddAliasButton.Click += new System.EventHandler(this.AddAliasButton_Click);
        // 
        // btnRemoveAlias
        // 
        this.RemoveAliasButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.RemoveAliasButton.Image = ((System.Drawing.Image)(resources.GetObject("btnRemoveAlias.Image")));
        this.RemoveAliasButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.RemoveAliasButton.Location = new System.Drawing.Point( 554, 33 );
        this.RemoveAliasButton.Name = "btnRemoveAlias";
        this.RemoveAliasButton.Size = new System.Drawing.Size(132, 24);
        this.RemoveAliasButton.TabIndex = 10;
        this.RemoveAliasButton.Text = "Remove alias";
        this.ToolTip.SetToolTip(this.RemoveAliasButton, "Remove");
        this.RemoveAliasButton.UseVisualStyleBackColor = true;
        this.RemoveAliasButton.Click += new System.EventHandler(this.RemoveAliasButton_Click);
        // 
        // btnNewVM
        // 
        this.NewVmButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.NewVmButton.Image = ((System.Drawing.Image)(resources.GetObject("btnNewVM.Image")));
        this.NewVmButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.NewVmButton.Location = new System.Drawing.Point( 551, 8 );
        this.NewVmButton.Name = "btnNewVM";
        this.NewVmButton.Size = new System.Drawing.Size(132, 24);
        this.NewVmButton.TabIndex = 10;
        this.NewVmButton.Text = "New VM";
        this.ToolTip.SetToolTip(this.NewVmButton, "Add");
        this.NewVmButton.UseVisualStyleBackColor = true;
        this.NewVmButton.Click += new System.EventHandler(this.NewVmButton_Click);
        // 
        // btnDeleteVM
        // 
        this.DeleteVmButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.DeleteVmButton.Enabled = false;
        this.DeleteVmButton.Image = ((System.Drawing.Image)(resources.GetObject("btnDeleteVM.Image")));
        this.DeleteVmButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.DeleteVmButton.Location = new System.Drawing.Point( 551, 38 );
        this.DeleteVmButton.Name = "btnDeleteVM";
        this.DeleteVmButton.Size = new System.Drawing.Size(132, 24);
        this.DeleteVmButton.TabIndex = 11;
        this.DeleteVmButton.Text = "Delete VM";
        this.ToolTip.SetToolTip(this.DeleteVmButton, "Remove");
        this.DeleteVmButton.UseVisualStyleBackColor = true;
        this.DeleteVmButton.Click += new System.EventHandler(this.DeleteVmButton_Click);
        // 
        // btnVagrantConnect
        // 
        this.VagrantConnectButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.VagrantConnectButton.Enabled = false;
        this.VagrantConnectButton.Image = ((System.Drawing.Image)(resources.GetObject("btnVagrantConnect.Image")));
        this.VagrantConnectButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.VagrantConnectButton.Location = new System.Drawing.Point( 551, 68 );
        this.VagrantConnectButton.Name = "btnVagrantConnect";
        this.VagrantConnectButton.Size = new System.Drawing.Size(132, 24);
        this.VagrantConnectButton.TabIndex = 12;
        this.VagrantConnectButton.Text = "Open console";
        this.ToolTip.SetToolTip(this.VagrantConnectButton, "Open Shell");
        this.VagrantConnectButton.UseVisualStyleBackColor = true;
        this.VagrantConnectButton.Click += new System.EventHandler(this.VagrantConnectButton_Click);
        // 
        // btnDone
        // 
        this.DoneButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.DoneButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.DoneButton.Location = new System.Drawing.Point( 567, 481 );
        this.DoneButton.Name = "btnDone";
        this.DoneButton.Size = new System.Drawing.Size(132, 23);
        this.DoneButton.TabIndex = 9;
        this.DoneButton.Text = "&Done";
        this.DoneButton.UseVisualStyleBackColor = true;
        // 
        // label1
        // 
        this.DescriptionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.DescriptionLabel.Location = new System.Drawing.Point( 83, 37 );
        this.DescriptionLabel.Name = "label1";
        this.DescriptionLabel.Size = new System.Drawing.Size(623, 39);
        this.DescriptionLabel.TabIndex = 12;
        this.DescriptionLabel.Text = resources.GetString("label1.Text");
        // 
        // lblHeading
        // 
        this.HeadingLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.HeadingLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.HeadingLabel.Location = new System.Drawing.Point( 82, 12 );
        this.HeadingLabel.Name = "lblHeading";
        this.HeadingLabel.Size = new System.Drawing.Size(624, 25);
        this.HeadingLabel.TabIndex = 11;
        this.HeadingLabel.Text = "SSH Connection Manager";
        this.HeadingLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // pictureBox1
        // 
        this.LogoPictureBox.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
        this.LogoPictureBox.Location = new System.Drawing.Point( 12, 12 );
        this.LogoPictureBox.Name = "pictureBox1";
        this.LogoPictureBox.Size = new System.Drawing.Size(64, 64);
        this.LogoPictureBox.TabIndex = 10;
        this.LogoPictureBox.TabStop = false;
        // 
        // btnSessionDebugger
        // 
        this.SessionDebuggerButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.SessionDebuggerButton.Enabled = false;
        this.SessionDebuggerButton.Location = new System.Drawing.Point( 551, 337 );
        this.SessionDebuggerButton.Name = "btnSessionDebugger";
        this.SessionDebuggerButton.Size = new System.Drawing.Size(132, 24);
        this.SessionDebuggerButton.TabIndex = 8;
        this.SessionDebuggerButton.Text = "Open session debugger";
        this.SessionDebuggerButton.UseVisualStyleBackColor = true;
        this.SessionDebuggerButton.Visible = false;
        this.SessionDebuggerButton.Click += new System.EventHandler(this.SessionDebuggerButton_Click);
        // 
        // lvHosts
        // 
        this.HostsListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.HostsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.HostNameColumn,
            this.UserNameColumn,
            this.AuthTypeColumn});
        this.HostsListView.FullRowSelect = true;
        this.HostsListView.GridLines = true;
        this.HostsListView.HideSelection = false;
        this.HostsListView.Location = new System.Drawing.Point( 3, 3 );
        this.HostsListView.Name = "lvHosts";
        this.HostsListView.Size = new System.Drawing.Size(542, 358);
        this.HostsListView.TabIndex = 0;
        this.HostsListView.UseCompatibleStateImageBehavior = false;
        this.HostsListView.View = System.Windows.Forms.View.Details;
        this.HostsListView.SelectedIndexChanged += new System.EventHandler(this.HostsListView_SelectedIndexChanged);
        this.HostsListView.DoubleClick += new System.EventHandler(this.EditButton_Click);
        this.HostsListView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HostsListView_KeyDown);
        // 
        // columnHeader1
        // 
        this.HostNameColumn.Text = "Host Name";
        this.HostNameColumn.Width = 100;
        // 
        // columnHeader2
        // 
        this.UserNameColumn.Text = "Username";
        this.UserNameColumn.Width = 100;
        // 
        // columnHeader3
        // 
        this.AuthTypeColumn.Text = "Authentification Type";
        this.AuthTypeColumn.Width = 150;
        // 
        // tabControl1
        // 
        this.MainTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.MainTabControl.Controls.Add(this.ConnectionsPage);
        this.MainTabControl.Controls.Add(this.HostSettingsPage);
        this.MainTabControl.Controls.Add(this.AliasesPage);
        this.MainTabControl.Controls.Add(this.VagrantPage);
        this.MainTabControl.Location = new System.Drawing.Point( 12, 82 );
        this.MainTabControl.Name = "tabControl1";
        this.MainTabControl.SelectedIndex = 0;
        this.MainTabControl.Size = new System.Drawing.Size(694, 393);
        this.MainTabControl.TabIndex = 13;
        this.MainTabControl.SelectedIndexChanged += new System.EventHandler(this.MainTabControl_SelectedIndexChanged);
        // 
        // tabPage1
        // 
        this.ConnectionsPage.BackColor = System.Drawing.SystemColors.Control;
        this.ConnectionsPage.Controls.Add(this.SessionDebuggerButton);
        this.ConnectionsPage.Controls.Add(this.AddButton);
        this.ConnectionsPage.Controls.Add(this.DeleteButton);
        this.ConnectionsPage.Controls.Add(this.EditButton);
        this.ConnectionsPage.Controls.Add(this.TestConnectionButton);
        this.ConnectionsPage.Controls.Add(this.HostsListView);
        this.ConnectionsPage.Controls.Add(this.OpenShellButton);
        this.ConnectionsPage.Location = new System.Drawing.Point( 4, 22 );
        this.ConnectionsPage.Name = "tabPage1";
        this.ConnectionsPage.Padding = new System.Windows.Forms.Padding(3);
        this.ConnectionsPage.Size = new System.Drawing.Size(686, 367);
        this.ConnectionsPage.TabIndex = 0;
        this.ConnectionsPage.Text = "SSH Connections";
        // 
        // tabPage2
        // 
        this.HostSettingsPage.BackColor = System.Drawing.SystemColors.Control;
        this.HostSettingsPage.Controls.Add(this.SettingsElementHost);
        this.HostSettingsPage.Location = new System.Drawing.Point( 4, 22 );
        this.HostSettingsPage.Name = "tabPage2";
        this.HostSettingsPage.Padding = new System.Windows.Forms.Padding(3);
        this.HostSettingsPage.Size = new System.Drawing.Size(686, 367);
        this.HostSettingsPage.TabIndex = 1;
        this.HostSettingsPage.Text = "Host-wide settings";
        // 
        // pgAliases
        // 
        this.AliasesPage.BackColor = System.Drawing.SystemColors.Control;
        this.AliasesPage.Controls.Add(this.AddAliasButton);
        this.AliasesPage.Controls.Add(this.RemoveAliasButton);
        this.AliasesPage.Controls.Add(this.AliasesGrid);
        this.AliasesPage.Location = new System.Drawing.Point( 4, 22 );
        this.AliasesPage.Name = "pgAliases";
        this.AliasesPage.Size = new System.Drawing.Size(686, 367);
        this.AliasesPage.TabIndex = 2;
        this.AliasesPage.Text = "Host aliases";
        // 
        // dgAliases
        // 
        this.AliasesGrid.AllowUserToAddRows = false;
        this.AliasesGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.AliasesGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.AliasNameColumn,
            this.TargetConnectionColumn});
        this.AliasesGrid.Location = new System.Drawing.Point( 3, 3 );
        this.AliasesGrid.Name = "dgAliases";
        this.AliasesGrid.RowHeadersVisible = false;
        this.AliasesGrid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
        this.AliasesGrid.Size = new System.Drawing.Size(548, 361);
        this.AliasesGrid.TabIndex = 1;
        this.AliasesGrid.CellEndEdit += new System.Windows.Forms.DataGridViewCellEventHandler(this.AliasesGrid_CellEndEdit);
        this.AliasesGrid.UserDeletingRow += new System.Windows.Forms.DataGridViewRowCancelEventHandler(this.AliasesGrid_UserDeletingRow);
        // 
        // clmnAliasName
        // 
        this.AliasNameColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
        this.AliasNameColumn.HeaderText = "Alias name";
        this.AliasNameColumn.Name = "clmnAliasName";
        this.AliasNameColumn.ReadOnly = true;
        // 
        // clmnTargetConnection
        // 
        this.TargetConnectionColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
        this.TargetConnectionColumn.HeaderText = "Target connection";
        this.TargetConnectionColumn.Name = "clmnTargetConnection";
        // 
        // tabPage3
        // 
        this.VagrantPage.Controls.Add(this.NewVmButton);
        this.VagrantPage.Controls.Add(this.StartVmButton);
        this.VagrantPage.Controls.Add(this.DeleteVmButton);
        this.VagrantPage.Controls.Add(this.VmsListView);
        this.VagrantPage.Controls.Add(this.SuspendVmButton);
        this.VagrantPage.Controls.Add(this.StopVmButton);
        this.VagrantPage.Controls.Add(this.RefreshVmsButton);
        this.VagrantPage.Controls.Add(this.VagrantConnectButton);
        this.VagrantPage.Location = new System.Drawing.Point( 4, 22 );
        this.VagrantPage.Name = "tabPage3";
        this.VagrantPage.Padding = new System.Windows.Forms.Padding(3);
        this.VagrantPage.Size = new System.Drawing.Size(686, 367);
        this.VagrantPage.TabIndex = 3;
        this.VagrantPage.Text = "Vagrant VMs";
        this.VagrantPage.UseVisualStyleBackColor = true;
        // 
        // btnStartVM
        // 
        this.StartVmButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.StartVmButton.Enabled = false;
        this.StartVmButton.Image = ((System.Drawing.Image)(resources.GetObject("btnStartVM.Image")));
        this.StartVmButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.StartVmButton.Location = new System.Drawing.Point( 551, 98 );
        this.StartVmButton.Name = "btnStartVM";
        this.StartVmButton.Size = new System.Drawing.Size(132, 24);
        this.StartVmButton.TabIndex = 11;
        this.StartVmButton.Text = "Start VM";
        this.StartVmButton.UseVisualStyleBackColor = true;
        this.StartVmButton.Click += new System.EventHandler(this.StartVmButton_Click);
        // 
        // lvVMs
        // 
        this.VmsListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.VmsListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.VmNameColumn,
            this.VmFolderColumn,
            this.VmStateColumn});
        this.VmsListView.FullRowSelect = true;
        this.VmsListView.GridLines = true;
        this.VmsListView.HideSelection = false;
        this.VmsListView.Location = new System.Drawing.Point( 3, 5 );
        this.VmsListView.Name = "lvVMs";
        this.VmsListView.Size = new System.Drawing.Size(542, 358);
        this.VmsListView.TabIndex = 9;
        this.VmsListView.UseCompatibleStateImageBehavior = false;
        this.VmsListView.View = System.Windows.Forms.View.Details;
        this.VmsListView.SelectedIndexChanged += new System.EventHandler(this.VmsListView_SelectedIndexChanged);
        // 
        // columnHeader4
        // 
        this.VmNameColumn.Text = "VM Name";
        this.VmNameColumn.Width = 100;
        // 
        // columnHeader5
        // 
        this.VmFolderColumn.Text = "Local folder";
        this.VmFolderColumn.Width = 169;
        // 
        // columnHeader6
        // 
        this.VmStateColumn.Text = "State";
        this.VmStateColumn.Width = 78;
        // 
        // btnPauseVM
        // 
        this.SuspendVmButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.SuspendVmButton.Enabled = false;
        this.SuspendVmButton.Image = ((System.Drawing.Image)(resources.GetObject("btnPauseVM.Image")));
        this.SuspendVmButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.SuspendVmButton.Location = new System.Drawing.Point( 551, 158 );
        this.SuspendVmButton.Name = "btnPauseVM";
        this.SuspendVmButton.Size = new System.Drawing.Size(132, 24);
        this.SuspendVmButton.TabIndex = 12;
        this.SuspendVmButton.Text = "Suspend VM";
        this.SuspendVmButton.UseVisualStyleBackColor = true;
        this.SuspendVmButton.Click += new System.EventHandler(this.SuspendVmButton_Click);
        // 
        // btnStopVM
        // 
        this.StopVmButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.StopVmButton.Enabled = false;
        this.StopVmButton.Image = ((System.Drawing.Image)(resources.GetObject("btnStopVM.Image")));
        this.StopVmButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.StopVmButton.Location = new System.Drawing.Point( 551, 128 );
        this.StopVmButton.Name = "btnStopVM";
        this.StopVmButton.Size = new System.Drawing.Size(132, 24);
        this.StopVmButton.TabIndex = 12;
        this.StopVmButton.Text = "Stop VM";
        this.StopVmButton.UseVisualStyleBackColor = true;
        this.StopVmButton.Click += new System.EventHandler(this.StopVmButton_Click);
        // 
        // btnRefreshVMList
        // 
        this.RefreshVmsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.RefreshVmsButton.Image = ((System.Drawing.Image)(resources.GetObject("btnRefreshVMList.Image")));
        this.RefreshVmsButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.RefreshVmsButton.Location = new System.Drawing.Point( 551, 188 );
        this.RefreshVmsButton.Name = "btnRefreshVMList";
        this.RefreshVmsButton.Size = new System.Drawing.Size(132, 24);
        this.RefreshVmsButton.TabIndex = 12;
        this.RefreshVmsButton.Text = "Refresh";
        this.RefreshVmsButton.UseVisualStyleBackColor = true;
        this.RefreshVmsButton.Click += new System.EventHandler(this.RefreshVmsButton_Click);
        // 
        // dataGridViewTextBoxColumn1
        // 
        this.HostNameGridColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
        this.HostNameGridColumn.HeaderText = "Host name";
        this.HostNameGridColumn.Name = "dataGridViewTextBoxColumn1";
        this.HostNameGridColumn.ReadOnly = true;
        // 
        // dataGridViewTextBoxColumn2
        // 
        this.TempDirGridColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.AllCells;
        this.TempDirGridColumn.HeaderText = "Temporary directory";
        this.TempDirGridColumn.Name = "dataGridViewTextBoxColumn2";
        // 
        // dataGridViewTextBoxColumn3
        // 
        this.ExtraEnvGridColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
        this.ExtraEnvGridColumn.HeaderText = "Additional environment";
        this.ExtraEnvGridColumn.Name = "dataGridViewTextBoxColumn3";
        // 
        // dataGridViewTextBoxColumn4
        // 
        this.AliasNameGridColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
        this.AliasNameGridColumn.HeaderText = "Alias name";
        this.AliasNameGridColumn.Name = "dataGridViewTextBoxColumn4";
        this.AliasNameGridColumn.ReadOnly = true;
        // 
        // elementHost1
        // 
        this.SettingsElementHost.Dock = System.Windows.Forms.DockStyle.Fill;
        this.SettingsElementHost.Location = new System.Drawing.Point( 3, 3 );
        this.SettingsElementHost.Name = "elementHost1";
        this.SettingsElementHost.Size = new System.Drawing.Size(680, 361);
        this.SettingsElementHost.TabIndex = 10;
        this.SettingsElementHost.Text = "elementHost1";
        this.SettingsElementHost.Child = this.HostSettingsEditor;
        // 
        // HostManagerForm
        // 

        this.CancelButton = DoneButton;
        this.ClientSize = new System.Drawing.Size( 718, 516 );
        this.Controls.Add(this.MainTabControl);
        this.Controls.Add(this.DescriptionLabel);
        this.Controls.Add(this.HeadingLabel);
        this.Controls.Add(this.LogoPictureBox);
        this.Controls.Add(this.DoneButton);
        this.MinimumSize = new System.Drawing.Size(550, 380);
        this.Name = "HostManagerForm";
        this.Text = "SSH Connection Manager";
        ((System.ComponentModel.ISupportInitialize)(this.LogoPictureBox)).EndInit();
        this.MainTabControl.ResumeLayout(false);
        this.ConnectionsPage.ResumeLayout(false);
        this.HostSettingsPage.ResumeLayout(false);
        this.AliasesPage.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)(this.AliasesGrid)).EndInit();
        this.VagrantPage.ResumeLayout(false);
        this.ResumeLayout(false);

    }

}
