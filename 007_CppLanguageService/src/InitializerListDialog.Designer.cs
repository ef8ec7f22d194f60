partial class InitializerListDialog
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

	#region Windows Form Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.grpBaseClasses = new System.Windows.Forms.GroupBox();
		this.grpCtorArguments = new System.Windows.Forms.GroupBox();
		this.ctorLayout = new System.Windows.Forms.TableLayoutPanel();
		this.groupBox2 = new System.Windows.Forms.GroupBox();
		this.cbStripPrefix = new System.Windows.Forms.CheckBox();
		this.cbFirstLetter = new System.Windows.Forms.ComboBox();
		this.txtPrefix = new System.Windows.Forms.TextBox();
		this.label2 = new System.Windows.Forms.Label();
		this.label1 = new System.Windows.Forms.Label();
		this.grpCtorArguments.SuspendLayout();
		this.groupBox2.SuspendLayout();
		this.SuspendLayout();
		// 
		// grpBaseClasses
		// 
		this.grpBaseClasses.AutoSize = true;
		this.grpBaseClasses.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
		this.grpBaseClasses.Dock = System.Windows.Forms.DockStyle.Top;
		this.grpBaseClasses.Location = new System.Drawing.Point(0, 0);
		this.grpBaseClasses.Name = "grpBaseClasses";
		this.grpBaseClasses.Padding = new System.Windows.Forms.Padding(15, 3, 3, 3);
		this.grpBaseClasses.Size = new System.Drawing.Size(560, 5);
		this.grpBaseClasses.TabIndex = 101;
		this.grpBaseClasses.TabStop = false;
		this.grpBaseClasses.Text = "Inherited constructors";
		// 
		// grpCtorArguments
		// 
		this.grpCtorArguments.AutoSize = true;
		this.grpCtorArguments.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
		this.grpCtorArguments.Controls.Add(this.ctorLayout);
		this.grpCtorArguments.Dock = System.Windows.Forms.DockStyle.Top;
		this.grpCtorArguments.Location = new System.Drawing.Point(0, 5);
		this.grpCtorArguments.Name = "groupBox1";
		this.grpCtorArguments.Padding = new System.Windows.Forms.Padding(15, 3, 3, 10);
		this.grpCtorArguments.Size = new System.Drawing.Size(560, 57);
		this.grpCtorArguments.TabIndex = 102;
		this.grpCtorArguments.TabStop = false;
		this.grpCtorArguments.Text = "Rename and route arguments";
		// 
		// ctorLayout
		// 
		this.ctorLayout.AutoSize = true;
		this.ctorLayout.ColumnCount = 4;
		this.ctorLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
		this.ctorLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
		this.ctorLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
		this.ctorLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
		this.ctorLayout.Dock = System.Windows.Forms.DockStyle.Top;
		this.ctorLayout.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
		this.ctorLayout.Location = new System.Drawing.Point(15, 16);
		this.ctorLayout.Name = "tableLayoutPanel1";
		this.ctorLayout.Padding = new System.Windows.Forms.Padding(0, 0, 0, 5);
		this.ctorLayout.RowCount = 1;
		this.ctorLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
		this.ctorLayout.Size = new System.Drawing.Size(542, 31);
		this.ctorLayout.TabIndex = 0;
		// 
		// groupBox2
		// 
		this.groupBox2.Controls.Add(this.cbStripPrefix);
		this.groupBox2.Controls.Add(this.cbFirstLetter);
		this.groupBox2.Controls.Add(this.txtPrefix);
		this.groupBox2.Controls.Add(this.label2);
		this.groupBox2.Controls.Add(this.label1);
		this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
		this.groupBox2.Location = new System.Drawing.Point(0, 62);
		this.groupBox2.Name = "groupBox2";
		this.groupBox2.Size = new System.Drawing.Size(560, 72);
		this.groupBox2.TabIndex = 103;
		this.groupBox2.TabStop = false;
		this.groupBox2.Text = "New field syntax";
		// 
		// cbStripPrefix
		// 
		this.cbStripPrefix.AutoSize = true;
		this.cbStripPrefix.Location = new System.Drawing.Point(15, 46);
		this.cbStripPrefix.Name = "cbStripPrefix";
		this.cbStripPrefix.Size = new System.Drawing.Size(281, 17);
		this.cbStripPrefix.TabIndex = 105;
		this.cbStripPrefix.Text = "Remove _ and other prefixes before adding new prefix";
		this.cbStripPrefix.UseVisualStyleBackColor = true;
		// 
		// cbFirstLetter
		// 
		this.cbFirstLetter.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.cbFirstLetter.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
		this.cbFirstLetter.FormattingEnabled = true;
		this.cbFirstLetter.Items.AddRange(new object[] {
            "Do not change",
            "Convert to uppercase",
            "Convert to lowercase"});
		this.cbFirstLetter.Location = new System.Drawing.Point(425, 20);
		this.cbFirstLetter.Name = "cbFirstLetter";
		this.cbFirstLetter.Size = new System.Drawing.Size(129, 21);
		this.cbFirstLetter.TabIndex = 104;
		// 
		// txtPrefix
		// 
		this.txtPrefix.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
		this.txtPrefix.Location = new System.Drawing.Point(78, 20);
		this.txtPrefix.Name = "txtPrefix";
		this.txtPrefix.Size = new System.Drawing.Size(280, 20);
		this.txtPrefix.TabIndex = 1;
		// 
		// label2
		// 
		this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
		this.label2.AutoSize = true;
		this.label2.Location = new System.Drawing.Point(364, 23);
		this.label2.Name = "label2";
		this.label2.Size = new System.Drawing.Size(55, 13);
		this.label2.TabIndex = 0;
		this.label2.Text = "First letter:";
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new System.Drawing.Point(12, 23);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(60, 13);
		this.label1.TabIndex = 0;
		this.label1.Text = "Field prefix:";
		// 
		// InitializerListDialog
		// 
		this.AutoSize = true;
		this.ClientSize = new System.Drawing.Size(560, 188);
		this.Controls.Add(this.groupBox2);
		this.Controls.Add(this.grpCtorArguments);
		this.Controls.Add(this.grpBaseClasses);
		this.Name = "BuildInitializerListForm";
		this.Text = "Build initializer list";
		this.Controls.SetChildIndex(this.grpBaseClasses, 0);
		this.Controls.SetChildIndex(this.grpCtorArguments, 0);
		this.Controls.SetChildIndex(this.groupBox2, 0);
		this.grpCtorArguments.ResumeLayout(false);
		this.grpCtorArguments.PerformLayout();
		this.groupBox2.ResumeLayout(false);
		this.groupBox2.PerformLayout();
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	#endregion
}
