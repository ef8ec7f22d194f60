/*
 * Shows a welcome dialog that loads typing, completion and search-scope settings from the engine
 * into its controls when built, and on OK writes them back with the auto-show choice, saves the
 * settings and closes. The engine-enabled checkbox is only read and written through EngineEnabled,
 * not saved by the OK handler.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

internal class WelcomeDialog : DialogBase2
{
    private CppLanguageEngine m_engine;
    private IContainer components;
    private Button button1;
    private Label label1;
    private PictureBox pictureBox1;
    private Label label2;
    private Label label3;
    private LinkLabel linkLabel1;
    private CheckBox cbAutoShow;
    private CheckBox cbAutoCompleteBrackets;
    private GroupBox groupBox1;
    private CheckBox cbEnableEngine;
    private ComboBox cbFindRefs;
    private ComboBox cbGoToDef;
    private Label label6;
    private ComboBox cbCompletionMode;
    private Label label5;
    private Label label4;

    /// <summary>
    /// Combo indices are cast straight to and from enum values, so item order must match the
    /// search-mode enum; completion index 1 means suggest while typing.
    /// </summary>
    public WelcomeDialog(CppLanguageEngine engine)
    {
        InitializeComponent();
        m_engine = engine;
        cbAutoCompleteBrackets.Checked = engine.Settings.TypingAssist.InsertMatchingBrackets;
        cbCompletionMode.SelectedIndex = engine.Settings.CodeCompletion.SuggestNamesWhileTyping ? 1 : 0;
        cbGoToDef.SelectedIndex = (int)engine.Settings.Indexing.Search.FindDefinitionScope;
        cbFindRefs.SelectedIndex = (int)engine.Settings.Indexing.Search.FindReferencesScope;
    }

    /// <summary>
    /// Lets the caller set and read the checkbox; nothing in this class saves it.
    /// </summary>
    public bool EngineEnabled
    {
        get { return cbEnableEngine.Checked; }
        set { cbEnableEngine.Checked = value; }
    }

    /// <summary>
    /// Settings change only here; closing the window any other way leaves them as they were.
    /// </summary>
    private void button1_Click(object sender, EventArgs e)
    {
        m_engine.Settings.TypingAssist.InsertMatchingBrackets = cbAutoCompleteBrackets.Checked;
        m_engine.Settings.CodeCompletion.SuggestNamesWhileTyping = cbCompletionMode.SelectedIndex == 1;
        m_engine.Settings.Indexing.Search.FindDefinitionScope = (CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode)cbGoToDef.SelectedIndex;
        m_engine.Settings.Indexing.Search.FindReferencesScope = (CppLanguageService.CppLanguageServiceSettings.ProjectSearchMode)cbFindRefs.SelectedIndex;
        m_engine.ShowWelcomeMessage = cbAutoShow.Checked;
        m_engine.Settings.Save();
        Close();
    }

    /// <summary>
    /// Opens a fixed web page through the shell.
    /// </summary>
    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        System.Diagnostics.Process.Start("http://vendor.example/news/engine/");
    }

    /// <summary>
    /// Releases designer components before the base form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the controls; cbFindRefs and cbGoToDef list three scopes whose order is cast to the
    /// search-mode enum.
    /// </summary>
    private void InitializeComponent()
    {
        ComponentResourceManager resources = new ComponentResourceManager(typeof(WelcomeDialog));
        this.button1 = new Button();
        this.label1 = new Label();
        this.label2 = new Label();
        this.pictureBox1 = new PictureBox();
        this.label3 = new Label();
        this.linkLabel1 = new LinkLabel();
        this.cbAutoShow = new CheckBox();
        this.cbAutoCompleteBrackets = new CheckBox();
        this.groupBox1 = new GroupBox();
        this.cbFindRefs = new ComboBox();
        this.cbGoToDef = new ComboBox();
        this.label6 = new Label();
        this.cbCompletionMode = new ComboBox();
        this.label5 = new Label();
        this.label4 = new Label();
        this.cbEnableEngine = new CheckBox();
        ((ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.groupBox1.SuspendLayout();
        this.SuspendLayout();
        // 
        // button1
        // 
        this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        this.button1.Location = new Point(485, 322);
        this.button1.Name = "button1";
        this.button1.Size = new Size(75, 23);
        this.button1.TabIndex = 0;
        this.button1.Text = "OK";
        this.button1.UseVisualStyleBackColor = true;
        this.button1.Click += new EventHandler(this.button1_Click);
        // 
        // label1
        // 
        this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.label1.Font = new Font("Microsoft Sans Serif", 15.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
        this.label1.Location = new Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new Size(548, 25);
        this.label1.TabIndex = 1;
        this.label1.Text = "Clang IntelliSense";
        this.label1.TextAlign = ContentAlignment.TopCenter;
        // 
        // label2
        // 
        this.label2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.label2.Location = new Point(123, 43);
        this.label2.Name = "label2";
        this.label2.Size = new Size(437, 36);
        this.label2.TabIndex = 3;
        this.label2.Text = "This version of VisualGDB comes with a new Clang-based IntelliSense engine that provides greater accuracy and supports refactoring and advanced code navigation.";
        // 
        // pictureBox1
        // 
        this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
        this.pictureBox1.Location = new Point(12, 43);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new Size(96, 96);
        this.pictureBox1.TabIndex = 2;
        this.pictureBox1.TabStop = false;
        // 
        // label3
        // 
        this.label3.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.label3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
        this.label3.Location = new Point(123, 86);
        this.label3.Name = "label3";
        this.label3.Size = new Size(437, 35);
        this.label3.TabIndex = 3;
        this.label3.Text = "You can customize various engine settings or disable the new engine via\r\nTools->Options->Text Editor->C/C++ (VisualGDB)";
        // 
        // linkLabel1
        // 
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Location = new Point(123, 130);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new Size(284, 13);
        this.linkLabel1.TabIndex = 5;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "Read more about the new Clang-based IntelliSense engine";
        this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
        // 
        // cbAutoShow
        // 
        this.cbAutoShow.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
        this.cbAutoShow.AutoSize = true;
        this.cbAutoShow.Checked = true;
        this.cbAutoShow.CheckState = CheckState.Checked;
        this.cbAutoShow.Location = new Point(18, 326);
        this.cbAutoShow.Name = "cbAutoShow";
        this.cbAutoShow.Size = new Size(224, 17);
        this.cbAutoShow.TabIndex = 6;
        this.cbAutoShow.Text = "Show this dialog when Visual Studio starts";
        this.cbAutoShow.UseVisualStyleBackColor = true;
        // 
        // cbAutoCompleteBrackets
        // 
        this.cbAutoCompleteBrackets.AutoSize = true;
        this.cbAutoCompleteBrackets.Location = new Point(16, 48);
        this.cbAutoCompleteBrackets.Name = "cbAutoCompleteBrackets";
        this.cbAutoCompleteBrackets.Size = new Size(274, 17);
        this.cbAutoCompleteBrackets.TabIndex = 2;
        this.cbAutoCompleteBrackets.Text = "Auto-complete brackets (e.g. add ')' when '(' is typed)";
        this.cbAutoCompleteBrackets.UseVisualStyleBackColor = true;
        // 
        // groupBox1
        // 
        this.groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.groupBox1.Controls.Add(this.cbFindRefs);
        this.groupBox1.Controls.Add(this.cbGoToDef);
        this.groupBox1.Controls.Add(this.label6);
        this.groupBox1.Controls.Add(this.cbCompletionMode);
        this.groupBox1.Controls.Add(this.label5);
        this.groupBox1.Controls.Add(this.label4);
        this.groupBox1.Controls.Add(this.cbEnableEngine);
        this.groupBox1.Controls.Add(this.cbAutoCompleteBrackets);
        this.groupBox1.Location = new Point(12, 150);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Size = new Size(548, 166);
        this.groupBox1.TabIndex = 4;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "Critical settings";
        // 
        // cbFindRefs
        // 
        this.cbFindRefs.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cbFindRefs.FormattingEnabled = true;
        this.cbFindRefs.Items.AddRange(new object[] {
            "Current project only",
            "Current project and referenced projects",
            "Entire solution"});
        this.cbFindRefs.Location = new Point(169, 125);
        this.cbFindRefs.Name = "cbFindRefs";
        this.cbFindRefs.Size = new Size(373, 21);
        this.cbFindRefs.TabIndex = 5;
        // 
        // cbGoToDef
        // 
        this.cbGoToDef.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cbGoToDef.FormattingEnabled = true;
        this.cbGoToDef.Items.AddRange(new object[] {
            "Current project only",
            "Current project and referenced projects",
            "Entire solution"});
        this.cbGoToDef.Location = new Point(169, 98);
        this.cbGoToDef.Name = "cbGoToDef";
        this.cbGoToDef.Size = new Size(373, 21);
        this.cbGoToDef.TabIndex = 4;
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new Point(13, 128);
        this.label6.Name = "label6";
        this.label6.Size = new Size(144, 13);
        this.label6.TabIndex = 3;
        this.label6.Text = "Scope of \"Find References\":";
        // 
        // cbCompletionMode
        // 
        this.cbCompletionMode.DropDownStyle = ComboBoxStyle.DropDownList;
        this.cbCompletionMode.FormattingEnabled = true;
        this.cbCompletionMode.Items.AddRange(new object[] {
            "When Ctrl-Space is pressed or '.' or '->' is typed",
            "Always when typing in code"});
        this.cbCompletionMode.Location = new Point(169, 73);
        this.cbCompletionMode.Name = "cbCompletionMode";
        this.cbCompletionMode.Size = new Size(373, 21);
        this.cbCompletionMode.TabIndex = 3;
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new Point(13, 101);
        this.label5.Name = "label5";
        this.label5.Size = new Size(139, 13);
        this.label5.TabIndex = 3;
        this.label5.Text = "Scope of \"Go to Definition\":";
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new Point(13, 76);
        this.label4.Name = "label4";
        this.label4.Size = new Size(151, 13);
        this.label4.TabIndex = 3;
        this.label4.Text = "Show code completion popup:";
        // 
        // cbEnableEngine
        // 
        this.cbEnableEngine.AutoSize = true;
        this.cbEnableEngine.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
        this.cbEnableEngine.Location = new Point(16, 25);
        this.cbEnableEngine.Name = "cbEnableEngine";
        this.cbEnableEngine.Size = new Size(321, 17);
        this.cbEnableEngine.TabIndex = 1;
        this.cbEnableEngine.Text = "Enable the engine by default for VisualGDB projects";
        this.cbEnableEngine.UseVisualStyleBackColor = true;
        // 
        // WelcomeDialog
        // 
        this.AcceptButton = this.button1;
        this.ClientSize = new Size(572, 357);
        this.Controls.Add(this.cbAutoShow);
        this.Controls.Add(this.linkLabel1);
        this.Controls.Add(this.groupBox1);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.pictureBox1);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.button1);
        this.FormBorderStyle = FormBorderStyle.FixedSingle;
        this.Name = "WelcomeDialog";
        this.Text = "Clang IntelliSense";
        ((ISupportInitialize)(this.pictureBox1)).EndInit();
        this.groupBox1.ResumeLayout(false);
        this.groupBox1.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
