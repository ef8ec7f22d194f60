partial class IntelliSenseDirectoriesPage
{
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.ListView lvDirectories;
    private System.Windows.Forms.ColumnHeader chDirectory;
    private System.Windows.Forms.Button btnAddRemote;
    private System.Windows.Forms.Button btnManualEdit;
    private System.Windows.Forms.Button btnRemove;
    private System.Windows.Forms.Button btnAddLocal;
    private System.Windows.Forms.ImageList ilDirectoryTypeIcons;
    private System.Windows.Forms.Button btnUp;
    private System.Windows.Forms.Button btnDown;
    private System.Windows.Forms.Button btnOpenLocal;
    private System.Windows.Forms.Button btnEdit;
    private System.Windows.Forms.Button btnReload;
    private System.Windows.Forms.Button btnReloadAll;
    private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
    private System.Windows.Forms.ToolStripMenuItem copyToolStripMenuItem;
    private SettingsGroupBox2 gbLocal;
    private System.Windows.Forms.Panel pnlLocal;
    private System.Windows.Forms.Button btnSwitchRemotePaths;

    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IntelliSenseDirectoriesPage));
        this.lvDirectories = new System.Windows.Forms.ListView();
        this.chDirectory = new System.Windows.Forms.ColumnHeader();
        this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
        this.copyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.ilDirectoryTypeIcons = new System.Windows.Forms.ImageList(this.components);
        this.btnEdit = new System.Windows.Forms.Button();
        this.btnAddRemote = new System.Windows.Forms.Button();
        this.btnRemove = new System.Windows.Forms.Button();
        this.btnAddLocal = new System.Windows.Forms.Button();
        this.btnReload = new System.Windows.Forms.Button();
        this.btnUp = new System.Windows.Forms.Button();
        this.btnDown = new System.Windows.Forms.Button();
        this.btnOpenLocal = new System.Windows.Forms.Button();
        this.btnManualEdit = new System.Windows.Forms.Button();
        this.btnReloadAll = new System.Windows.Forms.Button();
        this.btnSwitchRemotePaths = new System.Windows.Forms.Button();
        this.gbLocal = new SettingsGroupBox2();
        this.pnlLocal = new System.Windows.Forms.Panel();
        this.contextMenuStrip.SuspendLayout();
        this.gbLocal.SuspendLayout();
        this.pnlLocal.SuspendLayout();
        this.SuspendLayout();
        // 
        // lvDirectories
        // 
        this.lvDirectories.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lvDirectories.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.chDirectory});
        this.lvDirectories.ContextMenuStrip = this.contextMenuStrip;
        this.lvDirectories.FullRowSelect = true;
        this.lvDirectories.GridLines = true;
        this.lvDirectories.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
        this.lvDirectories.HideSelection = false;
        this.lvDirectories.Location = new System.Drawing.Point(0, 28);
        this.lvDirectories.Name = "lvDirectories";
        this.lvDirectories.Size = new System.Drawing.Size(692, 237);
        this.lvDirectories.SmallImageList = this.ilDirectoryTypeIcons;
        this.lvDirectories.TabIndex = 0;
        this.lvDirectories.UseCompatibleStateImageBehavior = false;
        this.lvDirectories.View = System.Windows.Forms.View.Details;
        this.lvDirectories.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lvDirectories_ItemSelectionChanged);
        this.lvDirectories.DoubleClick += new System.EventHandler(this.lvDirectories_DoubleClick);
        // 
        // chDirectory
        // 
        this.chDirectory.Text = "Directory";
        this.chDirectory.Width = 446;
        // 
        // contextMenuStrip
        // 
        this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.copyToolStripMenuItem});
        this.contextMenuStrip.Name = "contextMenuStrip";
        this.contextMenuStrip.Size = new System.Drawing.Size(103, 26);
        this.contextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip_Opening);
        // 
        // copyToolStripMenuItem
        // 
        this.copyToolStripMenuItem.Image = ((System.Drawing.Image)(resources.GetObject("copyToolStripMenuItem.Image")));
        this.copyToolStripMenuItem.Name = "copyToolStripMenuItem";
        this.copyToolStripMenuItem.Size = new System.Drawing.Size(102, 22);
        this.copyToolStripMenuItem.Text = "Copy";
        this.copyToolStripMenuItem.Click += new System.EventHandler(this.copyToolStripMenuItem_Click);
        // 
        // ilDirectoryTypeIcons
        // 
        this.ilDirectoryTypeIcons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("ilDirectoryTypeIcons.ImageStream")));
        this.ilDirectoryTypeIcons.TransparentColor = System.Drawing.Color.Transparent;
        this.ilDirectoryTypeIcons.Images.SetKeyName(0, "windows_vista_16.png");
        this.ilDirectoryTypeIcons.Images.SetKeyName(1, "tux16.png");
        this.ilDirectoryTypeIcons.Images.SetKeyName(2, "WarningHS.png");
        this.ilDirectoryTypeIcons.Images.SetKeyName(3, "tux_fast.png");
        // 
        // btnEdit
        // 
        this.btnEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnEdit.Enabled = false;
        this.btnEdit.Location = new System.Drawing.Point(698, 28);
        this.btnEdit.Name = "btnEdit";
        this.btnEdit.Size = new System.Drawing.Size(81, 23);
        this.btnEdit.TabIndex = 1;
        this.btnEdit.Text = "Edit";
        this.btnEdit.UseVisualStyleBackColor = true;
        this.btnEdit.Click += new System.EventHandler(this.btnEdit_Click);
        // 
        // btnAddRemote
        // 
        this.btnAddRemote.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnAddRemote.Location = new System.Drawing.Point(698, 144);
        this.btnAddRemote.Name = "bAddRemote";
        this.btnAddRemote.Size = new System.Drawing.Size(81, 23);
        this.btnAddRemote.TabIndex = 5;
        this.btnAddRemote.Text = "Add Remote";
        this.btnAddRemote.UseVisualStyleBackColor = true;
        this.btnAddRemote.Visible = false;
        this.btnAddRemote.Click += new System.EventHandler(this.btnAddRemote_Click);
        // 
        // btnRemove
        // 
        this.btnRemove.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnRemove.Enabled = false;
        this.btnRemove.Location = new System.Drawing.Point(698, 115);
        this.btnRemove.Name = "bRemove";
        this.btnRemove.Size = new System.Drawing.Size(81, 23);
        this.btnRemove.TabIndex = 4;
        this.btnRemove.Text = "Remove";
        this.btnRemove.UseVisualStyleBackColor = true;
        this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
        // 
        // btnAddLocal
        // 
        this.btnAddLocal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnAddLocal.Location = new System.Drawing.Point(698, 57);
        this.btnAddLocal.Name = "bAddLocal";
        this.btnAddLocal.Size = new System.Drawing.Size(81, 23);
        this.btnAddLocal.TabIndex = 2;
        this.btnAddLocal.Text = "Add Local";
        this.btnAddLocal.UseVisualStyleBackColor = true;
        this.btnAddLocal.Click += new System.EventHandler(this.btnAddLocal_Click);
        // 
        // btnReload
        // 
        this.btnReload.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnReload.Enabled = false;
        this.btnReload.Location = new System.Drawing.Point(698, 173);
        this.btnReload.Name = "bReload";
        this.btnReload.Size = new System.Drawing.Size(81, 23);
        this.btnReload.TabIndex = 6;
        this.btnReload.Text = "Reload";
        this.btnReload.UseVisualStyleBackColor = true;
        this.btnReload.Click += new System.EventHandler(this.btnReload_Click);
        // 
        // btnUp
        // 
        this.btnUp.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnUp.Enabled = false;
        this.btnUp.Location = new System.Drawing.Point(698, 202);
        this.btnUp.Name = "bUp";
        this.btnUp.Size = new System.Drawing.Size(81, 23);
        this.btnUp.TabIndex = 7;
        this.btnUp.Text = "Up";
        this.btnUp.UseVisualStyleBackColor = true;
        this.btnUp.Click += new System.EventHandler(this.btnUp_Click);
        // 
        // btnDown
        // 
        this.btnDown.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnDown.Enabled = false;
        this.btnDown.Location = new System.Drawing.Point(698, 231);
        this.btnDown.Name = "bDown";
        this.btnDown.Size = new System.Drawing.Size(81, 23);
        this.btnDown.TabIndex = 8;
        this.btnDown.Text = "Down";
        this.btnDown.UseVisualStyleBackColor = true;
        this.btnDown.Click += new System.EventHandler(this.btnDown_Click);
        // 
        // btnOpenLocal
        // 
        this.btnOpenLocal.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.btnOpenLocal.Enabled = false;
        this.btnOpenLocal.Location = new System.Drawing.Point(698, 86);
        this.btnOpenLocal.Name = "bOpenLocal";
        this.btnOpenLocal.Size = new System.Drawing.Size(81, 23);
        this.btnOpenLocal.TabIndex = 3;
        this.btnOpenLocal.Text = "Open Local";
        this.btnOpenLocal.UseVisualStyleBackColor = true;
        this.btnOpenLocal.Click += new System.EventHandler(this.btnOpenLocal_Click);
        // 
        // btnManualEdit
        // 
        this.btnManualEdit.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.btnManualEdit.Enabled = false;
        this.btnManualEdit.Image = ((System.Drawing.Image)(resources.GetObject("bEditCache.Image")));
        this.btnManualEdit.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnManualEdit.Location = new System.Drawing.Point(3, 32);
        this.btnManualEdit.Name = "bEditCache";
        this.btnManualEdit.Size = new System.Drawing.Size(776, 23);
        this.btnManualEdit.TabIndex = 100;
        this.btnManualEdit.Text = "Edit Remote Cache...";
        this.btnManualEdit.UseVisualStyleBackColor = true;
        this.btnManualEdit.Click += new System.EventHandler(this.btnManualEdit_Click);
        // 
        // btnReloadAll
        // 
        this.btnReloadAll.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.btnReloadAll.Image = ((System.Drawing.Image)(resources.GetObject("btnReloadAll.Image")));
        this.btnReloadAll.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnReloadAll.Location = new System.Drawing.Point(3, 3);
        this.btnReloadAll.Name = "btnReloadAll";
        this.btnReloadAll.Size = new System.Drawing.Size(776, 23);
        this.btnReloadAll.TabIndex = 101;
        this.btnReloadAll.Text = "Reload all directories";
        this.btnReloadAll.UseVisualStyleBackColor = true;
        this.btnReloadAll.Click += new System.EventHandler(this.btnReloadAll_Click);
        // 
        // btnSwitchRemotePaths
        // 
        this.btnSwitchRemotePaths.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.btnSwitchRemotePaths.Image = ((System.Drawing.Image)(resources.GetObject("btnSwitchRemotePaths.Image")));
        this.btnSwitchRemotePaths.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnSwitchRemotePaths.Location = new System.Drawing.Point(3, 61);
        this.btnSwitchRemotePaths.Name = "btnSwitchRemotePaths";
        this.btnSwitchRemotePaths.Size = new System.Drawing.Size(776, 23);
        this.btnSwitchRemotePaths.TabIndex = 102;
        this.btnSwitchRemotePaths.Text = "Switch to storing remote paths in .vcxproj file";
        this.btnSwitchRemotePaths.UseVisualStyleBackColor = true;
        this.btnSwitchRemotePaths.Click += new System.EventHandler(this.btnSwitchRemotePaths_Click);
        // 
        // gbLocal
        // 
        this.gbLocal.Controls.Add(this.lvDirectories);
        this.gbLocal.Controls.Add(this.btnAddRemote);
        this.gbLocal.Controls.Add(this.btnEdit);
        this.gbLocal.Controls.Add(this.btnRemove);
        this.gbLocal.Controls.Add(this.btnOpenLocal);
        this.gbLocal.Controls.Add(this.btnAddLocal);
        this.gbLocal.Controls.Add(this.btnDown);
        this.gbLocal.Controls.Add(this.btnReload);
        this.gbLocal.Controls.Add(this.btnUp);
        this.gbLocal.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gbLocal.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.gbLocal.GroupBoxBackColor = System.Drawing.SystemColors.Control;
        this.gbLocal.Location = new System.Drawing.Point(0, 0);
        this.gbLocal.Margin = new System.Windows.Forms.Padding(3, 6, 3, 3);
        this.gbLocal.MinimumSize = new System.Drawing.Size(0, 261);
        this.gbLocal.Name = "gbsDirectories";
        this.gbLocal.Padding = new System.Windows.Forms.Padding(12, 12, 3, 6);
        this.gbLocal.Size = new System.Drawing.Size(783, 274);
        this.gbLocal.TabIndex = 102;
        this.gbLocal.TabStop = false;
        this.gbLocal.Text = "Directories";
        // 
        // pnlLocal
        // 
        this.pnlLocal.AutoSize = true;
        this.pnlLocal.Controls.Add(this.btnReloadAll);
        this.pnlLocal.Controls.Add(this.btnManualEdit);
        this.pnlLocal.Controls.Add(this.btnSwitchRemotePaths);
        this.pnlLocal.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.pnlLocal.Location = new System.Drawing.Point(0, 274);
        this.pnlLocal.Name = "pnlRemote";
        this.pnlLocal.Size = new System.Drawing.Size(783, 87);
        this.pnlLocal.TabIndex = 9;
        this.pnlLocal.SizeChanged += new System.EventHandler(this.gbLocal_SizeChanged);
        // 
        // IntelliSenseDirectoriesPage
        // 
        this.Controls.Add(this.gbLocal);
        this.Controls.Add(this.pnlLocal);
        this.MinimumSize = new System.Drawing.Size(400, 320);
        this.Name = "IntelliSenseDirectoriesPage";
        this.Size = new System.Drawing.Size(783, 361);
        this.contextMenuStrip.ResumeLayout(false);
        this.gbLocal.ResumeLayout(false);
        this.pnlLocal.ResumeLayout(false);
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion
}
