partial class ImportFrameworkForm
{
    #region Windows Forms Designer Generated Code
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.TextBox txtFrameworkName;
    private System.Windows.Forms.Label label2;
    private FolderSelector rootDirectory;
    private System.Windows.Forms.Label label3;
    private ListEditorControl ndkDirsEditor;
    private System.Windows.Forms.Label label4;
    private ListEditorControl javaDirsEditor;
    private System.Windows.Forms.CheckBox cbCopyFramework;

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.label1 = new System.Windows.Forms.Label();
        this.txtFrameworkName = new System.Windows.Forms.TextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.rootDirectory = new FolderSelector();
        this.label3 = new System.Windows.Forms.Label();
        this.ndkDirsEditor = new ListEditorControl();
        this.label4 = new System.Windows.Forms.Label();
        this.javaDirsEditor = new ListEditorControl();
        this.cbCopyFramework = new System.Windows.Forms.CheckBox();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(10, 15);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(123, 13);
        this.label1.TabIndex = 101;
        this.label1.Text = "Framework/library name:";
        // 
        // txtFrameworkName
        // 

        this.txtFrameworkName.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                    | System.Windows.Forms.AnchorStyles.Right);
        this.txtFrameworkName.Location = new System.Drawing.Point(139, 12);
        this.txtFrameworkName.Name = "txtFrameworkName";
        this.txtFrameworkName.Size = new System.Drawing.Size(387, 20);
        this.txtFrameworkName.TabIndex = 1;
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(12, 42);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(76, 13);
        this.label2.TabIndex = 101;
        this.label2.Text = "Root directory:";
        // 
        // rootDirectory
        // 
        this.rootDirectory.Anchor =
            ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
        this.rootDirectory.Location = new System.Drawing.Point(141, 38);
        this.rootDirectory.MinimumSize = new System.Drawing.Size(100, 20);
        this.rootDirectory.ControlName = "fsRootDirectory";
        this.rootDirectory.RemoteHost = null;
        this.rootDirectory.Size = new System.Drawing.Size(385, 23);
        this.rootDirectory.TabIndex = 2;
        this.rootDirectory.SelectionChanged += new System.EventHandler(this.rootDirectory_SelectionChanged);
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(12, 71);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(121, 13);
        this.label3.TabIndex = 101;
        this.label3.Text = "NDK module directories:";
        // 
        // ndkDirsEditor
        // 
        this.ndkDirsEditor.Anchor =
            ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
        this.ndkDirsEditor.ListType = ListEditorControl.EditorKind.Directory;
        this.ndkDirsEditor.Location = new System.Drawing.Point(141, 67);
        this.ndkDirsEditor.MinimumSize = new System.Drawing.Size(150, 20);
        this.ndkDirsEditor.ControlName = "fsNdkDirs";
        this.ndkDirsEditor.Separator = ";";
        this.ndkDirsEditor.Size = new System.Drawing.Size(385, 23);
        this.ndkDirsEditor.TabIndex = 3;
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(12, 100);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(114, 13);
        this.label4.TabIndex = 101;
        this.label4.Text = "Java library directories:";
        // 
        // javaDirsEditor
        // 
        this.javaDirsEditor.Anchor =
            ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                | System.Windows.Forms.AnchorStyles.Right)));
        this.javaDirsEditor.ListType = ListEditorControl.EditorKind.Directory;
        this.javaDirsEditor.Location = new System.Drawing.Point(141, 96);
        this.javaDirsEditor.MinimumSize = new System.Drawing.Size(150, 20);
        this.javaDirsEditor.ControlName = "fsJavaDirs";
        this.javaDirsEditor.Separator = ";";
        this.javaDirsEditor.Size = new System.Drawing.Size(385, 23);
        this.javaDirsEditor.TabIndex = 4;
        // 
        // cbCopyFramework
        // 
        this.cbCopyFramework.AutoSize = true;
        this.cbCopyFramework.Location = new System.Drawing.Point(15, 125);
        this.cbCopyFramework.Name = "cbCopyFramework";
        this.cbCopyFramework.Size = new System.Drawing.Size(311, 17);
        this.cbCopyFramework.TabIndex = 5;
        this.cbCopyFramework.Text = "Copy framework into the {ProductName} framework directory";
        this.cbCopyFramework.UseVisualStyleBackColor = true;
        // 
        // ImportFrameworkForm
        // 
        this.ClientSize = new System.Drawing.Size(538, 181);
        this.Controls.Add(this.cbCopyFramework);
        this.Controls.Add(this.javaDirsEditor);
        this.Controls.Add(this.ndkDirsEditor);
        this.Controls.Add(this.rootDirectory);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.txtFrameworkName);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.label1);

        this.MinimumSize = new System.Drawing.Size(330, 219);
        this.Name = "ImportFrameworkForm";
        this.Text = "Import Android Framework";

        this.Controls.SetChildIndex(this.label1, 0);
        this.Controls.SetChildIndex(this.label2, 0);
        this.Controls.SetChildIndex(this.label3, 0);
        this.Controls.SetChildIndex(this.txtFrameworkName, 0);
        this.Controls.SetChildIndex(this.label4, 0);
        this.Controls.SetChildIndex(this.rootDirectory, 0);
        this.Controls.SetChildIndex(this.ndkDirsEditor, 0);
        this.Controls.SetChildIndex(this.javaDirsEditor, 0);
        this.Controls.SetChildIndex(this.cbCopyFramework, 0);

        this.ResumeLayout(false);
        this.PerformLayout();
    }
    #endregion
}
