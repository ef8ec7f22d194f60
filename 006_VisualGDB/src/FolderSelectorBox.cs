/*
 * Shows a folder path in a read-only text box with a "change" link, and switches to the browse UI
 * of the FolderSelector base class once the link is clicked. IsActivated and IsLinkLocked both set
 * ShowBrowse to "activated and not locked", and make the text box and link visible exactly when
 * browsing is off. Text edits and activation changes are passed on through RelayChanged.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

public class FolderSelectorBox : FolderSelector
{
    private IContainer components = null;
    private TextBox textBox2;
    private LinkLabel linkLabel1;

    public FolderSelectorBox()
    {
        InitializeComponent();
        // Starts in the inactive state, with the text box and link in place of the browse UI.
        ShowBrowse = false;
    }

    public string Path
    {
        get
        {
            return textBox2.Text;
        }
        set
        {
            textBox2.Text = value;
        }
    }

    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        IsActivated = true;
    }

    bool _Activated;
    public bool IsActivated
    {
        get { return _Activated; }
        set 
        {
            _Activated = value;
            ShowBrowse = _Activated && !_Disabled;
            textBox2.Visible = linkLabel1.Visible = !ShowBrowse;

            // Notifies listeners even though no text changed, because DisplayedText now reads from
            // a different source.
            RelayChanged(null, null);
        }
    }

    public string DisplayedText
    {
        get
        {
            // While browsing, the value comes from the base control's Text; otherwise it comes
            // from the read-only box.
            if (ShowBrowse)
                return Text;
            return Path;
        }
    }

    private void textBox2_TextChanged(object sender, EventArgs e)
    {
        RelayChanged(sender, e);
    }

    bool _Disabled;
    public bool IsLinkLocked
    {
        get { return _Disabled; }
        set 
        { 
            _Disabled = value;
            ShowBrowse = _Activated && !_Disabled;
            textBox2.Visible = linkLabel1.Visible = !ShowBrowse;
            // Locking also disables the link, so the box cannot be activated while the lock holds.
            linkLabel1.Enabled = !_Disabled;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.textBox2 = new TextBox();
        this.linkLabel1 = new LinkLabel();
        this.SuspendLayout();
        // 
        // textBox2
        // 
        this.textBox2.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        this.textBox2.Location = new Point(0, 1);
        this.textBox2.Name = "textBox2";
        this.textBox2.ReadOnly = true;
        this.textBox2.Size = new Size(427, 20);
        this.textBox2.TabIndex = 4;
        this.textBox2.TextChanged += new EventHandler(this.textBox2_TextChanged);
        // 
        // linkLabel1
        // 
        this.linkLabel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Location = new Point(433, 4);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new Size(43, 13);
        this.linkLabel1.TabIndex = 49;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "change";
        this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
        // 
        // FolderSelectorBox
        // 
        this.Controls.Add(this.linkLabel1);
        this.Controls.Add(this.textBox2);
        this.ControlName = "ActivatableFolderSelector";
        this.Controls.SetChildIndex(this.textBox2, 0);
        this.Controls.SetChildIndex(this.linkLabel1, 0);
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
