/*
 * Shows a DynamicTreeBrowser under a toolbar that switches between a search-scope picker and a
 * progress display with a cancel button. AttachSession connects a backend and loads the scope
 * selection from its host settings. After that, each change in the combo box writes the settings
 * back and saves them. The tree browser reports toolbar changes, errors and progress through the
 * three handlers registered in InitializeComponent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

public class TreeBrowserControl : UserControl
{
    public static TreeBrowserFactory Factory;
    private ImageList imageList;
    private JalsaVioBackend backend;
    /// <summary>
    /// Combo box index of "Current file", which is stored as TreeBrowserLocalOnlyMode rather than
    /// as a FindReferencesScope value; the code uses the literal 3.
    /// </summary>
    private const int LocalOnlyScopeIndex = 3;
    /// <summary>
    /// Set while AttachSession loads the selection so the change handler does not write the value
    /// straight back and save it.
    /// </summary>
    private bool updatingScope;
    /// <summary>
    /// The scope notice is shown once per control instance.
    /// </summary>
    private bool scopeChangeNotified;
    private IContainer components;
    private DynamicTreeBrowser treeBrowser;
    private ToolStrip toolStrip;
    private ToolStripLabel progressLabel;
    private ToolStripProgressBar progressBar;
    private ToolStripButton cancelButton;
    private ToolStripLabel scopeLabel;
    private ToolStripComboBox scopeComboBox;

    public TreeBrowserControl()
    {
        InitializeComponent();
        Text = "Tree Browser [Clang]";
        DisplayHelper.e(toolStrip, true);
    }

    internal void AttachSession(JalsaVioBackend session)
    {
        backend = session;
        session.IsWindowHandle(treeBrowser.m());
        try
        {
            updatingScope = true;
            if (session.HostInstance.Settings.Indexing.Search.TreeBrowserLocalOnlyMode)
                scopeComboBox.SelectedIndex = 3;
            else
                scopeComboBox.SelectedIndex = (int)session.HostInstance.Settings.Indexing.Search.FindReferencesScope;
        }
        finally
        {
            updatingScope = false;
        }
        
        try
        {
            AppearanceOptions appearance = session.GetSettingsStore();
            treeBrowser.ForeColor = appearance.f;
        }
        catch{}
        imageList = session.ImageList;
    }

    internal void SelectNode(DynamicTreeBrowser.TreeSource source)
    {
        treeBrowser.o1(source);
    }

    private void cancelButton_Click(object sender, EventArgs e)
    {
        treeBrowser.r();
    }

    private void OnTreeError(Exception ex, ref bool handled)
    {
        handled = true;
        CppLanguageEngine.ReportException(ex, true);
    }

    /// <summary>
    /// While busy, the progress items replace the scope picker. A progress outside 0..1 shows a
    /// marquee; otherwise it is scaled to Maximum 1000, so 0.25 gives 250. When idle, focus returns
    /// to the tree.
    /// </summary>
    private void OnProgressChanged(bool busy, string status, double progress)
    {
        progressLabel.Visible = cancelButton.Visible = progressBar.Visible = busy;
        scopeLabel.Visible = scopeComboBox.Visible = !busy;
        progressLabel.Text = status;
        if (progress < 0.0 || progress > 1.0)
            progressBar.Style = ProgressBarStyle.Marquee;
        else
        {
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Value = (int)(progress * progressBar.Maximum);
        }

        if(!busy)
            treeBrowser.Focus();
    }

    /// <summary>
    /// The buttons are inserted at the start of the toolbar, before the scope label, in the given
    /// order.
    /// </summary>
    private void OnToolbarUpdate(bool visible, ToolStripButton[] buttons)
    {
        toolStrip.Visible = visible;
        if (buttons != null)
        {
            for (int x = 0; x < buttons.Length; x++)
                toolStrip.Items.Insert(x, buttons[x]);
        }
    }

    /// <summary>
    /// Ignored until a backend is attached. Example: index 1 turns local-only mode off and stores
    /// enum value 1 as the scope; index 3 only turns local-only mode on and leaves the stored scope
    /// unchanged.
    /// </summary>
    private void scopeComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (!updatingScope && backend != null)
        {
            if (scopeComboBox.SelectedIndex == 3)
                backend.HostInstance.Settings.Indexing.Search.TreeBrowserLocalOnlyMode = true;
            else
            {
                backend.HostInstance.Settings.Indexing.Search.TreeBrowserLocalOnlyMode = false;
                backend.HostInstance.Settings.Indexing.Search.FindReferencesScope = (CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode)scopeComboBox.SelectedIndex;
            }

            if (!scopeChangeNotified)
            {
                scopeChangeNotified = true;
                MessageBox.Show("The new scope will take effect for new searches only", "Clang IntelliSense", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            // Settings are saved on every change that is written back, including the first one,
            // after the notice is closed.
            backend.HostInstance.Settings.Save();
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
        var componentResourceManager = new ComponentResourceManager(typeof(TreeBrowserControl));
        toolStrip = new ToolStrip();
        scopeLabel = new ToolStripLabel();
        scopeComboBox = new ToolStripComboBox();
        progressLabel = new ToolStripLabel();
        progressBar = new ToolStripProgressBar();
        cancelButton = new ToolStripButton();
        treeBrowser = new DynamicTreeBrowser();
        toolStrip.SuspendLayout();
        SuspendLayout();
        toolStrip.Items.AddRange(new ToolStripItem[]
				{ scopeLabel, scopeComboBox, progressBar, cancelButton, progressLabel});
        toolStrip.Location = new Point(0, 0);
        toolStrip.Name = "toolStrip1";
        toolStrip.Size = new Size(517, 25);
        toolStrip.TabIndex = 4;
        toolStrip.Text = "toolStrip1";
        scopeLabel.Name = "toolStripLabel1";
        scopeLabel.Size = new Size(42, 22);
        scopeLabel.Text = "Scope:";
        scopeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        scopeComboBox.Items.AddRange(new object[]
				{ "Current project", "Project + dependencies", "Entire solution", "Current file"});
        scopeComboBox.Name = "cbSearchScope";
        scopeComboBox.Size = new Size(121, 25);
        scopeComboBox.SelectedIndexChanged += new EventHandler(scopeComboBox_SelectedIndexChanged);
        progressLabel.Name = "tslblProgress";
        progressLabel.Size = new Size(59, 22);
        progressLabel.Text = "Loading...";
        progressLabel.Visible = false;
        progressBar.Maximum = 1000;
        progressBar.Name = "toolStripProgressBar1";
        progressBar.Size = new Size(100, 22);
        progressBar.Visible = false;
        cancelButton.DisplayStyle = ToolStripItemDisplayStyle.Image;
        cancelButton.Image = (Image)componentResourceManager.GetObject("tsbtnCancel.Image");
        cancelButton.ImageTransparentColor = Color.Magenta;
        cancelButton.Name = "tsbtnCancel";
        cancelButton.Size = new Size(23, 22);
        cancelButton.Text = "Cancel";
        cancelButton.Visible = false;
        cancelButton.Click += new EventHandler(cancelButton_Click);
        treeBrowser.Dock = DockStyle.Fill;
        treeBrowser.Location = new Point(0, 25);
        treeBrowser.Name = "dynamicTreeBrowser1";
        treeBrowser.Size = new Size(517, 326);
        treeBrowser.TabIndex = 0;
        treeBrowser.d1(new DynamicTreeBrowser.TreeToolbarUpdateHandler(OnToolbarUpdate));
        treeBrowser.k1(new DynamicTreeBrowser.TreeErrorHandler(OnTreeError));
        treeBrowser.t1(new DynamicTreeBrowser.TreeProgressHandler(OnProgressChanged));
        AutoScaleDimensions = new SizeF(6f, 13f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(treeBrowser);
        Controls.Add(toolStrip);
        Name = "TreeBrowserControl";
        Size = new Size(517, 351);
        toolStrip.ResumeLayout(false);
        toolStrip.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    public delegate TreeBrowserControl TreeBrowserFactory();
}
