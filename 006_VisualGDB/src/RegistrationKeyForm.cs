/*
 * Shows a modal dialog that accepts a registration key, checks it locally and stores it under the
 * settings registry key. In the mode used by ShowDialogForKey, it instead hands keys beginning
 * with "TX" back to the caller unchecked. The Register button carries DialogResult.OK, so the form
 * closes as accepted unless the click handler resets DialogResult to None after a failed check.
 * Closing with OK runs the static RegisteredCallback.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

class RegistrationKeyForm : BaseForm2
{
    /// <summary>
    /// Static, so it is shared by every instance; invoked from the FormClosed handler only when the
    /// dialog ended with OK.
    /// </summary>
    public static System.Threading.ThreadStart RegisteredCallback;

    /// <summary>
    /// Set only by ShowDialogForKey; when true, the click handler lets "TX" keys through unchecked.
    /// </summary>
    bool IsTXFormat;

    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    private RegistrationKeyForm()
    {
        InitializeComponent();
    }

    public static bool ShowRegistrationDialog()
    {
        RegistrationKeyForm form = new RegistrationKeyForm();
        return form.ShowModal() == DialogResult.OK;
    }

    public static bool ShowDialogForKey(out string key)
    {
        RegistrationKeyForm form = new RegistrationKeyForm();
        form.IsTXFormat = true;
        bool res = form.ShowModal() == DialogResult.OK;
        // Read after the dialog has closed; a key is returned whenever the text starts with "TX",
        // independent of res.
        if (form.txtKey.Text.StartsWith("TX"))
            key = form.txtKey.Text;
        else
            key = null;

        return res;
    }


    //Attempts to validate and store the key
    private void buttonActivate_Click(object sender, EventArgs e)
    {
        try
        {
            string sKey = txtKey.Text;

            if (IsTXFormat && sKey.StartsWith("TX"))
            {
                return; //It will be validated externally
            }

            // Two hex digits per byte; an odd trailing character is dropped by the integer
            // division, and a non-hex pair makes byte.Parse throw into the outer catch.
            byte[] key = new byte[sKey.Length / 2];

            int i;

            for (i = 0; i < key.Length; i++)
                key[i] = byte.Parse(sKey.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);

            // Only a 12-byte key (24 or 25 characters) passes; empty text gives a zero-length
            // array and fails here.
            if (key.Length != 12) 
                throw new Exception();

            // Byte addition wraps modulo 256; the last byte must equal this seed plus the first 11
            // bytes.
            byte chksum = 0x0D;

            for (i = 0; i < 11; i++)
                chksum += key[i];

            if (chksum != key[11]) 
                throw new Exception();

            try
            {
                HostHelpers.OpenSettingsKey(true).SetValue("RegistrationKey", key);
            }
            catch
            {
                MessageDialogs.ShowError("Cannot save key to registry.", new object[0]);
                // Keeps the dialog open for a retry; otherwise the button's OK would close it.
                this.DialogResult = DialogResult.None;
            }
        }
        catch
        {
            this.DialogResult = DialogResult.None;
            MessageDialogs.ShowError("Invalid registration key", new object[0]);
        }
    }

    private void EnterKeyForm_FormClosed(object sender, FormClosedEventArgs e)
    {
        if (RegisteredCallback != null && this.DialogResult == DialogResult.OK)
            RegisteredCallback();
    }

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
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RegistrationKeyForm));
        this.buttonActivate = new System.Windows.Forms.Button();
        this.labelKey = new System.Windows.Forms.Label();
        this.buttonCancel = new System.Windows.Forms.Button();
        this.txtKey = new System.Windows.Forms.TextBox();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        this.lblDescription = new System.Windows.Forms.Label();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.SuspendLayout();
        // 
        // buttonActivate
        // 
        this.buttonActivate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.buttonActivate.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.buttonActivate.Location = new System.Drawing.Point(442, 93);
        this.buttonActivate.Name = "buttonActivate";
        this.buttonActivate.Size = new System.Drawing.Size(75, 23);
        this.buttonActivate.TabIndex = 100;
        this.buttonActivate.Text = "&Register";
        this.buttonActivate.UseVisualStyleBackColor = true;
        this.buttonActivate.Click += new System.EventHandler(this.buttonActivate_Click);
        // 
        // labelKey
        // 
        this.labelKey.AutoSize = true;
        this.labelKey.Location = new System.Drawing.Point(82, 41);
        this.labelKey.Name = "labelKey";
        this.labelKey.Size = new System.Drawing.Size(86, 13);
        this.labelKey.TabIndex = 1;
        this.labelKey.Text = "Registration key:";
        // 
        // buttonCancel
        // 
        this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.buttonCancel.Location = new System.Drawing.Point(523, 93);
        this.buttonCancel.Name = "buttonCancel";
        this.buttonCancel.Size = new System.Drawing.Size(75, 23);
        this.buttonCancel.TabIndex = 101;
        this.buttonCancel.Text = "Cancel";
        this.buttonCancel.UseVisualStyleBackColor = true;
        // 
        // txtKey
        // 
        this.txtKey.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
        this.txtKey.Location = new System.Drawing.Point(184, 38);
        this.txtKey.Name = "txtKey";
        this.txtKey.Size = new System.Drawing.Size(414, 20);
        this.txtKey.TabIndex = 1;
        // 
        // pictureBox1
        // 
        this.pictureBox1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.BackgroundImage")));
        this.pictureBox1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
        this.pictureBox1.Location = new System.Drawing.Point(12, 12);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(64, 64);
        this.pictureBox1.TabIndex = 7;
        this.pictureBox1.TabStop = false;
        // 
        // lblDescription
        // 
        this.lblDescription.AutoSize = true;
        this.lblDescription.Location = new System.Drawing.Point(82, 12);
        this.lblDescription.Name = "lblDescription";
        this.lblDescription.Size = new System.Drawing.Size(192, 13);
        this.lblDescription.TabIndex = 1;
        this.lblDescription.Text = "Please enter the registration key below:";
        // 
        // EnterKeyForm
        // 
        this.AcceptButton = this.buttonActivate;
        this.CancelButton = this.buttonCancel;
        this.ClientSize = new System.Drawing.Size(610, 128);
        this.Controls.Add(this.pictureBox1);
        this.Controls.Add(this.txtKey);
        this.Controls.Add(this.buttonCancel);
        this.Controls.Add(this.lblDescription);
        this.Controls.Add(this.labelKey);
        this.Controls.Add(this.buttonActivate);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
        this.MinimumSize = new System.Drawing.Size(500, 150);
        this.Name = "EnterKeyForm";
        this.Text = "Enter Registration Key";
        this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.EnterKeyForm_FormClosed);
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    private System.Windows.Forms.Button buttonActivate;
    private System.Windows.Forms.Label labelKey;
    private System.Windows.Forms.Button buttonCancel;
    private System.Windows.Forms.TextBox txtKey;
    private System.Windows.Forms.PictureBox pictureBox1;
    private System.Windows.Forms.Label lblDescription;

    #endregion
}
