/*
 * Mounts a Windows shared folder on a remote Linux machine over CIFS. The constructor fills the
 * address combo with this machine's name and DNS addresses. Choosing a remote host triggers
 * RunSuggestionetection, which connects to it, picks the combo entry matching the SSH client
 * address and pre-fills any existing mount point. Each change to the address or mount point
 * rebuilds a read-only mount.cifs preview. OnAccept validates the fields, makes sure the sharing
 * tools are present on the host, and mounts the share only if VerifyMapping says the mapping is
 * not already in place.
 */
using ZalmeZa;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ZalmeZa.Commands;
using VisualGDB.Mount_Manager;

public class NewMountPointForm : BaseForm
{
    SharedWindowsFolder m_Folder;
    SharedFolderManager m_Manager;

    private System.ComponentModel.IContainer components = null;
    private Label lblRemoteMachine;
    private Label lblMountPoint;
    private RemoteHostEditControl m_MachineControl;
    private FolderSelector m_MountPointControl;
    private Label label3;
    private Label lblSharedFolder;
    private Label lblAddress;
    private ComboBox cbMyName;
    private Label lblCommand;
    private TextBox txtSmbmountCommand;

    /// <summary>
    /// Write-only: the name is passed to the host control as a filter and is not stored here.
    /// </summary>
    public string RemoteMachineName { set { m_MachineControl.FilterByHostName(value); } }

    public RemoteHostSettings HostSettings
    {
        get { return m_MachineControl.Settings; }
        set { m_MachineControl.Settings = value; }
    }

    public string HostName { get { return m_MachineControl.Settings.HostName; } }

    public string MountPoint { get { return m_MountPointControl.Text; } }

    public string HostAddress { get { return cbMyName.Text; } }

