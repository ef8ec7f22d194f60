/*
 * Lets the user pick an existing disk share or create a new Windows share, and collects the
 * account Linux will use to mount it. The constructor loads disk shares and user accounts: domain
 * users when the computer belongs to a domain, local accounts through WMI otherwise. It then syncs
 * which controls are enabled with the radio buttons. The path constructor preselects that folder
 * and any existing share containing it. OnAccept validates the input, tests the credentials with a
 * network logon and creates the share when needed. SelectedFolder then packages the choice with
 * the password encrypted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Management;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using VisualGDB;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using ZalmeZa;
using VisualGDB.Mount_Manager;
using MeldeTia.Tools;

public class NewSharedFolderForm : BaseForm
{
    /// <summary>
    /// Set only by the path constructor; it stays null after the parameterless one.
    /// </summary>
    protected readonly string sharePath;
    /// <summary>
    /// Win32 LogonUser, used here only to test credentials; the token it returns is closed
    /// immediately.
    /// </summary>
    [DllImport("Advapi32.dll", SetLastError = true)]
    public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out SafeFileHandle phToken);

    /// <summary>
    /// Filled by GetDomainUsers. It is null on a machine outside a domain, and OnAccept then uses
    /// "." for the local computer.
    /// </summary>
    string m_Domain;
    /// <summary>
    /// Network logon type passed to LogonUser for the credential test.
    /// </summary>
    const int LOGON32_LOGON_NETWORK = 3;

    private System.ComponentModel.IContainer components = null;
    private Label lblUserName;
    private ComboBox cbUserName;
    private Label lblPassword;
    private GroupBox groupBox1;
    private ComboBox cbSharedFolder;
    private Label lblShare;
    private RadioButton rbExistingSharedFolder;
    private TextBox txtName;
    private Label lblName;
    private FolderSelector fsPathControl1;
    private Label lblDirName;
    private RadioButton rbNewSharedFolder;
    private GroupBox groupBox2;
    private Label lblDomain;
    private TextBox txtPassword;

    /// <summary>
    /// Builds a new object and encrypts the password again on every read. In existing-share mode it
    /// casts SelectedItem and relies on OnAccept having checked that it is a ShareInfo.
    /// </summary>
    public SharedWindowsFolder SelectedFolder
    {
        get
        {
            SharedWindowsFolder sf = new SharedWindowsFolder() { UserName = cbUserName.Text, EncryptedSavedPassword = PasswordProtector.EncryptPassword(txtPassword.Text, "com.dravidor.smartty.passwords") };
            if (rbExistingSharedFolder.Checked)
            {
                NetShareManager.ShareInfo sh = (NetShareManager.ShareInfo)cbSharedFolder.SelectedItem;
                    sf.FolderPath = sh.LocalPath;
                    sf.ShareName = sh.ShareName;
            }
            else
            {
                sf.FolderPath = fsPathControl1.Text;
                sf.ShareName = txtName.Text;
            }
            return sf;
        }
    }

    public NewSharedFolderForm()
    {
        InitializeComponent();
        // Fills in the {ProductName} placeholder in the lblDomain text.
        ControlLayout.ApplyProductName(new Control[] {lblDomain});
        GetSharedFolders();
        GetLocalUserList();
        // Both handlers are called directly so the enabled states match the starting radio state,
        // with the new-folder radio checked by default.
        rbNewSharedFolder_CheckedChanged(null, null);
        rbExistingSharedFolder_CheckedChanged(null, null);
    }

    /// <summary>
    /// The parameterless constructor runs first, so the share and user lists are already loaded for
    /// the matching below.
    /// </summary>
    public NewSharedFolderForm(string path) : this()
    {
        sharePath = path;
        if (!string.IsNullOrEmpty(sharePath))
        {
            // Trailing backslashes are removed so each GetDirectoryName call moves up exactly one
            // level.
            string path2 = sharePath.TrimEnd(new char[] { '\\' });
            List<string> list = new List<string>();
            // For example, "C:\a\b\" yields C:\a\b, then C:\a, then C:\; GetDirectoryName of a
            // root returns null, which ends the loop.
            while (!string.IsNullOrEmpty(path2))
            {
                list.Add(path2);
                path2 = System.IO.Path.GetDirectoryName(path2);
            }
            fsPathControl1.Items = list.ToArray();
            // Limits the dropdown to the given path and its ancestors.
            fsPathControl1.DropDownOnly = true;
            fsPathControl1.Text = sharePath;
            txtName.Text = System.IO.Path.GetFileName(sharePath);
            // The first share whose local path equals or contains sharePath is selected, which
            // switches the form to existing-share mode.
            foreach (NetShareManager.ShareInfo sh in cbSharedFolder.Items)
            {
                if (PathUtils.IsSameOrAsDescendantOf(sharePath, sh.LocalPath))
                {
                    cbSharedFolder.SelectedItem = sh;
                    rbExistingSharedFolder.Checked = true;
                    break;
                }
            }
        }
    }

    void GetLocalUserList()
    {
        try
        {
            List<string> strHere = null;
            // Errors inside the delegate are swallowed, keeping whatever entries were gathered
            // before the failure.
            HostHelpers.RunWithProgress(delegate()
            {
                try
                {
                    // Also records the domain. A null result means there is no usable domain, so
                    // the code falls back to local WMI accounts.
                    strHere = GetDomainUsers(out this.m_Domain);

                    if (strHere == null)
                    {
                        strHere = new List<string>();
                        SelectQuery query = new SelectQuery("Win32_UserAccount");
                        ManagementObjectSearcher MO = new ManagementObjectSearcher(query);

                        foreach (ManagementObject currentObj in MO.Get())
                        {
                            string str = currentObj["Name"].ToString();
                            strHere.Add(str);
                        }
                    }
                }
                catch
                {
                }
            }
            , "Creating user account list", "VisualGDB is creating a list of available user accounts...", true, null);
            string user = Environment.UserName;
            foreach (string v in strHere)
            {
                cbUserName.Items.Add(v);
                // Preselects the current Windows user when it appears in the list, using an exact,
                // case-sensitive comparison.
                if (v == user)
                    cbUserName.SelectedIndex = cbUserName.Items.Count - 1;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns null and sets name to null when the computer is not in a domain or the directory
    /// query fails. Otherwise it returns a list, which may be empty.
    /// </summary>
    static List<string> GetDomainUsers(out string name)
    {
        try
        {
            Domain currentDomain = Domain.GetComputerDomain();
            name = currentDomain.Name;
            DirectoryEntry myldapConnection = currentDomain.GetDirectoryEntry();
            DirectorySearcher search = new DirectorySearcher(myldapConnection);
            // LDAP filter that matches user account objects only.
            search.Filter = ("(&(objectCategory=user)(objectClass=user))");
            List<string> list = new List<string>();
            
            foreach (System.DirectoryServices.SearchResult result in search.FindAll())
            {
                // An entry without a name attribute is skipped on its own instead of aborting the
                // whole listing.
                try
                {
                    object obj = result.Properties["name"][0];
                    list.Add(obj.ToString());
                }
                catch
                {
                }
            }
            return list;
        }
        catch
        {
            name = null;
            return null;
        }
    }

    /// <summary>
    /// Only disk-tree shares are added. A failure leaves the combo empty or only partly filled.
    /// </summary>
    void GetSharedFolders()
    {
        try
        {
            foreach (var v in NetShareManager.ListShares(false))
                if (v.ShareType == NetShareManager.ShareType.DiskTree)
                    cbSharedFolder.Items.Add(v);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Enables the directory and name inputs only while the new-folder radio is checked.
    /// </summary>
    void rbNewSharedFolder_CheckedChanged(object sender, EventArgs e)
    {
        lblDirName.Enabled = fsPathControl1.Enabled = lblName.Enabled = txtName.Enabled = rbNewSharedFolder.Checked;
    }

    /// <summary>
    /// Enables the share combo only while the existing-share radio is checked.
    /// </summary>
    void rbExistingSharedFolder_CheckedChanged(object sender, EventArgs e)
    {
        lblShare.Enabled = cbSharedFolder.Enabled = rbExistingSharedFolder.Checked;
    }

    /// <summary>
    /// Each failed check sets DialogResult to None so the dialog stays open, then returns. The
    /// order is: share selection, user name, password, credential test, then new-share creation.
    /// </summary>
    protected override void OnAccept(object sender, EventArgs e)
    {
        if (rbExistingSharedFolder.Checked && !(cbSharedFolder.SelectedItem is NetShareManager.ShareInfo))
        {
            MessageDialogs.ShowError("No share selected.");
            this.DialogResult = DialogResult.None;
            return;
        }

        if (cbUserName.Text == "")
        {
            MessageDialogs.ShowError("No user name provided.");
            this.DialogResult = DialogResult.None;
            return;
        }

        if (txtPassword.Text == "")
        {
            MessageDialogs.ShowError("You did not provide a password. VisualKernel won't be able to mount this shared folder automatically unless you provide a password.");
            this.DialogResult = DialogResult.None;
            return;
        }

        string user = cbUserName.Text;
        string domain = string.IsNullOrEmpty(m_Domain) ? "." : m_Domain;
        int i = user.IndexOf('\\');
        if (i != -1)
        {
            domain = user.Substring(0, i);
            user = user.Substring(i + 1);
        }

        // On failure, Win32Exception picks up the last Win32 error for the message, and the user
        // may still choose to continue.
        if (LogonUser(user, domain, txtPassword.Text, LOGON32_LOGON_NETWORK, 0, out SafeFileHandle safeTokenHandle))
            safeTokenHandle.Close();
        else if (!MessageDialogs.AskError("The provided credentials are invalid.\n{0}\nLinux computers won't be able to use those credentials to mount this shared folder. Are you sure you want to continue?", new Win32Exception().Message))
        {
            this.DialogResult = DialogResult.None;
            return;
        }

        // The share is created only after the credential check passes; existing-share mode needs
        // nothing more here.
        if (rbNewSharedFolder.Checked)
        {
            if (txtName.Text == "" || fsPathControl1.Text == "")
            {
                MessageDialogs.ShowError("Invalid share name or directory");
                this.DialogResult = DialogResult.None;
                return;
            }
            // A missing directory is created only with the user's consent; declining keeps the
            // dialog open.
            if (!Directory.Exists(fsPathControl1.Text))
            {
                if (MessageDialogs.AskYesNo(fsPathControl1.Text + " does not exist. Create it?"))
                    Directory.CreateDirectory(fsPathControl1.Text);
                else
                {
                    this.DialogResult = DialogResult.None;
                    return;
                }
            }
            try
            {
                // A failure here, for example without administrative rights, is reported and keeps
                // the dialog open.
                NetShareManager.CreateShare(fsPathControl1.Text, txtName.Text);
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
                this.DialogResult = DialogResult.None;
            }
        }
    }

    /// <summary>
    /// Wired to the folder selector's SelectionChanged. It overwrites the share name with the last
    /// component of the chosen path and ignores errors from an invalid path.
    /// </summary>
    void txtName_TextChanged(object sender, EventArgs e)
    {
        try
        {
            txtName.Text = Path.GetFileName(fsPathControl1.Text);
        }
        catch
        {
        }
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
        this.lblUserName = new Label();
        this.cbUserName = new ComboBox();
        this.lblPassword = new Label();
        this.groupBox1 = new GroupBox();
        this.cbSharedFolder = new ComboBox();
        this.lblShare = new Label();
        this.rbExistingSharedFolder = new RadioButton();
        this.txtName = new TextBox();
        this.lblName = new Label();
        this.fsPathControl1 = new FolderSelector();
        this.lblDirName = new Label();
        this.rbNewSharedFolder = new RadioButton();
        this.groupBox2 = new GroupBox();
        this.txtPassword = new TextBox();
        this.lblDomain = new Label();
        this.groupBox1.SuspendLayout();
        this.groupBox2.SuspendLayout();
        this.SuspendLayout();
        // 
        // lblUserName
        // 
        this.lblUserName.AutoSize = true;
        this.lblUserName.Location = new Point(15, 51);
        this.lblUserName.Name = "lblUserName";
        this.lblUserName.Size = new Size(61, 13);
        this.lblUserName.TabIndex = 8;
        this.lblUserName.Text = "User name:";
        // 
        // cbUserName
        // 
        this.cbUserName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.cbUserName.FormattingEnabled = true;
        this.cbUserName.Location = new Point(82, 48);
        this.cbUserName.Name = "cbUserName";
        this.cbUserName.Size = new Size(371, 21);
        this.cbUserName.TabIndex = 9;
        // 
        // lblPassword
        // 
        this.lblPassword.AutoSize = true;
        this.lblPassword.Location = new Point(15, 78);
        this.lblPassword.Name = "lblPassword";
        this.lblPassword.Size = new Size(56, 13);
        this.lblPassword.TabIndex = 10;
        this.lblPassword.Text = "Password:";
        // 
        // groupBox1
        // 
        this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.groupBox1.Controls.Add(this.cbSharedFolder);
        this.groupBox1.Controls.Add(this.lblShare);
        this.groupBox1.Controls.Add(this.rbExistingSharedFolder);
        this.groupBox1.Controls.Add(this.txtName);
        this.groupBox1.Controls.Add(this.lblName);
        this.groupBox1.Controls.Add(this.fsPathControl1);
        this.groupBox1.Controls.Add(this.lblDirName);
        this.groupBox1.Controls.Add(this.rbNewSharedFolder);
        this.groupBox1.Location = new Point(12, 12);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Size = new Size(460, 153);
        this.groupBox1.TabIndex = 12;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "Folder selection";
        // 
        // cbSharedFolder
        // 
        this.cbSharedFolder.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.cbSharedFolder.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cbSharedFolder.FormattingEnabled = true;
        this.cbSharedFolder.Location = new Point(91, 120);
        this.cbSharedFolder.Name = "cbSharedFolder";
        this.cbSharedFolder.Size = new Size(363, 21);
        this.cbSharedFolder.TabIndex = 15;
        // 
        // lblShare
        // 
        this.lblShare.AutoSize = true;
        this.lblShare.Location = new Point(24, 123);
        this.lblShare.Name = "lblShare";
        this.lblShare.Size = new Size(38, 13);
        this.lblShare.TabIndex = 14;
        this.lblShare.Text = "Share:";
        // 
        // rbExistingSharedFolder
        // 
        this.rbExistingSharedFolder.AutoSize = true;
        this.rbExistingSharedFolder.Location = new Point(9, 97);
        this.rbExistingSharedFolder.Name = "rbExistingSharedFolder";
        this.rbExistingSharedFolder.Size = new Size(161, 17);
        this.rbExistingSharedFolder.TabIndex = 13;
        this.rbExistingSharedFolder.Text = "Use an existing shared folder";
        this.rbExistingSharedFolder.UseVisualStyleBackColor = true;
        this.rbExistingSharedFolder.CheckedChanged += new EventHandler(this.rbExistingSharedFolder_CheckedChanged);
        // 
        // txtName
        // 
        this.txtName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.txtName.Location = new Point(91, 71);
        this.txtName.Name = "txtName";
        this.txtName.Size = new Size(363, 20);
        this.txtName.TabIndex = 12;
        // 
        // lblName
        // 
        this.lblName.AutoSize = true;
        this.lblName.Location = new Point(24, 74);
        this.lblName.Name = "lblName";
        this.lblName.Size = new Size(38, 13);
        this.lblName.TabIndex = 11;
        this.lblName.Text = "Name:";
        // 
        // fsPathControl1
        // 
        this.fsPathControl1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.fsPathControl1.BrowseEnabled = true;
        this.fsPathControl1.Location = new Point(91, 41);
        this.fsPathControl1.MinimumSize = new Size(100, 20);
        this.fsPathControl1.ControlName = "fsDirectory";
        this.fsPathControl1.RemoteHost = null;
        this.fsPathControl1.Size = new Size(363, 24);
        this.fsPathControl1.TabIndex = 10;
        this.fsPathControl1.SelectionChanged += new EventHandler(this.txtName_TextChanged);
        // 
        // lblDirName
        // 
        this.lblDirName.AutoSize = true;
        this.lblDirName.Location = new Point(24, 46);
        this.lblDirName.Name = "lblDirName";
        this.lblDirName.Size = new Size(52, 13);
        this.lblDirName.TabIndex = 9;
        this.lblDirName.Text = "Directory:";
        // 
        // rbNewSharedFolder
        // 
        this.rbNewSharedFolder.AutoSize = true;
        this.rbNewSharedFolder.Checked = true;
        this.rbNewSharedFolder.Location = new Point(9, 18);
        this.rbNewSharedFolder.Name = "rbNewSharedFolder";
        this.rbNewSharedFolder.Size = new Size(255, 17);
        this.rbNewSharedFolder.TabIndex = 8;
        this.rbNewSharedFolder.TabStop = true;
        this.rbNewSharedFolder.Text = "Share a new folder (requires administrative rights)";
        this.rbNewSharedFolder.UseVisualStyleBackColor = true;
        this.rbNewSharedFolder.CheckedChanged += new EventHandler(this.rbNewSharedFolder_CheckedChanged);
        // 
        // groupBox2
        // 
        this.groupBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.groupBox2.Controls.Add(this.txtPassword);
        this.groupBox2.Controls.Add(this.lblDomain);
        this.groupBox2.Controls.Add(this.cbUserName);
        this.groupBox2.Controls.Add(this.lblUserName);
        this.groupBox2.Controls.Add(this.lblPassword);
        this.groupBox2.Location = new Point(13, 171);
        this.groupBox2.Name = "groupBox2";
        this.groupBox2.Size = new Size(459, 105);
        this.groupBox2.TabIndex = 13;
        this.groupBox2.TabStop = false;
        this.groupBox2.Text = "Access from Linux";
        // 
        // txtPassword
        // 
        this.txtPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.txtPassword.Location = new Point(82, 75);
        this.txtPassword.Name = "txtPassword";
        this.txtPassword.PasswordChar = '*';
        this.txtPassword.Size = new Size(371, 20);
        this.txtPassword.TabIndex = 11;
        // 
        // lblDomain
        // 
        this.lblDomain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.lblDomain.Location = new Point(6, 16);
        this.lblDomain.Name = "label1";
        this.lblDomain.Size = new Size(447, 29);
        this.lblDomain.TabIndex = 0;
        this.lblDomain.Text = "{ProductName} will automatically mount the folder using the 'smbmount' command with the following credentials:";
        // 
        // NewSharedFolderForm
        // 
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.ClientSize = new Size(484, 324);
        this.Controls.Add(this.groupBox2);
        this.Controls.Add(this.groupBox1);
        this.MaximumSize = new Size(2000, 362);
        this.MinimumSize = new Size(320, 362);
        this.Name = "NewSharedFolderForm";
        this.Text = "New Shared Folder";
        this.Controls.SetChildIndex(this.groupBox1, 0);
        this.Controls.SetChildIndex(this.groupBox2, 0);
        this.groupBox1.ResumeLayout(false);
        this.groupBox1.PerformLayout();
        this.groupBox2.ResumeLayout(false);
        this.groupBox2.PerformLayout();
        this.ResumeLayout(false);
    }
}
