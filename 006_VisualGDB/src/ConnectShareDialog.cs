/*
 * Shows a dialog that picks a folder on a remote Linux host, shares it over Samba and connects it
 * from Windows, then publishes the result as a SharedFolderManager.SharedFolderRecord in
 * MountEntry. Whenever the host changes, one connection reloads the share list from the host's
 * smb.conf and the user list from its /etc/passwd, and the stored credentials for that host come
 * from the manager. Radio-button handlers keep each group of controls enabled to match the chosen
 * mode, and the constructor calls them once to sync with the designer defaults. SetMountedPath and
 * SelectByWindowsPath search the loaded share list, so they only find shares once a host has been
 * set. OnAccept validates the input, runs the remote steps, rejects a folder already mounted,
 * builds the record and connects; any exception is shown and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using VisualGDB.WPF.LinuxKernel;
using ZalmeZa.Commands;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// The caller constructs the dialog with a manager, optionally sets the host and preselections,
/// shows it, and reads MountEntry afterwards.
/// </summary>
public class ConnectShareDialog : BaseForm
{
	/// <summary>
	/// One smb.conf section that has a path= line; ShareName is the section name and SharePath the
	/// folder it exports.
	/// </summary>
	private class ShareEntry
	{
		public string ShareName, SharePath;

		/// <summary>
		/// Supplies the text cbSambaFolders shows, e.g. section src with path /home/u/src reads
		/// "src [/home/u/src]".
		/// </summary>
		public override string ToString ()
		{
			return string.Format ("{0} [{1}]", ShareName, SharePath);
		}
	}

	/// <summary>
	/// Builds and lays out the controls and wires the event handlers that the constructor later
	/// calls by hand.
	/// </summary>
	void InitializeComponent ()
	{
		this.lblRemoteMachine = new System.Windows.Forms.Label();
		this.txtRemoteMachine = new RemoteHostEditControl();
		this.gbMountedFolder = new System.Windows.Forms.GroupBox();
		this.cbAnonymous = new System.Windows.Forms.CheckBox();
		this.lblShare = new System.Windows.Forms.Label();
		this.cbSambaFolders = new System.Windows.Forms.ComboBox();
		this.rbExistingSambaFolder = new System.Windows.Forms.RadioButton();
		this.txtName = new System.Windows.Forms.TextBox();
		this.lblNewRights = new System.Windows.Forms.Label();
		this.lblName = new System.Windows.Forms.Label();
		this.txtDirName = new FolderSelector();
		this.lblDirName = new System.Windows.Forms.Label();
		this.rbNewSambaFolder = new System.Windows.Forms.RadioButton();
		this.gbMountPoint = new System.Windows.Forms.GroupBox();
		this.cbMountDrive = new System.Windows.Forms.ComboBox();
		this.rbMountToDrive = new System.Windows.Forms.RadioButton();
		this.rbUseUNCPaths = new System.Windows.Forms.RadioButton();
		this.gbAuthentication = new System.Windows.Forms.GroupBox();
		this.txtPassword = new System.Windows.Forms.TextBox();
		this.cbUserName = new System.Windows.Forms.ComboBox();
		this.lblUserName = new System.Windows.Forms.Label();
		this.lblPassword = new System.Windows.Forms.Label();
		this.rbNonGuest = new System.Windows.Forms.RadioButton();
		this.lblWarning = new System.Windows.Forms.Label();
		this.rbGuest = new System.Windows.Forms.RadioButton();
		this.label1 = new System.Windows.Forms.Label();
		this.gbMountedFolder.SuspendLayout();
		this.gbMountPoint.SuspendLayout();
		this.gbAuthentication.SuspendLayout();
		this.SuspendLayout();
		// 
		// lblRemoteMachine
		// 
		this.lblRemoteMachine.AutoSize = true;
		this.lblRemoteMachine.Location = new System.Drawing.Point(12, 15);
		this.lblRemoteMachine.Name = "lblRemoteMachine";
		this.lblRemoteMachine.Size = new System.Drawing.Size(90, 13);
		this.lblRemoteMachine.TabIndex = 0;
		this.lblRemoteMachine.Text = "Remote machine:";
		// 
		// txtRemoteMachine
		// 
		this.txtRemoteMachine.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right));
		this.txtRemoteMachine.Location = new System.Drawing.Point(108, 12);
		this.txtRemoteMachine.MinimumSize = new System.Drawing.Size(150, 20);
		this.txtRemoteMachine.AutomationId = "rhecRemoteMachine";
		this.txtRemoteMachine.Size = new System.Drawing.Size(414, 24);
		this.txtRemoteMachine.TabIndex = 1;
		// Each host change runs the handler that opens a connection and reloads shares, users and
		// credentials.
		this.txtRemoteMachine.SettingsChanged += new System.EventHandler(this.txtRemoteMachine_SelectedIndexChanged);
		// 
		// gbMountedFolder
		// 
		this.gbMountedFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		this.gbMountedFolder.Controls.Add(this.cbAnonymous);
		this.gbMountedFolder.Controls.Add(this.lblShare);
		this.gbMountedFolder.Controls.Add(this.cbSambaFolders);
		this.gbMountedFolder.Controls.Add(this.rbExistingSambaFolder);
		this.gbMountedFolder.Controls.Add(this.txtName);
		this.gbMountedFolder.Controls.Add(this.lblNewRights);
		this.gbMountedFolder.Controls.Add(this.lblName);
		this.gbMountedFolder.Controls.Add(this.txtDirName);
		this.gbMountedFolder.Controls.Add(this.lblDirName);
		this.gbMountedFolder.Controls.Add(this.rbNewSambaFolder);
		this.gbMountedFolder.Location = new System.Drawing.Point(12, 42);
		this.gbMountedFolder.Name = "gbMountedFolder";
		this.gbMountedFolder.Size = new System.Drawing.Size(510, 161);
		this.gbMountedFolder.TabIndex = 2;
		this.gbMountedFolder.TabStop = false;
		this.gbMountedFolder.Text = "Mounted Folder";
		// 
		// cbAnonymous
		// 
		this.cbAnonymous.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.cbAnonymous.AutoSize = true;
		// This default does not last: the constructor's rbNonGuest_CheckedChanged sets the box to
		// rbGuest.Checked, which starts false.
		this.cbAnonymous.Checked = true;
		this.cbAnonymous.CheckState = System.Windows.Forms.CheckState.Checked;
		this.cbAnonymous.Location = new System.Drawing.Point(303, 74);
		this.cbAnonymous.Name = "cbAnonymous";
		this.cbAnonymous.Size = new System.Drawing.Size(197, 17);
		this.cbAnonymous.TabIndex = 3;
		this.cbAnonymous.Text = "Grant anonymous read/write access";
		this.cbAnonymous.UseVisualStyleBackColor = true;
		this.cbAnonymous.CheckedChanged += new System.EventHandler(this.cbAnonymous_CheckedChanged);
		// 
		// lblShare
		// 
		this.lblShare.AutoSize = true;
		this.lblShare.Location = new System.Drawing.Point(21, 137);
		this.lblShare.Name = "lblShare";
		this.lblShare.Size = new System.Drawing.Size(38, 13);
		this.lblShare.TabIndex = 0;
		this.lblShare.Text = "Share:";
		// 
		// cbSambaFolders
		// 
		this.cbSambaFolders.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		// DropDownList allows only parsed entries to be chosen, so OnAccept can cast SelectedItem
		// to ShareEntry.
		this.cbSambaFolders.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.cbSambaFolders.FormattingEnabled = true;
		this.cbSambaFolders.Location = new System.Drawing.Point(88, 134);
		this.cbSambaFolders.Name = "cbSambaFolders";
		this.cbSambaFolders.Size = new System.Drawing.Size(416, 21);
		this.cbSambaFolders.TabIndex = 5;
		// 
		// rbExistingSambaFolder
		// 
		this.rbExistingSambaFolder.AutoSize = true;
		this.rbExistingSambaFolder.Location = new System.Drawing.Point(3, 111);
		this.rbExistingSambaFolder.Name = "rbExistingSambaFolder";
		this.rbExistingSambaFolder.Size = new System.Drawing.Size(162, 17);
		this.rbExistingSambaFolder.TabIndex = 4;
		this.rbExistingSambaFolder.Text = "Use an existing Samba share";
		this.rbExistingSambaFolder.UseVisualStyleBackColor = true;
		this.rbExistingSambaFolder.CheckedChanged += new System.EventHandler(this.rbUsesSambaFolder_CheckedChanged);
		// 
		// txtName
		// 
		this.txtName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		this.txtName.Location = new System.Drawing.Point(88, 72);
		this.txtName.Name = "txtName";
		this.txtName.Size = new System.Drawing.Size(209, 20);
		this.txtName.TabIndex = 2;
		// 
		// lblNewRights
		// 
		this.lblNewRights.AutoSize = true;
		this.lblNewRights.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.lblNewRights.Location = new System.Drawing.Point(21, 95);
		this.lblNewRights.Name = "lblNewRights";
		this.lblNewRights.Size = new System.Drawing.Size(402, 13);
		this.lblNewRights.TabIndex = 0;
		// The constructor's UpdateDescription call overwrites this text with one of its two
		// descriptions.
		this.lblNewRights.Text = "{ProductName} will adjust the Linux folder access rights automatically";
		// 
		// lblName
		// 
		this.lblName.AutoSize = true;
		this.lblName.Location = new System.Drawing.Point(21, 75);
		this.lblName.Name = "lblName";
		this.lblName.Size = new System.Drawing.Size(38, 13);
		this.lblName.TabIndex = 0;
		this.lblName.Text = "Name:";
		// 
		// txtDirName
		// 
		this.txtDirName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		this.txtDirName.Location = new System.Drawing.Point(88, 42);
		this.txtDirName.MinimumSize = new System.Drawing.Size(100, 20);
		this.txtDirName.ControlName = "fsDirectory";
		this.txtDirName.Filter = null;
		this.txtDirName.Size = new System.Drawing.Size(416, 24);
		this.txtDirName.TabIndex = 1;
		// 
		// lblDirName
		// 
		this.lblDirName.AutoSize = true;
		this.lblDirName.Location = new System.Drawing.Point(21, 47);
		this.lblDirName.Name = "lblDirName";
		this.lblDirName.Size = new System.Drawing.Size(52, 13);
		this.lblDirName.TabIndex = 0;
		this.lblDirName.Text = "Directory:";
		// 
		// rbNewSambaFolder
		// 
		this.rbNewSambaFolder.AutoSize = true;
		// The dialog opens in new-share mode.
		this.rbNewSambaFolder.Checked = true;
		this.rbNewSambaFolder.Location = new System.Drawing.Point(6, 19);
		this.rbNewSambaFolder.Name = "rbNewSambaFolder";
		this.rbNewSambaFolder.Size = new System.Drawing.Size(276, 17);
		this.rbNewSambaFolder.TabIndex = 1;
		this.rbNewSambaFolder.TabStop = true;
		this.rbNewSambaFolder.Text = "Share a new folder with Samba (requires root access)";
		this.rbNewSambaFolder.UseVisualStyleBackColor = true;
		this.rbNewSambaFolder.CheckedChanged += new System.EventHandler(this.rbNewSambaFolder_CheckedChanged);
		// 
		// gbMountPoint
		// 
		this.gbMountPoint.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		this.gbMountPoint.Controls.Add(this.cbMountDrive);
		this.gbMountPoint.Controls.Add(this.rbMountToDrive);
		this.gbMountPoint.Controls.Add(this.rbUseUNCPaths);
		this.gbMountPoint.Location = new System.Drawing.Point(12, 382);
		this.gbMountPoint.Name = "gbMountPoint";
		this.gbMountPoint.Size = new System.Drawing.Size(510, 51);
		this.gbMountPoint.TabIndex = 3;
		this.gbMountPoint.TabStop = false;
		this.gbMountPoint.Text = "Location on Windows side";
		// 
		// cbMountDrive
		// 
		this.cbMountDrive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		// Items are filled only when rbMountToDrive becomes checked.
		this.cbMountDrive.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.cbMountDrive.FormattingEnabled = true;
		this.cbMountDrive.Location = new System.Drawing.Point(441, 18);
		this.cbMountDrive.Name = "cbMountDrive";
		this.cbMountDrive.Size = new System.Drawing.Size(63, 21);
		this.cbMountDrive.TabIndex = 3;
		// 
		// rbMountToDrive
		// 
		this.rbMountToDrive.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.rbMountToDrive.AutoSize = true;
		this.rbMountToDrive.Location = new System.Drawing.Point(287, 19);
		this.rbMountToDrive.Name = "rbMountToDrive";
		this.rbMountToDrive.Size = new System.Drawing.Size(144, 17);
		this.rbMountToDrive.TabIndex = 2;
		this.rbMountToDrive.TabStop = true;
		this.rbMountToDrive.Text = "Connect a network drive:";
		this.rbMountToDrive.UseVisualStyleBackColor = true;
		this.rbMountToDrive.CheckedChanged += new System.EventHandler(this.rbMountToDrive_CheckedChanged);
		// 
		// rbUseUNCPaths
		// 
		this.rbUseUNCPaths.AutoSize = true;
		// UNC access is the default, so cbMountDrive starts disabled.
		this.rbUseUNCPaths.Checked = true;
		this.rbUseUNCPaths.Location = new System.Drawing.Point(6, 19);
		this.rbUseUNCPaths.Name = "rbUseUNCPaths";
		this.rbUseUNCPaths.Size = new System.Drawing.Size(173, 17);
		this.rbUseUNCPaths.TabIndex = 1;
		this.rbUseUNCPaths.TabStop = true;
		this.rbUseUNCPaths.Text = "Use UNC path (\\\\server\\share)";
		this.rbUseUNCPaths.UseVisualStyleBackColor = true;
		// 
		// gbAuthentication
		// 
		this.gbAuthentication.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		this.gbAuthentication.Controls.Add(this.label1);
		this.gbAuthentication.Controls.Add(this.txtPassword);
		this.gbAuthentication.Controls.Add(this.cbUserName);
		this.gbAuthentication.Controls.Add(this.lblUserName);
		this.gbAuthentication.Controls.Add(this.lblPassword);
		this.gbAuthentication.Controls.Add(this.rbNonGuest);
		this.gbAuthentication.Controls.Add(this.lblWarning);
		this.gbAuthentication.Controls.Add(this.rbGuest);
		this.gbAuthentication.Location = new System.Drawing.Point(12, 209);
		this.gbAuthentication.Name = "gbAuthentication";
		this.gbAuthentication.Size = new System.Drawing.Size(510, 167);
		this.gbAuthentication.TabIndex = 3;
		this.gbAuthentication.TabStop = false;
		this.gbAuthentication.Text = "Authentication";
		// 
		// txtPassword
		// 
		this.txtPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		this.txtPassword.Location = new System.Drawing.Point(101, 111);
		this.txtPassword.Name = "txtPassword";
		this.txtPassword.PasswordChar = '*';
		this.txtPassword.Size = new System.Drawing.Size(403, 20);
		this.txtPassword.TabIndex = 4;
		// 
		// cbUserName
		// 
		this.cbUserName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		this.cbUserName.FormattingEnabled = true;
		this.cbUserName.Location = new System.Drawing.Point(101, 84);
		this.cbUserName.Name = "cbUserName";
		this.cbUserName.Size = new System.Drawing.Size(403, 21);
		this.cbUserName.TabIndex = 3;
		// Both events go to one handler so the description follows a user name whether it is
		// picked from the list or typed.
		this.cbUserName.SelectedIndexChanged += new System.EventHandler(this.cbUserName_TextChanged);
		this.cbUserName.TextChanged += new System.EventHandler(this.cbUserName_TextChanged);
		// 
		// lblUserName
		// 
		this.lblUserName.AutoSize = true;
		this.lblUserName.Location = new System.Drawing.Point(34, 87);
		this.lblUserName.Name = "lblUserName";
		this.lblUserName.Size = new System.Drawing.Size(61, 13);
		this.lblUserName.TabIndex = 0;
		this.lblUserName.Text = "User name:";
		// 
		// lblPassword
		// 
		this.lblPassword.AutoSize = true;
		this.lblPassword.Location = new System.Drawing.Point(34, 114);
		this.lblPassword.Name = "lblPassword";
		this.lblPassword.Size = new System.Drawing.Size(56, 13);
		this.lblPassword.TabIndex = 0;
		this.lblPassword.Text = "Password:";
		// 
		// rbNonGuest
		// 
		this.rbNonGuest.AutoSize = true;
		// Named credentials are the default; rbGuest has no handler of its own and relies on this
		// button's CheckedChanged, which fires on both check and uncheck.
		this.rbNonGuest.Checked = true;
		this.rbNonGuest.Location = new System.Drawing.Point(6, 61);
		this.rbNonGuest.Name = "rbNonGuest";
		this.rbNonGuest.Size = new System.Drawing.Size(145, 17);
		this.rbNonGuest.TabIndex = 2;
		this.rbNonGuest.TabStop = true;
		this.rbNonGuest.Text = "The following credentials:";
		this.rbNonGuest.UseVisualStyleBackColor = true;
		this.rbNonGuest.CheckedChanged += new System.EventHandler(this.rbNonGuest_CheckedChanged);
		// 
		// lblWarning
		// 
		this.lblWarning.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
		| System.Windows.Forms.AnchorStyles.Right)));
		this.lblWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.lblWarning.Location = new System.Drawing.Point(3, 134);
		this.lblWarning.Name = "lblWarning";
		this.lblWarning.Size = new System.Drawing.Size(501, 30);
		this.lblWarning.TabIndex = 0;
		this.lblWarning.Text = "Warning! The credentials specified here will be used to access ALL shares on the" +
			" same Linux computer. This is a limitation of Windows that cannot be avoided.";
		// 
		// rbGuest
		// 
		this.rbGuest.AutoSize = true;
		this.rbGuest.Location = new System.Drawing.Point(6, 38);
		this.rbGuest.Name = "rbGuest";
		this.rbGuest.Size = new System.Drawing.Size(95, 17);
		this.rbGuest.TabIndex = 1;
		this.rbGuest.Text = "Guest account";
		this.rbGuest.UseVisualStyleBackColor = true;
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(7, 18);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(319, 13);
		this.label1.TabIndex = 5;
		this.label1.Text = "Windows will use the following account to access the Linux folder:";
		// 
		// NewMountedFolderForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.ClientSize = new System.Drawing.Size(534, 483);
		this.Controls.Add(this.gbAuthentication);
		this.Controls.Add(this.gbMountPoint);
		this.Controls.Add(this.gbMountedFolder);
		this.Controls.Add(this.txtRemoteMachine);
		this.Controls.Add(this.lblRemoteMachine);
		// Maximum and minimum heights are both 521, so the form can only be resized horizontally.
		this.MaximumSize = new System.Drawing.Size(2000, 521);
		this.MinimumSize = new System.Drawing.Size(520, 521);
		this.Name = "NewMountedFolderForm";
		this.Text = "Mount a Shared Linux Folder";
		// Each call moves a control to the front, so the control set last, gbAuthentication, ends
		// frontmost.
		this.Controls.SetChildIndex(this.lblRemoteMachine, 0);
		this.Controls.SetChildIndex(this.txtRemoteMachine, 0);
		this.Controls.SetChildIndex(this.gbMountedFolder, 0);
		this.Controls.SetChildIndex(this.gbMountPoint, 0);
		this.Controls.SetChildIndex(this.gbAuthentication, 0);
		this.gbMountedFolder.ResumeLayout(false);
		this.gbMountedFolder.PerformLayout();
		this.gbMountPoint.ResumeLayout(false);
		this.gbMountPoint.PerformLayout();
		this.gbAuthentication.ResumeLayout(false);
		this.gbAuthentication.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	/// <summary>
	/// Win32 call returning a bitmask of drive letters in use, bit 0 for A, bit 1 for B and so on.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	static extern uint GetLogicalDrives();

	/// <summary>
	/// Result of the dialog; it stays null until OnAccept reaches the point where the record is
	/// built.
	/// </summary>
	public SharedFolderManager.SharedFolderRecord MountEntry;
	/// <summary>
	/// Source of stored credentials per host and of existing mount records used for the duplicate
	/// check.
	/// </summary>
	private SharedFolderManager mgr;
	System.ComponentModel.IContainer components;
	private Label lblRemoteMachine;
	private RemoteHostEditControl txtRemoteMachine;
	private GroupBox gbMountedFolder;
	private RadioButton rbExistingSambaFolder;
	private TextBox txtName;
	private Label lblName;
	private FolderSelector txtDirName;
	private Label lblDirName;
	private RadioButton rbNewSambaFolder;
	private Label lblNewRights;
	private ComboBox cbSambaFolders;
	private GroupBox gbMountPoint;
	private ComboBox cbMountDrive;
	private RadioButton rbMountToDrive;
	private RadioButton rbUseUNCPaths;
	private CheckBox cbAnonymous;
	private Label lblShare;
	private GroupBox gbAuthentication;
	private Label label1;
	private TextBox txtPassword;
	private ComboBox cbUserName;
	private Label lblUserName;
	private Label lblPassword;
	private RadioButton rbNonGuest;
	private Label lblWarning;
	private RadioButton rbGuest;

	/// <summary>
	/// Write-only; passes the name on to the host control's FilterByHostName.
	/// </summary>
	public string RemoteMachineName {
		set { 
			txtRemoteMachine.FilterByHostName (value);
		}
	}

	/// <summary>
	/// The setter calls the host-change handler directly, so shares, users and credentials follow
	/// the new host without depending on the control raising an event.
	/// </summary>
	public RemoteHostSettings RemoteHost {
		get { return txtRemoteMachine.Settings;}
		set { 
			txtRemoteMachine.Settings = value;
			txtRemoteMachine_SelectedIndexChanged (null, null);
		}
	}

	/// <summary>
	/// The handlers ignore sender and e, so calling them with nulls just brings enabled states and
	/// the rights description in line with the designer defaults.
	/// </summary>
	public ConnectShareDialog (SharedFolderManager manager)
	{
		InitializeComponent ();
		ControlLayout.ApplyProductName(new Control[] { lblNewRights });
		mgr = manager;
		rbNewSambaFolder_CheckedChanged (null, null);
		rbUsesSambaFolder_CheckedChanged (null, null);
		rbMountToDrive_CheckedChanged (null, null);
		rbNonGuest_CheckedChanged (null, null);
		UpdateDescription ();
	}

    /// <summary>
    /// Preselects a remote folder: offers it and its ancestors in txtDirName, switches to an
    /// existing share if one exports exactly this path, and otherwise fills the directory and share
    /// name for a new share. Null or empty input leaves the dialog unchanged.
    /// </summary>
    public void SetMountedPath(string location)
    {
        if (string.IsNullOrEmpty(location))
            return;
        List<string> locationPath = new List<string>();
        // This builds the location followed by each ancestor returned by PathHelper.GetParentPath,
        // stopping when it returns null or empty. For example, /home/u/src yields /home/u/src,
        // /home/u, /home and so on, so the user may share the folder itself or any parent of it.
        for (string cur = location; !string.IsNullOrEmpty (cur); cur = PathHelper.GetParentPath (cur))
			locationPath.Add(cur);
		txtDirName.Items = locationPath.ToArray ();
		// Restricts the directory selector to the built list of the folder and its ancestors.
		txtDirName.DropDownOnly = true;
		
		// Items that are not ShareEntry are skipped by the as cast; the first share whose path
		// matches wins.
		foreach (object o in cbSambaFolders.Items)
		{
			ShareEntry sf = o as ShareEntry;
			if (sf != null)
			{
				if (PathHelper.AreEqual(location, sf.SharePath, false))
				{
					rbExistingSambaFolder.Checked = true;
					cbSambaFolders.SelectedItem = o;
					// Returning here leaves txtDirName.Text and txtName untouched, as the
					// new-share fields are then disabled.
					return;
				}
			}
		}
		
		txtDirName.Text = location;
		// The share name defaults to the last path component, e.g. /home/u/src suggests src.
		txtName.Text = PathHelper.GetLastPathComponent(location);
	}

	/// <summary>
	/// Describes what a new share does to folder rights: with anonymous access the folder gets 777,
	/// otherwise ownership goes to the entered user, e.g. user pi gives "...changed to 'pi'".
	/// </summary>
	void UpdateDescription ()
	{
		if (cbAnonymous.Checked)
			lblNewRights.Text = "The folder will be given the '777' permissions (full access to everyone)";
		else
			lblNewRights.Text = "The owner of the folder will be changed to '" + cbUserName.Text + "'";
	}

	/// <summary>
	/// Enables the new-share fields only in new-share mode; it also runs when the button is
	/// unchecked because the other radio was picked.
	/// </summary>
	private void rbNewSambaFolder_CheckedChanged (object sender, EventArgs e)
	{
		lblDirName.Enabled = txtDirName.Enabled = lblName.Enabled = txtName.Enabled = cbAnonymous.Enabled = lblNewRights.Enabled = rbNewSambaFolder.Checked;
	}

	/// <summary>
	/// Enables the share list only in existing-share mode.
	/// </summary>
	private void rbUsesSambaFolder_CheckedChanged (object sender, EventArgs e)
	{
		lblShare.Enabled = cbSambaFolders.Enabled = rbExistingSambaFolder.Checked;
	}

	/// <summary>
	/// Points the folder selector at the new host, reloads both lists over one connection, then
	/// applies stored credentials. Each part swallows its own errors, so a host that cannot be
	/// reached still gets its credentials applied; if the connection fails before the Fixup calls,
	/// the lists keep their previous contents.
	/// </summary>
	private void txtRemoteMachine_SelectedIndexChanged (object sender, EventArgs e)
	{
		txtDirName.RemoteHost = txtRemoteMachine.Settings;
		try
		{
			RemoteHostSettings hostSettings = txtRemoteMachine.Settings;

			using (TargetController ln = HostHelpers.AppServices.HostConnectionFactory.OpenTarget (hostSettings, AccessFlags8.None, null))
			{
				FixupSambaFolderList (ln);
				FixupUsernameList (ln);
			}
		} catch
		{
		}
		
		try
		{
			string userName, password;
			// Looks up credentials stored for this host name; a non-empty user selects named
			// credentials and fills both fields, anything else selects guest.
			mgr.GetCredentials(txtRemoteMachine.Settings.HostName, out userName, out password);
			if (!string.IsNullOrEmpty(userName))
			{
				rbNonGuest.Checked = true;
				cbUserName.Text = userName;
				txtPassword.Text = password;
			}
			else
				rbGuest.Checked = true;

			// Set directly because the radio handler that also does this fires only when a radio
			// actually changes state.
			cbAnonymous.Checked = rbGuest.Checked;
		} catch
		{
		}
	}

	/// <summary>
	/// Lists the Samba shares by parsing smb.conf as INI text. Each line is trimmed, cut at the
	/// first '#' or ';', and skipped if empty; [name] lines set the current section, the global and
	/// printers sections are ignored, and a path key adds an entry. For example "[src]" followed by
	/// "Path = /home/u/src ; data" adds src with path /home/u/src. A path before any section header
	/// gets a null share name.
	/// </summary>
	private void FixupSambaFolderList (TargetController conn)
	{
		try
		{
			// Cleared first so shares of a previous host do not remain when a new one is read.
			cbSambaFolders.Items.Clear();
			string section = null;
			using (StringReader parser = new StringReader(conn.DownloadText("/etc/samba/smb.conf")))
			{
				for (;;)
				{
					string line = parser.ReadLine();
					if (line == null)
						break;
					line = line.Trim();
					int i = line.IndexOfAny(new char[]{'#', ';'});
					
					if (i != -1)
						line = line.Substring(0, i);
					
					if (line == "")
						continue;

					if (line.StartsWith("[") && line.EndsWith("]"))
					{
						section = line.Substring(1, line.Length-2);
						continue;
					}
					
					if (section == "global" || section == "printers")
						continue;
					
					i = line.IndexOf('=');
					if (i == -1)
						continue;
					
					// Key names are lowercased so Path and PATH also match; the value keeps its
					// case.
					string name = line.Substring(0, i).Trim().ToLower();
					string val = line.Substring(i+1).Trim();
					
					if (name == "path")
						cbSambaFolders.Items.Add(new ShareEntry() {ShareName = section, SharePath = val});
				}
			}
		}
		catch
		{
		}
	}

	/// <summary>
	/// Lists account names from /etc/passwd: after trimming and cutting at '#' or ';', each
	/// non-empty line contributes the text before its first colon, e.g.
	/// "root:x:0:0:root:/root:/bin/bash" gives root. Every account is listed, system ones included.
	/// </summary>
	private void FixupUsernameList (TargetController conn)
	{
		try
		{
			cbUserName.Items.Clear();
			using (StringReader parser = new StringReader(conn.DownloadText("/etc/passwd")))
			{
				for (;;)
				{
					string line = parser.ReadLine();
					if (line == null)
						break;
					line = line.Trim();
					int i = line.IndexOfAny(new char[]{'#', ';'});
					
					if (i != -1)
						line = line.Substring(0, i);
					
					if (line == "")
						continue;
					
					i = line.IndexOf(':');
					if (i != -1)
					cbUserName.Items.Add(line.Substring(0, i));
				}
			}
		}
		catch
		{
		}
	}


	/// <summary>
	/// Enables the drive list and, when drive mode is on, rebuilds it with the free letters from C
	/// to Z. The bit shifts for every letter, including A and B, so it always lines up with ch;
	/// e.g. a mask of 0x0C marks C and D as in use, making E: the first entry and the initial
	/// selection.
	/// </summary>
	private void rbMountToDrive_CheckedChanged (object sender, EventArgs e)
	{
		cbMountDrive.Enabled = rbMountToDrive.Checked;
		if (rbMountToDrive.Checked)
		{
			try
			{
				cbMountDrive.Items.Clear();
				UInt32 bit = 1;
				UInt32 driveMask = GetLogicalDrives();
				for (char ch = 'A'; ch <= 'Z'; ch++)
				{
					if (ch >= 'C' && (driveMask & bit) == 0)
						cbMountDrive.Items.Add(string.Format("{0}:", ch));
					bit <<= 1;
				}
				// With no free letter the list is empty, this assignment throws, and control goes
				// to the catch.
				cbMountDrive.SelectedIndex = 0;
			}
			catch
			{
				cbMountDrive.DropDownStyle = ComboBoxStyle.DropDownList;
			}
		}
	}

	/// <summary>
	/// Enables the credential fields only for named credentials and ties anonymous access to guest
	/// mode, since a guest connection needs a share that grants access to everyone.
	/// </summary>
	private void rbNonGuest_CheckedChanged (object sender, EventArgs e)
	{
		lblUserName.Enabled = cbUserName.Enabled = lblPassword.Enabled = txtPassword.Enabled = lblWarning.Enabled = rbNonGuest.Checked;
		cbAnonymous.Checked = rbGuest.Checked;
	}

	/// <summary>
	/// Validates the input, either creates a new share or checks an existing one on the host,
	/// rejects a folder already mounted from the same host, builds MountEntry and connects. Each
	/// validation failure is thrown as an Exception carrying a user-facing message; the catch shows
	/// it and resets DialogResult to None, which keeps a modal WinForms dialog open.
	/// </summary>
	protected override void OnAccept (object sender, EventArgs e)
	{
		RemoteHostSettings settings = txtRemoteMachine.Settings;
		try
		{
			string userName = null, password = null;
			// In guest mode both stay null, so no user name or password ends up in the record.
			if (rbNonGuest.Checked)
			{
				userName = cbUserName.Text;
				password = txtPassword.Text;
				// Only empty strings are rejected; a password of spaces passes.
				if (userName == "" || password == "")
					throw new Exception ("Please specify a valid user name and password");
			}
			
			string sharename;
			string pathname;
			bool shouldSetPassword = false;
			
			if (rbNewSambaFolder.Checked)
			{
				sharename = txtName.Text;
				pathname = txtDirName.Text;
				if (sharename == "")
					throw new Exception ("Please specify the name of a new share");
				// Share names are compared case-insensitively against the shares read from
				// smb.conf.
				foreach (ShareEntry c in cbSambaFolders.Items)
				{
					if (c != null && string.Compare (c.ShareName, sharename, true) == 0)
						throw new Exception ("A share with the same name already exists. \nPlease specify another name.");
				}
				
				// The remote path must be absolute in Linux form, i.e. start with '/'.
				if (!pathname.StartsWith ("/"))
					throw new Exception ("Please specify the absolute path of the remote directory to share");
				
				// Makes sure the sharing tools are available before any share is created.
				HostHelpers.AppServices.HostConnectionFactory.PathMapper.EnsureSharingTools (settings, false);

				using (TargetController ln = HostHelpers.AppServices.HostConnectionFactory.OpenTarget (settings, AccessFlags8.None, null))
				{
					// The delegate captures these locals, so it works with the values as they were
					// at accept.
					string shareUserName = cbUserName.Text;
					string sharePassword = txtPassword.Text;
					bool anonymousAccess = cbAnonymous.Checked;
					
					// The new-share test always holds inside this branch, so this comes down to
					// named credentials being chosen.
					if (rbNewSambaFolder.Checked && rbNonGuest.Checked)
						shouldSetPassword = true;
					
					List<InteractiveLinuxActionWindow.Stage> stages = new List<InteractiveLinuxActionWindow.Stage>();
					
					// The stage list mirrors the delegate's steps, so the password stage is listed
					// only when the password step runs.
					if (shouldSetPassword)
						stages.Add (new InteractiveLinuxActionWindow.Stage("Setting password", null));
					
					stages.Add (new InteractiveLinuxActionWindow.Stage("Creating new share", null));
					
					InteractiveLinuxActionWindow.RunActionInteractively<int>(ln,
						delegate (IBuildSettingsAccess cs)
						{
							if (shouldSetPassword)
							{
								SambaShareManager.SetSambaPassword (cs, ln, shareUserName, sharePassword);
								cs.SetEnabled (true);
							}

							// With anonymous access no owner user is passed; otherwise the share
							// is created for the entered user.
							SambaShareManager.CreateShare (cs, pathname, sharename, anonymousAccess, anonymousAccess ? null : shareUserName, ln.TempDirectory);
							SambaShareManager.EnsureHostReachable (cs, ln.RemoteSettings.HostName);
							SambaShareManager.EnsureSelinuxSambaAccess (cs);
							return 0;
						}
					, "Creating a Samba share", stages.ToArray());
				}
				
				// Switching to the new share means that if a later step fails and the dialog stays
				// open, the next accept takes the existing-share branch instead of creating the
				// share again.
				rbExistingSambaFolder.Checked = true;
				cbSambaFolders.Items.Add (new ShareEntry() {ShareName = sharename, SharePath = pathname});
				cbSambaFolders.SelectedIndex = cbSambaFolders.Items.Count-1;
			}
			else
			{
				// For an existing share, only reachability and SELinux access are checked on the
				// host.
				ShareEntry sf = cbSambaFolders.SelectedItem as ShareEntry;
				if (sf == null)
					throw new Exception ("Please select a shared folder from the list");
				sharename = sf.ShareName;
				pathname = sf.SharePath;

				using (TargetController conn = HostHelpers.AppServices.HostConnectionFactory.OpenTarget (settings, AccessFlags8.None, null))
				{
					InteractiveLinuxActionWindow.RunActionInteractively<int>(conn,
						delegate (IBuildSettingsAccess cs)
						{
							SambaShareManager.EnsureHostReachable (cs, conn.RemoteSettings.HostName);
							cs.SetEnabled (true);
							SambaShareManager.EnsureSelinuxSambaAccess (cs);
							return 0;
						}, "Checking SMB connection", new InteractiveLinuxActionWindow.Stage[] { new InteractiveLinuxActionWindow.Stage("Checking SMB connection", null), new InteractiveLinuxActionWindow.Stage("Checking SELinux", null) });
				}
			}			
			
			// A folder counts as already mounted when the host name matches exactly and the folder
			// path matches ignoring case.
			foreach (SharedFolderManager.SharedFolderRecord f in mgr.GetSharedUnixFolderRecords())
			{
				if (f.HostName == txtRemoteMachine.Settings.HostName && string.Compare(f.FolderPath, pathname, true) == 0)
					throw new Exception(string.Format("The directory is already mounted at {0} .", f.EffectivePath));
			}
        
			// MountEntry is assigned before the connection attempt, so it is already set if
			// ConnectWithPrompt throws. The drive letter is stored only in drive mode, and the
			// password only in encrypted form.
			MountEntry = new SharedFolderManager.SharedFolderRecord() {
				LocalNetworkDrive = rbMountToDrive.Checked ? cbMountDrive.Text : null,
				HostName = txtRemoteMachine.Settings.HostName,
				ShareName = sharename,
				FolderPath = pathname,
				UserName = userName,
				EncryptedPassword = password == null ? null : PasswordProtector.EncryptPassword(password, "PASSWORD_ENTROPY_PLACEHOLDER"),
			};

			//Make sure that the target machine is mounted
			NetworkConnection.ConnectWithPrompt (MountEntry.HostName, sharename, userName, password, MountEntry.LocalNetworkDrive, true);
		}
		catch (Exception ex)
		{
			// Showing the error and clearing DialogResult keeps the user's input for a retry.
			MessageDialogs.HandleException(ex);
			DialogResult = DialogResult.None;
		}
	}

	/// <summary>
	/// Keeps the rights description in step with the anonymous choice.
	/// </summary>
	private void cbAnonymous_CheckedChanged (object sender, EventArgs e)
	{
		UpdateDescription ();
	}

	/// <summary>
	/// Keeps the owner named in the description in step with the user name.
	/// </summary>
	private void cbUserName_TextChanged (object sender, EventArgs e)
	{
		UpdateDescription ();
	}

	/// <summary>
	/// Preselects how the share is reached from Windows for a path under it: a path on a drive
	/// letter selects that network drive, and a UNC path (\\host\share\...) selects the existing
	/// share of that name.
	/// </summary>
	public void SelectByWindowsPath (string windowsPath)
	{
		if (string.IsNullOrEmpty (windowsPath))
			return;
		// A drive path such as "e:\src" becomes "E:", matching the format the drive list uses.
		if (windowsPath.Length >= 2 && windowsPath[1] == ':' && char.IsLetter (windowsPath[0]))
		{
			string drive = char.ToUpper (windowsPath[0]) + ":";
			rbMountToDrive.Checked = true;
			// The drive of an existing mount is in use, so the list of free drives lacks it.
			int index = cbMountDrive.Items.IndexOf (drive);
			if (index < 0)
				index = cbMountDrive.Items.Add (drive);
			cbMountDrive.SelectedIndex = index;
		}
		else if (windowsPath.StartsWith (@"\\"))
		{
			rbUseUNCPaths.Checked = true;
			// E.g. "\\host\share\dir" splits into host, share and dir, and parts[1] is the share
			// name looked up; the host part is not compared with the selected host.
			string[] parts = windowsPath.Substring (2).Split ('\\');
			if (parts.Length < 2)
				return;
			for (int i = 0; i < cbSambaFolders.Items.Count; i++)
			{
				// The match ignores case, and items that are not ShareEntry or have no name are
				// skipped.
				if ((cbSambaFolders.Items[i] as ShareEntry)?.ShareName?.Equals (parts[1], StringComparison.InvariantCultureIgnoreCase) == true)
				{
					rbExistingSambaFolder.Checked = true;
					cbSambaFolders.SelectedIndex = i;
					break;
				}
			}
		}
	}

	/// <summary>
	/// Disposes the components container when there is one, then lets the base form release its own
	/// resources.
	/// </summary>
	protected override void Dispose (bool disposing)
	{
		if (disposing && components != null)
			components.Dispose ();
		base.Dispose (disposing);
	}
}