    public NewMountPointForm(SharedWindowsFolder folder, SharedFolderManager manager)
    {
        InitializeComponent();
        this.m_Folder = folder;
        this.m_Manager = manager;
        // For example, path C:\Work shared as Work is shown as "C:\Work [Work]".
        lblSharedFolder.Text = string.Format("{0} [{1}]", folder.FolderPath, folder.ShareName);
        cbMyName.Items.Add(Environment.MachineName);
        // The machine name goes first and is selected, so the combo has a choice even if the DNS
        // lookup below fails.
        cbMyName.SelectedIndex = 0;
        // Lookup failures are swallowed, and the combo then offers only the machine name.
        try
        {
            System.Net.IPAddress[] list = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
            foreach (var v in list)
                cbMyName.Items.Add(v.ToString());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Every check throws on failure, and the single catch reports the message through
    /// HandleException instead of propagating it.
    /// </summary>
    protected override void OnAccept(object sender, EventArgs e)
    {
        RemoteHostSettings rhs = m_MachineControl.Settings;
        try
        {
            if (!RemoteHostSettings.IsValid(rhs)) throw new Exception("Please select a remote machine");
            if (cbMyName.Text == "") throw new Exception("Please specify the name or address of the current Windows machine as seen by the remote Linux machine.");
            // Only a leading slash is checked, so a relative path such as mnt/share is rejected.
            if (!m_MountPointControl.Text.StartsWith("/")) throw new Exception("Please specify the absolute mount point");
            HostHelpers.AppServices.HostConnectionFactory.PathMapper.EnsureSharingTools(rhs, true);

            using (var remote = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(rhs, AccessFlags8.None, null))
            {
                // The share is mounted only when the folder-to-mount-point mapping does not
                // already verify, so accepting twice does not mount it twice.
                if (!m_Manager.VerifyMapping(remote, m_Folder.FolderPath, m_MountPointControl.Text, null, null))
                {
                    // The saved password is decrypted only here, right before it is handed to the
                    // mount call.
                    SambaShareManager.MountShare(remote, cbMyName.Text, m_Folder.ShareName, m_MountPointControl.Text, m_Folder.UserName, PasswordProtector.DecryptPassword(m_Folder.EncryptedSavedPassword, "com.dravidor.smartty.passwords"), null);
                }
            }
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    void RunSuggestionetection(object sender, EventArgs e)
    {
        // The folder browser is pointed at the new host before anything can fail, so browsing
        // still works if detection below throws.
        m_MountPointControl.RemoteHost = m_MachineControl.Settings;
        try
        {
            RemoteHostSettings rhs = m_MachineControl.Settings;
            using (TargetController remote = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(rhs, AccessFlags8.None, null))
            {
                string selectedName = null;
                // On the remote side SSH_CLIENT begins with the address the SSH connection came
                // from, which is how the remote machine sees this one.
                string ssh_client = remote.ExecuteFirstLine("echo", "${SSH_CLIENT}", null, null, -1, true);

                if (ssh_client != null)
                    for (int i = 0; i < cbMyName.Items.Count; i++)
                        if (ssh_client.StartsWith(cbMyName.Items[i].ToString(), StringComparison.CurrentCultureIgnoreCase))
                        {
                            cbMyName.SelectedIndex = i;
                            selectedName = cbMyName.Items[i].ToString();
                            break;
                        }

                if (selectedName != null)
                {
                    // Only the first mount found for this address and share is used to pre-fill
                    // the mount point.
                    List<SharedFolderManager.MountInfo> m = SambaShareManager.ListMounts(remote, selectedName, m_Folder.ShareName);
                    if (m != null && m.Count > 0)
                        m_MountPointControl.Text = m[0].MountPoint;

                }
            }
        }
        catch
        {
        }
        // This runs even when detection failed, so the preview always reflects the current fields.
        CommandLinePreview(null, null);
    }

    void CommandLinePreview(object sender, EventArgs e)
    {
        // The password is replaced by **** so the real one never appears in the text box.
        string str = SambaShareManager.BuildMountArguments(cbMyName.Text, m_Folder.ShareName, m_MountPointControl.Text, m_Folder.UserName, "****", false);
        // The program name is prefixed only when arguments were produced; otherwise the box shows
        // the empty or null result.
        if (!string.IsNullOrEmpty(str))
            str = "mount.cifs " + str;
        txtSmbmountCommand.Text = str;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.lblRemoteMachine = new Label();
        this.lblMountPoint = new Label();
        this.label3 = new Label();
        this.lblSharedFolder = new Label();
        this.lblAddress = new Label();
        this.cbMyName = new ComboBox();
        this.lblCommand = new Label();
        this.txtSmbmountCommand = new TextBox();
        this.m_MountPointControl = new FolderSelector();
        this.m_MachineControl = new RemoteHostEditControl();
        this.SuspendLayout();
        // 
        // lblRemoteMachine
        // 
        this.lblRemoteMachine.AutoSize = true;
        this.lblRemoteMachine.Location = new Point(12, 34);
        this.lblRemoteMachine.Name = "lblRemoteMachine";
        this.lblRemoteMachine.Size = new Size(90, 13);
        this.lblRemoteMachine.TabIndex = 0;
        this.lblRemoteMachine.Text = "Remote machine:";
        // 
        // lblMountPoint
        // 
        this.lblMountPoint.AutoSize = true;
        this.lblMountPoint.Location = new Point(12, 63);
        this.lblMountPoint.Name = "lblMountPoint";
        this.lblMountPoint.Size = new Size(66, 13);
        this.lblMountPoint.TabIndex = 0;
        this.lblMountPoint.Text = "Mount point:";
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new Point(12, 9);
        this.label3.Name = "label3";
        this.label3.Size = new Size(73, 13);
        this.label3.TabIndex = 0;
        this.label3.Text = "Shared folder:";
        // 
        // lblSharedFolder
        // 
        this.lblSharedFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lblSharedFolder.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
        this.lblSharedFolder.Location = new Point(130, 9);
        this.lblSharedFolder.Name = "lblSharedFolder";
        this.lblSharedFolder.Size = new Size(342, 13);
        this.lblSharedFolder.TabIndex = 0;
        // 
        // lblAddress
        // 
        this.lblAddress.AutoSize = true;
        this.lblAddress.Location = new Point(12, 91);
        this.lblAddress.Name = "lblAddress";
        this.lblAddress.Size = new Size(197, 13);
        this.lblAddress.TabIndex = 0;
        this.lblAddress.Text = "Address or name to reach this computer:";
        // 
        // cbMyName
        // 
        this.cbMyName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.cbMyName.FormattingEnabled = true;
        this.cbMyName.Location = new Point(215, 88);
        this.cbMyName.Name = "cbMyName";
        this.cbMyName.Size = new Size(257, 21);
        this.cbMyName.TabIndex = 3;
        this.cbMyName.SelectedIndexChanged += new EventHandler(this.CommandLinePreview);
        this.cbMyName.TextChanged += new EventHandler(this.CommandLinePreview);
        // 
        // lblCommand
        // 
        this.lblCommand.AutoSize = true;
        this.lblCommand.Location = new Point(12, 118);
        this.lblCommand.Name = "lblCommand";
        this.lblCommand.Size = new Size(103, 13);
        this.lblCommand.TabIndex = 0;
        this.lblCommand.Text = "Mounting command:";
        // 
        // txtSmbmountCommand
        // 
        this.txtSmbmountCommand.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.txtSmbmountCommand.Location = new Point(130, 115);
        this.txtSmbmountCommand.Name = "txtSmbmountCommand";
        this.txtSmbmountCommand.ReadOnly = true;
        this.txtSmbmountCommand.Size = new Size(342, 20);
        this.txtSmbmountCommand.TabIndex = 4;
        // 
        // m_MountPointControl
        // 
        this.m_MountPointControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.m_MountPointControl.Location = new Point(130, 58);
        this.m_MountPointControl.MinimumSize = new Size(100, 20);
        this.m_MountPointControl.ControlName = "fsDirectory";
        ((FileSelectorBase)this.m_MountPointControl).RemoteHost = null;
        this.m_MountPointControl.Size = new Size(342, 24);
        this.m_MountPointControl.TabIndex = 2;
        this.m_MountPointControl.SelectionChanged += new EventHandler(this.CommandLinePreview);
        // 
        // m_MachineControl
        // 
        this.m_MachineControl.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.m_MachineControl.Location = new Point(130, 31);
        this.m_MachineControl.MinimumSize = new Size(150, 20);
        this.m_MachineControl.AutomationId = "rhecRemoteMachine";
        this.m_MachineControl.Size = new Size(342, 24);
        this.m_MachineControl.TabIndex = 1;
        this.m_MachineControl.SettingsChanged += new EventHandler(this.RunSuggestionetection);
        // 
        // NewMountPointForm
        // 
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.ClientSize = new Size(484, 182);
        this.Controls.Add(this.txtSmbmountCommand);
        this.Controls.Add(this.cbMyName);
        this.Controls.Add(this.m_MountPointControl);
        this.Controls.Add(this.m_MachineControl);
        this.Controls.Add(this.lblCommand);
        this.Controls.Add(this.lblAddress);
        this.Controls.Add(this.lblMountPoint);
        this.Controls.Add(this.lblSharedFolder);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.lblRemoteMachine);
        this.MaximumSize = new Size(2000, 220);
        this.MinimumSize = new Size(306, 220);
        this.Name = "NewMountPointForm";
        this.Text = "New Mount Point";
        this.Controls.SetChildIndex(this.lblRemoteMachine, 0);
        this.Controls.SetChildIndex(this.label3, 0);
        this.Controls.SetChildIndex(this.lblSharedFolder, 0);
        this.Controls.SetChildIndex(this.lblMountPoint, 0);
        this.Controls.SetChildIndex(this.lblAddress, 0);
        this.Controls.SetChildIndex(this.lblCommand, 0);
        this.Controls.SetChildIndex(this.m_MachineControl, 0);
        this.Controls.SetChildIndex(this.m_MountPointControl, 0);
        this.Controls.SetChildIndex(this.cbMyName, 0);
        this.Controls.SetChildIndex(this.txtSmbmountCommand, 0);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
