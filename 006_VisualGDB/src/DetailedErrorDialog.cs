/*
 * Windows Forms dialog that shows a failed command with its full output and, on closing, can post
 * collected context values to a knowledge-base URL and act on the reply. The constructor fills the
 * labels, builds the log text and fills the NameValueCollection of context values. The Close and
 * Ignore buttons both call QueryKnowledgeBase before setting DialogResult, so any reply or error
 * message is shown before the dialog closes. Every change to the checkbox is written back to a
 * persisted setting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using VisualGDB.Backend;

internal class DetailedErrorDialog : BaseForm2
{           
    /// <summary>
    /// Sent as POST form fields; a later write to the same key replaces the earlier value.
    /// </summary>
    NameValueCollection _ContextValues = new NameValueCollection();
    string _KnowledgeBaseQueryUrl;

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblDetailedLog;
    private ConsoleTextOperations basicTextEditor1;
    private System.Windows.Forms.Button btnClose;
    private System.Windows.Forms.CheckBox chbSearchKnowledgeBase;
    private System.Windows.Forms.Button btnIgnore;
    private System.Windows.Forms.Label lblDescription;
    private System.Windows.Forms.Label lblHeading;
    private System.Windows.Forms.Label lblInfo;
    private System.Windows.Forms.PictureBox pictureBox1;

    /// <summary>
    /// Collects output lines; OnOutput fits an output-handler callback and drops the line type.
    /// </summary>
    public class OutputBuffer
    {
        List<string> _Lines = new List<string>();
        public void AddLine(string line)
        {
            _Lines.Add(line);
        }

        public void OnOutput(string message, OutputLineType lineType)
        {
            AddLine(message);
        }

        public string[] Lines { get { return _Lines.ToArray(); } }
    }

    /// <summary>
    /// Creates a form for reporting a toolchain exception.
    /// </summary>
    /// <param name="summaryText">A short description of the error.</param>
    /// <param name="action">Executed command line, if applicable.</param>
    /// <param name="lines">Output lines.</param>
    /// <param name="contextValueValues">Name-Value pairs that will be added to the bugreport as additional context values.</param>
    public DetailedErrorDialog(string headingText, string descriptionText, string summaryText, string action, string[] lines, string bugReportingUrlTemplate = null, params string[] contextValueValues)
    {
        InitializeComponent();
        ControlLayout.ApplyProductName(lblDescription);
        Text = lblHeading.Text = headingText;
        lblDescription.Text = descriptionText;
        lblInfo.Text = summaryText;

        if (action != null)
            _ContextValues["Command"] = action;

        if (summaryText != null)
            _ContextValues["ErrorSummary"] = summaryText;

        // With a null action the concatenation adds nothing, so the version line is followed
        // directly by the output. A separator before the output is added only when both a
        // non-empty action and lines are present.
        string fullError = "VisualKernel version: " + VersionInfo.GetVersion() + "\r\n" + action;
        if (!string.IsNullOrEmpty(action))
        {
            if (lines != null)
            {
                fullError += "\r\n";
            }
        }

        if (lines != null)
        {
            string joinedLines = string.Join("\r\n", lines.ToList());
            fullError += joinedLines;
            if (action != null)
            {
                // The joined output is sent as a context value only when a command was given.
                _ContextValues["ErrorMessage"] = joinedLines;                    
            }
        }

        // Extra values are read as name, value pairs: with ("A","1","B") only A=1 is set and the
        // unpaired trailing name is ignored. They are applied last, so they can overwrite Command,
        // ErrorSummary or ErrorMessage.
        for (int i = 0; i < contextValueValues.Length - 1; i += 2)
            _ContextValues[contextValueValues[i]] = contextValueValues[i + 1];
        basicTextEditor1.Text = fullError;
        _KnowledgeBaseQueryUrl = bugReportingUrlTemplate;
        if (bugReportingUrlTemplate == null)
        {
            // The handler is detached first so that hiding and unchecking the box does not write
            // false into the persisted SubmitBugreportsByDefault setting.
            chbSearchKnowledgeBase.CheckedChanged -= OnSearchKnowledgeBaseCheckedChanged;
            chbSearchKnowledgeBase.Checked = chbSearchKnowledgeBase.Visible = false;
        }
        else
            chbSearchKnowledgeBase.Checked = HostHelpers.AppServices.AppSettings.Android.Tweaking.SubmitBugreportsByDefault;
    }

    public static void HandleToolchainException(Exception ex, ref bool eatException)
    {
        VisualGDB.Common_GUI.WPF.DetailedErrorWindow.ToolchainExceptionHandler(ex, ref eatException);
    }

    void QueryKnowledgeBase()
    {
        // Nothing is sent unless the box is checked and a URL was given.
        if (!chbSearchKnowledgeBase.Checked || _ContextValues == null || _KnowledgeBaseQueryUrl == null)
            return;
        try
        {
            string result = ASCIIEncoding.ASCII.GetString(HostHelpers.CreateWebClient().UploadValues(_KnowledgeBaseQueryUrl, "POST", _ContextValues));
            if (result.StartsWith("i:"))
                MessageDialogs.ShowInfo(result.Substring(2));
            else if (result.StartsWith("w:"))
                MessageDialogs.ShowWarning(result.Substring(2));
            else if (result.StartsWith("e:"))
                MessageDialogs.ShowError(result.Substring(2));
            else if (result.StartsWith("m:"))
            {
                string messageBody = result.Substring(2);
                int pos = messageBody.IndexOf("|http://");
                string url2 = messageBody.Substring(pos + 1);
                messageBody = messageBody.Substring(0, pos);
                if (MessageDialogs.AskYesNo(messageBody))
                    System.Diagnostics.Process.Start(url2);
            }
            else if (result.StartsWith("u:http://"))
                System.Diagnostics.Process.Start(result.Substring(2));
            else
                throw new Exception("Cannot query a solution from knowledge base");
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    private void OnCloseButtonClick(object sender, EventArgs e)
    {
        QueryKnowledgeBase();
        DialogResult = DialogResult.OK;
    }

    private void OnIgnoreButtonClick(object sender, EventArgs e)
    {
        QueryKnowledgeBase();
        DialogResult = DialogResult.Ignore;
    }

    private void OnSearchKnowledgeBaseCheckedChanged(object sender, EventArgs e)
    {
        HostHelpers.AppServices.AppSettings.Android.Tweaking.SubmitBugreportsByDefault = chbSearchKnowledgeBase.Checked;
    }        

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Lays out the controls. The checkbox starts checked; the constructor then either hides it or
    /// sets it from the stored setting.
    /// </summary>
    private void InitializeComponent()
    {
        HighlightStyle highlightStyle1 = new HighlightStyle();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DetailedErrorDialog));
        this.lblDetailedLog = new System.Windows.Forms.Label();
        this.basicTextEditor1 = new ConsoleTextOperations();
        this.btnClose = new System.Windows.Forms.Button();
        this.chbSearchKnowledgeBase = new System.Windows.Forms.CheckBox();
        this.btnIgnore = new System.Windows.Forms.Button();
        this.lblDescription = new System.Windows.Forms.Label();
        this.lblHeading = new System.Windows.Forms.Label();
        this.lblInfo = new System.Windows.Forms.Label();
        this.pictureBox1 = new System.Windows.Forms.PictureBox();
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
        this.SuspendLayout();
        // 
        // lblDetailedLog
        // 
        this.lblDetailedLog.AutoSize = true;
        this.lblDetailedLog.Location = new System.Drawing.Point(12, 87);
        this.lblDetailedLog.Name = "lblDetailedLog";
        this.lblDetailedLog.Size = new System.Drawing.Size(66, 13);
        this.lblDetailedLog.TabIndex = 0;
        this.lblDetailedLog.Text = "Detailed log:";
        // 
        // basicTextEditor1
        // 
        this.basicTextEditor1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
        | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.basicTextEditor1.AutoScroll = true;
        this.basicTextEditor1.BackColor = System.Drawing.SystemColors.Window;
        this.basicTextEditor1.Bounds = new System.Drawing.Rectangle(0, 0, 0, 0);
        this.basicTextEditor1.WordWrap = false;
        this.basicTextEditor1.DeferLayout = false;
        this.basicTextEditor1.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
        this.basicTextEditor1.CaretLocked = false;
        this.basicTextEditor1.CaretHidden = false;
        this.basicTextEditor1.MarginsHidden = true;
        this.basicTextEditor1.HorizontalScrollBarVisible = true;
        this.basicTextEditor1.ShowLineNumbers = true;
        this.basicTextEditor1.ScrollRow = 0;
        this.basicTextEditor1.Location = new System.Drawing.Point(14, 104);
        this.basicTextEditor1.SelectionStyle = highlightStyle1;
        this.basicTextEditor1.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
        this.basicTextEditor1.Name = "basicTextEditor1";
        this.basicTextEditor1.OverwriteMode = false;
        this.basicTextEditor1.ReadOnly = true;
        this.basicTextEditor1.SingleLine = false;
        this.basicTextEditor1.Size = new System.Drawing.Size(606, 266);
        this.basicTextEditor1.ScaleMode = false;
        this.basicTextEditor1.TabIndex = 1;
        this.basicTextEditor1.HighlightCurrentLine = false;
        this.basicTextEditor1.VerticalScrollBarVisible = true;
        // 
        // btnClose
        // 
        this.btnClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnClose.Location = new System.Drawing.Point(547, 377);
        this.btnClose.Name = "btnClose";
        this.btnClose.Size = new System.Drawing.Size(75, 23);
        this.btnClose.TabIndex = 4;
        this.btnClose.Text = "Close";
        this.btnClose.UseVisualStyleBackColor = true;
        this.btnClose.Click += new System.EventHandler(this.OnCloseButtonClick);
        // 
        // chbSearchKnowledgeBase
        // 
        this.chbSearchKnowledgeBase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
        this.chbSearchKnowledgeBase.AutoSize = true;
        this.chbSearchKnowledgeBase.Checked = true;
        this.chbSearchKnowledgeBase.CheckState = System.Windows.Forms.CheckState.Checked;
        this.chbSearchKnowledgeBase.Location = new System.Drawing.Point(12, 381);
        this.chbSearchKnowledgeBase.Name = "chbSearchKnowledgeBase";
        this.chbSearchKnowledgeBase.Size = new System.Drawing.Size(235, 17);
        this.chbSearchKnowledgeBase.TabIndex = 2;
        this.chbSearchKnowledgeBase.Text = "Search online knowledge base for a solution";
        this.chbSearchKnowledgeBase.UseVisualStyleBackColor = true;
        this.chbSearchKnowledgeBase.CheckedChanged += new System.EventHandler(this.OnSearchKnowledgeBaseCheckedChanged);
        // 
        // btnIgnore
        // 
        this.btnIgnore.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
        this.btnIgnore.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnIgnore.Location = new System.Drawing.Point(466, 377);
        this.btnIgnore.Name = "btnIgnore";
        this.btnIgnore.Size = new System.Drawing.Size(75, 23);
        this.btnIgnore.TabIndex = 3;
        this.btnIgnore.Text = "&Ignore";
        this.btnIgnore.UseVisualStyleBackColor = true;
        this.btnIgnore.Click += new System.EventHandler(this.OnIgnoreButtonClick);
        // 
        // lblDescription
        // 
        this.lblDescription.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lblDescription.Location = new System.Drawing.Point(90, 40);
        this.lblDescription.Name = "lblDescription";
        this.lblDescription.Size = new System.Drawing.Size(532, 23);
        this.lblDescription.TabIndex = 0;
        this.lblDescription.Text = "{ProductName} has attempted to test your settings by building a simple project and encountered the following error:";
        // 
        // lblHeading
        // 
        this.lblHeading.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lblHeading.Font = new System.Drawing.Font("Microsoft Sans Serif", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblHeading.Location = new System.Drawing.Point(90, 12);
        this.lblHeading.Name = "lblHeading";
        this.lblHeading.Size = new System.Drawing.Size(532, 28);
        this.lblHeading.TabIndex = 0;
        this.lblHeading.Text = "Test build failed";
        this.lblHeading.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
        // 
        // lblInfo
        // 
        this.lblInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
        | System.Windows.Forms.AnchorStyles.Right)));
        this.lblInfo.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblInfo.Location = new System.Drawing.Point(90, 61);
        this.lblInfo.Name = "lblInfo";
        this.lblInfo.Size = new System.Drawing.Size(532, 23);
        this.lblInfo.TabIndex = 0;
        this.lblInfo.Text = "No additional information available";
        // 
        // pictureBox1
        // 
        this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
        this.pictureBox1.Location = new System.Drawing.Point(12, 12);
        this.pictureBox1.Name = "pictureBox1";
        this.pictureBox1.Size = new System.Drawing.Size(72, 72);
        this.pictureBox1.TabIndex = 7;
        this.pictureBox1.TabStop = false;
        // 
        // DetailedErrorForm
        // 
        this.AcceptButton = this.btnClose;
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.CancelButton = this.btnClose;
        this.ClientSize = new System.Drawing.Size(634, 412);
        this.Controls.Add(this.pictureBox1);
        this.Controls.Add(this.lblHeading);
        this.Controls.Add(this.lblInfo);
        this.Controls.Add(this.lblDescription);
        this.Controls.Add(this.chbSearchKnowledgeBase);
        this.Controls.Add(this.btnIgnore);
        this.Controls.Add(this.btnClose);
        this.Controls.Add(this.basicTextEditor1);
        this.Controls.Add(this.lblDetailedLog);
        this.MinimumSize = new System.Drawing.Size(650, 300);
        this.Name = "DetailedErrorForm";
        this.Text = "Test Build Failed";
        ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
