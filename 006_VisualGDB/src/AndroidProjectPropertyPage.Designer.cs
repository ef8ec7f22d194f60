using System.Windows.Forms;

partial class AndroidProjectPropertyPage
{
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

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
        gbsProjectDir = new SettingsGroupBox2();
        label1 = new Label();
        radioButton1 = new RadioButton();
        radioButton2 = new RadioButton();
        fdProjectPath = new PathTextBox();
        gbsProjectDir.SuspendLayout();
        SuspendLayout();
        // 
        // gbsProjectDir
        // 
        gbsProjectDir.Controls.Add(label1);
        gbsProjectDir.Controls.Add(radioButton1);
        gbsProjectDir.Controls.Add(radioButton2);
        gbsProjectDir.Controls.Add(fdProjectPath);
        gbsProjectDir.Dock = DockStyle.Fill;
        gbsProjectDir.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 186);
        gbsProjectDir.GroupBoxBackColor = System.Drawing.SystemColors.Control;
        gbsProjectDir.Location = new System.Drawing.Point(0, 0);
        gbsProjectDir.Margin = new Padding(3, 6, 3, 3);
        gbsProjectDir.MinimumSize = new System.Drawing.Size(0, 96);
        gbsProjectDir.Name = "gbsProjectDir";
        gbsProjectDir.Padding = new Padding(12, 12, 3, 6);
        gbsProjectDir.Size = new System.Drawing.Size(330, 111);
        gbsProjectDir.TabIndex = 24;
        gbsProjectDir.TabStop = false;
        gbsProjectDir.Text = "Project directory";
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new System.Drawing.Point(15, 34);
        label1.Name = "label1";
        label1.Size = new System.Drawing.Size(305, 13);
        label1.TabIndex = 0;
        label1.Text = "Andriod project location (directory with AndriodManifest.xml file):";
        // 
        // radioButton1
        // 
        radioButton1.AutoSize = true;
        radioButton1.Location = new System.Drawing.Point(18, 52);
        radioButton1.Name = "radioButton1";
        radioButton1.Size = new System.Drawing.Size(208, 17);
        radioButton1.TabIndex = 1;
        radioButton1.TabStop = true;
        radioButton1.Text = "Same as Visual Studio project directory";
        radioButton1.UseVisualStyleBackColor = true;
        radioButton1.CheckedChanged += Notify;
        // 
        // radioButton2
        // 
        radioButton2.AutoSize = true;
        radioButton2.Location = new System.Drawing.Point(18, 78);
        radioButton2.Name = "radioButton2";
        radioButton2.Size = new System.Drawing.Size(54, 17);
        radioButton2.TabIndex = 2;
        radioButton2.TabStop = true;
        radioButton2.Text = "Other:";
        radioButton2.UseVisualStyleBackColor = true;
        radioButton2.CheckedChanged += radioButton2_CheckedChanged;
        // 
        // fdProjectPath
        // 
        fdProjectPath.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        fdProjectPath.Enabled = false;
        fdProjectPath.FileDialogFilter = "AndroidManifest.xml|AndroidManifest.xml";
        fdProjectPath.Location = new System.Drawing.Point(84, 75);
        fdProjectPath.MinimumSize = new System.Drawing.Size(150, 20);
        fdProjectPath.Name = "fdProjectPath";
        fdProjectPath.PromptTemplate = null;
        fdProjectPath.Size = new System.Drawing.Size(240, 24);
        fdProjectPath.TabIndex = 3;
        fdProjectPath.FixSelectedPath += new PathTextBox.PathChangedHandler(fdProjectPath_PathChosen);
        fdProjectPath.PathChanged += Notify;
        // 
        // AndroidProjectPropertyPage
        // 
        Controls.Add(gbsProjectDir);
        MinimumSize = new System.Drawing.Size(330, 111);
        Name = "AndroidProjectPropertyPage";
        Size = new System.Drawing.Size(330, 111);
        gbsProjectDir.ResumeLayout(false);
        gbsProjectDir.PerformLayout();
        ResumeLayout(false);

    }

    #endregion

    private SettingsGroupBox2 gbsProjectDir;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.RadioButton radioButton1;
    private System.Windows.Forms.RadioButton radioButton2;
    private PathTextBox fdProjectPath;
}
