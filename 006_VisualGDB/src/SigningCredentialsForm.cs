/*
 * A signing dialog that collects a keystore password, a key alias and a key password in three text
 * boxes. The two password boxes mask their input, and the alias box is capped at 8 characters. The
 * base form's save button is relabelled "Sign". Callers read the three properties to get what was
 * typed.
 */
using System.ComponentModel;
using System.Windows.Forms;

public class SigningCredentialsForm : BaseForm
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblKeystorePassword;
    private System.Windows.Forms.Label lblKeyAlias;
    private System.Windows.Forms.Label lblKeyPassword;
    private System.Windows.Forms.TextBox txtKeystorePassword;
    private System.Windows.Forms.TextBox txtKeyAlias;
    private System.Windows.Forms.TextBox txtKeyPassword;

    /// <summary>
    /// Each property reads its text box live, so it returns whatever the field holds at the moment
    /// it is read.
    /// </summary>
    public string KeystorePassword
    {
        get { return this.txtKeystorePassword.Text; }
    }

    public string KeyAlias
    {
        get { return this.txtKeyAlias.Text; }
    }

    public string KeyPassword
    {
        get { return this.txtKeyPassword.Text; }
    }

    /// <summary>
    /// The text box fields stay null until InitializeComponent runs, so the properties only work
    /// after construction.
    /// </summary>
    public SigningCredentialsForm()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        // The designer container is released only on an explicit dispose, not from a finalizer.
        // The base class then handles the controls.
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
			this.lblKeystorePassword = new System.Windows.Forms.Label();
			lblKeyAlias = new System.Windows.Forms.Label();
			this.lblKeyPassword = new System.Windows.Forms.Label();
			this.txtKeystorePassword = new System.Windows.Forms.TextBox();
			this.txtKeyAlias = new System.Windows.Forms.TextBox();
			this.txtKeyPassword = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// lblKeystorePassword
			// 
			this.lblKeystorePassword.AutoSize = true;
			this.lblKeystorePassword.Location = new System.Drawing.Point(12, 15);
			this.lblKeystorePassword.Name = "lblKeystorePassword";
			this.lblKeystorePassword.Size = new System.Drawing.Size(99, 13);
			this.lblKeystorePassword.TabIndex = 0;
			this.lblKeystorePassword.Text = "Keystore password:";
			// 
			// lblKeyAlias
			// 
			lblKeyAlias.AutoSize = true;
			lblKeyAlias.Location = new System.Drawing.Point(12, 41);
			lblKeyAlias.Name = "lblKeyAlias";
			lblKeyAlias.Size = new System.Drawing.Size(52, 13);
			lblKeyAlias.TabIndex = 0;
			lblKeyAlias.Text = "Key alias:";
			// 
			// lblKeyPassword
			// 
			this.lblKeyPassword.AutoSize = true;
			this.lblKeyPassword.Location = new System.Drawing.Point(12, 67);
			this.lblKeyPassword.Name = "lblKeyPassword";
			this.lblKeyPassword.Size = new System.Drawing.Size(76, 13);
			this.lblKeyPassword.TabIndex = 0;
			this.lblKeyPassword.Text = "Key password:";
			// 
			// txtKeystorePassword
			// 
			this.txtKeystorePassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtKeystorePassword.Location = new System.Drawing.Point(117, 12);
			this.txtKeystorePassword.Name = "txtKeystorePassword";
			this.txtKeystorePassword.Size = new System.Drawing.Size(175, 20);
			this.txtKeystorePassword.TabIndex = 1;
			this.txtKeystorePassword.UseSystemPasswordChar = true;
			// 
			// txtKeyAlias
			// 
			this.txtKeyAlias.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtKeyAlias.Location = new System.Drawing.Point(117, 38);
			this.txtKeyAlias.MaxLength = 8;
			this.txtKeyAlias.Name = "txtKeyAlias";
			this.txtKeyAlias.Size = new System.Drawing.Size(175, 20);
			this.txtKeyAlias.TabIndex = 2;
			// 
			// txtKeyPassword
			// 
			this.txtKeyPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtKeyPassword.Location = new System.Drawing.Point(117, 64);
			this.txtKeyPassword.Name = "txtKeyPassword";
			this.txtKeyPassword.Size = new System.Drawing.Size(175, 20);
			this.txtKeyPassword.TabIndex = 3;
			this.txtKeyPassword.UseSystemPasswordChar = true;
			// 
			// KeyStoreAliasPasswordForm
			// 
			this.ClientSize = new System.Drawing.Size(304, 127);
			this.Controls.Add(this.txtKeyPassword);
			this.Controls.Add(this.txtKeyAlias);
			this.Controls.Add(this.txtKeystorePassword);
			this.Controls.Add(this.lblKeyPassword);
			this.Controls.Add(lblKeyAlias);
			this.Controls.Add(this.lblKeystorePassword);
			this.MaximumSize = new System.Drawing.Size(2000, 165);
			this.MinimumSize = new System.Drawing.Size(320, 165);
			this.Name = "KeyStoreAliasPasswordForm";
			this.SaveButtonText = "Sign";
			this.Text = "Sign Application";
			this.TopMost = true;
			this.Controls.SetChildIndex(this.lblKeystorePassword, 0);
			this.Controls.SetChildIndex(lblKeyAlias, 0);
			this.Controls.SetChildIndex(this.lblKeyPassword, 0);
			this.Controls.SetChildIndex(this.txtKeystorePassword, 0);
			this.Controls.SetChildIndex(this.txtKeyAlias, 0);
			this.Controls.SetChildIndex(this.txtKeyPassword, 0);
			this.ResumeLayout(false);
			this.PerformLayout();

    }
}
