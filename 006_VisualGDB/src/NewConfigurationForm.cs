/*
 * Lets the user pick a name and a source for a new project configuration. The constructor proposes
 * a name from the base configuration by incrementing its trailing number. It also fills the
 * platform list from the context's settings resolvers. After the dialog closes, the caller reads
 * NewConfigurationName and TargetPlatform. A null TargetPlatform means the new configuration is a
 * copy of the current one.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal class NewConfigurationForm : BaseForm
{
  private System.ComponentModel.IContainer components;
  private Label label1;
  private TextBox txtConfigName;
  private OptionRadioButton rbCopy;
  private OptionRadioButton rbCustom;
  private Label label2;
  private ComboBox cbPlatform;
  private Panel pnlCustom;
  private Label label3;

  public NewConfigurationForm(ProjectContext3 context, IProjectConfigurationView baseOnConfiguration)
  {
    InitializeComponent();
    ControlLayout.ApplyProductName(new Control[] { label3 });

    try
    {
      string newName = baseOnConfiguration.Project.Name;
      if (string.IsNullOrEmpty(newName))
        newName = "New Configuration";
      else
      {
        // The loop walks back over trailing digits, so "Debug" becomes "Debug2" and "Release9"
        // becomes "Release10"; a digit run too long for int makes int.Parse throw, and the catch
        // falls back to "<project> (Copy)".
        int digitsStart = newName.Length;
        while (digitsStart > 0 && newName[digitsStart - 1] >= '0' && newName[digitsStart - 1] <= '9')
          digitsStart--;

        if (digitsStart == newName.Length)
          newName += "2";
        else
          newName = newName.Substring(0, digitsStart) + (int.Parse(newName.Substring(digitsStart)) + 1).ToString();
      }

      txtConfigName.Text = newName;
    }
    catch
    {
      txtConfigName.Text = baseOnConfiguration.Project.ToString() + " (Copy)";
    }

    IEnumerable<ISettingsResolver> resolvers = context.GetSettingsResolvers();
    if (resolvers != null)
    {
      foreach (var resolver in resolvers)
        cbPlatform.Items.Add(resolver);
    }

    // With no resolvers the "different platform" option is disabled and nothing is selected, so
    // TargetPlatform can only return null.
    if (cbPlatform.Items.Count == 0)
    {
      rbCustom.Enabled = false;
      return;
    }

    cbPlatform.SelectedIndex = 0;
  }

  private void rbCopy_CheckedChanged(object sender, EventArgs e)
  {
    // Wired to rbCustom.CheckedChanged, so the platform panel is usable only while the custom
    // option is checked.
    pnlCustom.Enabled = rbCustom.Checked;
  }

  /// <summary>
  /// Gets the target platform the new configuration should use. 
  /// Null indicates that the new configuration should be based on the current platform.
  /// </summary>
  public ISettingsResolver TargetPlatform
  {
    get { return rbCopy.Checked ? null : cbPlatform.SelectedItem as ISettingsResolver; }
  }

  public string NewConfigurationName => txtConfigName.Text;

  protected override void Dispose(bool disposing)
  {
    if (disposing && components != null)
      components.Dispose();
    base.Dispose(disposing);
  }

  private void InitializeComponent()
  {
    System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NewConfigurationForm));
    this.label1 = new System.Windows.Forms.Label();
    this.txtConfigName = new System.Windows.Forms.TextBox();
    this.rbCopy = new OptionRadioButton();
    this.rbCustom = new OptionRadioButton();
    this.label2 = new System.Windows.Forms.Label();
    this.cbPlatform = new System.Windows.Forms.ComboBox();
    this.pnlCustom = new System.Windows.Forms.Panel();
    this.label3 = new System.Windows.Forms.Label();
    this.pnlCustom.SuspendLayout();
    this.SuspendLayout();
    // 
    // label1
    // 
    this.label1.AutoSize = true;
    this.label1.Location = new System.Drawing.Point(12, 15);
    this.label1.Name = "label1";
    this.label1.Size = new System.Drawing.Size(125, 13);
    this.label1.TabIndex = 0;
    this.label1.Text = "New configuration name:";
    // 
    // txtConfigName
    // 
    this.txtConfigName.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
    this.txtConfigName.Location = new System.Drawing.Point(143, 12);
    this.txtConfigName.Name = "txtConfigName";
    this.txtConfigName.Size = new System.Drawing.Size(379, 20);
    this.txtConfigName.TabIndex = 1;
    // 
    // rbCopy
    // 
    this.rbCopy.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
    this.rbCopy.Checked = true;
    this.rbCopy.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
    this.rbCopy.OptionImage = ((System.Drawing.Image)(resources.GetObject("rbCopy.Image")));
    this.rbCopy.Location = new System.Drawing.Point(12, 38);
    this.rbCopy.Name = "rbCopy";
    this.rbCopy.Size = new System.Drawing.Size(512, 32);
    this.rbCopy.TabIndex = 2;
    this.rbCopy.TabStop = true;
    this.rbCopy.Text = "Create a copy of current configuration";
    this.rbCopy.UseVisualStyleBackColor = true;
    // 
    // rbCustom
    // 
    this.rbCustom.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
    this.rbCustom.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
    this.rbCustom.OptionImage = ((System.Drawing.Image)(resources.GetObject("rbCustom.Image")));
    this.rbCustom.Location = new System.Drawing.Point(12, 77);
    this.rbCustom.Name = "rbCustom";
    this.rbCustom.Size = new System.Drawing.Size(512, 32);
    this.rbCustom.TabIndex = 3;
    this.rbCustom.Text = "Target a different platform";
    this.rbCustom.UseVisualStyleBackColor = true;
    this.rbCustom.CheckedChanged += new System.EventHandler(this.rbCopy_CheckedChanged);
    // 
    // label2
    // 
    this.label2.AutoSize = true;
    this.label2.Location = new System.Drawing.Point(3, 6);
    this.label2.Name = "label2";
    this.label2.Size = new System.Drawing.Size(81, 13);
    this.label2.TabIndex = 0;
    this.label2.Text = "Target platform:";
    // 
    // cbPlatform
    // 
    this.cbPlatform.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
    this.cbPlatform.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
    this.cbPlatform.FormattingEnabled = true;
    this.cbPlatform.Location = new System.Drawing.Point(90, 3);
    this.cbPlatform.Name = "cbPlatform";
    this.cbPlatform.Size = new System.Drawing.Size(366, 21);
    this.cbPlatform.TabIndex = 1;
    // 
    // pnlCustom
    // 
    this.pnlCustom.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
    this.pnlCustom.Controls.Add(this.label3);
    this.pnlCustom.Controls.Add(this.label2);
    this.pnlCustom.Controls.Add(this.cbPlatform);
    this.pnlCustom.Enabled = false;
    this.pnlCustom.Location = new System.Drawing.Point(66, 112);
    this.pnlCustom.Name = "pnlCustom";
    this.pnlCustom.Size = new System.Drawing.Size(456, 60);
    this.pnlCustom.TabIndex = 4;
    // 
    // label3
    // 
    this.label3.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
    this.label3.Location = new System.Drawing.Point(87, 27);
    this.label3.Name = "label3";
    this.label3.Size = new System.Drawing.Size(369, 33);
    this.label3.TabIndex = 0;
    this.label3.Text = "{ProductName} will start a new configuration wizard for the selected platform.";
    // 
    // NewConfigurationForm
    // 
    this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
    this.ClientSize = new System.Drawing.Size(534, 223);
    this.Controls.Add(this.pnlCustom);
    this.Controls.Add(this.rbCustom);
    this.Controls.Add(this.rbCopy);
    this.Controls.Add(this.txtConfigName);
    this.Controls.Add(this.label1);
    this.MaximumSize = new System.Drawing.Size(2000, 261);
    this.MinimumSize = new System.Drawing.Size(374, 261);
    this.Name = "NewConfigurationForm2";
    this.Text = "Create a New Configuration";
    this.Controls.SetChildIndex(this.label1, 0);
    this.Controls.SetChildIndex(this.txtConfigName, 0);
    this.Controls.SetChildIndex(this.rbCopy, 0);
    this.Controls.SetChildIndex(this.rbCustom, 0);
    this.Controls.SetChildIndex(this.pnlCustom, 0);
    this.pnlCustom.ResumeLayout(false);
    this.pnlCustom.PerformLayout();
    this.ResumeLayout(false);
    this.PerformLayout();
  }
}
