/*
 * Shows a fixed-size dialog asking the user to pick either the Clang engine or the Visual Assist X
 * plus native engine, with "{ProductName}" in each top-level control's text replaced by the given
 * name. OnShown clears both choices, so Continue stays disabled until a radio button is checked.
 * After the dialog closes with OK, UseClang reports the choice.
 */
using System.ComponentModel;
using System.Windows.Forms;

public class EngineSelectionDialog : DialogBase2
{
    private IContainer components;
    private Button continueButton;
    private Label titleLabel;
    private Label descriptionLabel;
    private RadioButton clangRadioButton;
    private RadioButton vaxRadioButton;
    private Label hintLabel;

    public EngineSelectionDialog(string productName)
    {
        InitializeComponent();
        // Only direct children of the form are scanned, so the placeholder must sit in a top-level
        // control's Text to be replaced.
        foreach (Control control in Controls)
            control.Text = control.Text.Replace("{ProductName}", productName);
    }

    protected override void OnShown(System.EventArgs e)
    {
        base.OnShown(e);
        clangRadioButton.Checked = vaxRadioButton.Checked = false;
        // Called directly because clearing the buttons need not raise CheckedChanged; this
        // recomputes Continue's state, which leaves it disabled.
        clangRadioButton_CheckedChanged(this, System.EventArgs.Empty);
    }

    public bool UseClang
    {
        get { return clangRadioButton.Checked; }
        set { clangRadioButton.Checked = value; }
    }

    private void clangRadioButton_CheckedChanged(object sender, System.EventArgs e)
    {
        continueButton.Enabled = clangRadioButton.Checked || vaxRadioButton.Checked;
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
        continueButton = new Button();
        titleLabel = new Label();
        descriptionLabel = new Label();
        clangRadioButton = new RadioButton();
        vaxRadioButton = new RadioButton();
        hintLabel = new Label();
        this.SuspendLayout();
        // 
        // button1
        // 
        continueButton.Anchor = (AnchorStyles.Bottom | AnchorStyles.Right);
        continueButton.DialogResult = DialogResult.OK;
        continueButton.Location = new System.Drawing.Point(514, 158);
        continueButton.Name = "button1";
        continueButton.Size = new System.Drawing.Size(75, 23);
        continueButton.TabIndex = 0;
        continueButton.Text = "Continue";
        continueButton.UseVisualStyleBackColor = true;
        // 
        // label1
        // 
        titleLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
|                    AnchorStyles.Right)));
        titleLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 15.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        titleLabel.Location = new System.Drawing.Point(12, 9);
        titleLabel.Name = "label1";
        titleLabel.Size = new System.Drawing.Size(577, 25);
        titleLabel.TabIndex = 2;
        titleLabel.Text = "Visual Assist X Detected";
        titleLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
        // 
        // label2
        // 
        descriptionLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
|                    AnchorStyles.Right)));
        descriptionLabel.Location = new System.Drawing.Point(14, 43);
        descriptionLabel.Name = "label2";
        descriptionLabel.Size = new System.Drawing.Size(575, 37);
        descriptionLabel.TabIndex = 3;
        descriptionLabel.Text = "{ProductName} has detected that you are using Visual Assist X. Please select which " +
    "engine to use for {ProductName} projects:";
        // 
        // rbClang
        // 
        clangRadioButton.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
|                    AnchorStyles.Right)));
        clangRadioButton.AutoSize = true;
        clangRadioButton.Location = new System.Drawing.Point(29, 83);
        clangRadioButton.Name = "rbClang";
        clangRadioButton.Size = new System.Drawing.Size(562, 17);
        clangRadioButton.TabIndex = 4;
        clangRadioButton.TabStop = true;
        clangRadioButton.Text = "Use {ProductName} Clang advanced IntelliSense + refactoring. Visual Assist X will" +
    " ignore {ProductName} projects.";
        clangRadioButton.UseVisualStyleBackColor = true;
        clangRadioButton.CheckedChanged += new System.EventHandler(clangRadioButton_CheckedChanged);
        // 
        // rbVax
        // 
        vaxRadioButton.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
|                    AnchorStyles.Right)));
        vaxRadioButton.AutoSize = true;
        vaxRadioButton.Location = new System.Drawing.Point(29, 106);
        vaxRadioButton.Name = "rbVax";
        vaxRadioButton.Size = new System.Drawing.Size(443, 17);
        vaxRadioButton.TabIndex = 4;
        vaxRadioButton.TabStop = true;
        vaxRadioButton.Text = "Use Visual Assist X + native VS engine. GCC-specific code may produce error mess" +
    "ages.";
        vaxRadioButton.UseVisualStyleBackColor = true;
        // 
        // label3
        // 
        hintLabel.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
|                    AnchorStyles.Right)));
        hintLabel.Location = new System.Drawing.Point(12, 134);
        hintLabel.Name = "label3";
        hintLabel.Size = new System.Drawing.Size(575, 19);
        hintLabel.TabIndex = 3;
        hintLabel.Text = "You can change this setting for each project via {ProductName} Project Properties" +
    " -> IntelliSense Settings.";
        // 
        // VAXDialog
        // 
        AcceptButton = continueButton;
        ClientSize = new System.Drawing.Size(601, 193);
        Controls.Add(vaxRadioButton);
        Controls.Add(clangRadioButton);
        Controls.Add(hintLabel);
        Controls.Add(descriptionLabel);
        Controls.Add(titleLabel);
        Controls.Add(continueButton);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        Name = "VAXDialog";
        Text = "Visual Assist X Detected";
        this.ResumeLayout(false);
        this.PerformLayout();

    }
}
