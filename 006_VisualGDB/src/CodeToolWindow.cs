/*
 * A WinForms base control for tool windows that paints itself and every child control with the
 * code editor's colour settings. Colours come from the C++ language service when the handle is
 * created, when the window is shown through a menu command, and when it activates. Failures are
 * swallowed, so the window keeps its current look. ApplyThemeToControl walks the control tree
 * recursively and handles grids, link labels, tool strips and buttons as special cases. Changes to
 * Text raise TitleChanged so the host can update its caption.
 */
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Threading;
using System.Windows.Forms;
using GalleRio.CppEngine;
using System;
using System.Drawing;
using GalleRio.GUI;

public class CodeToolWindow : DpiAwareUserControl, IToolWindowBase
{
    public CodeToolWindow() : base(true) { }

    protected override void OnTextChanged(System.EventArgs e)
    {
        base.OnTextChanged(e);
        // The event fires after the base call, so Text already holds the new value.
        TitleChanged?.Invoke(this, new TitleChangedEventArgs() { NewText = Text });
    }

    /// <summary>
    /// With error set to true, any compile-time use of this property fails. The browsable and
    /// serialization attributes keep it out of the designer and out of generated code.
    /// </summary>
    [System.Obsolete("Do not use. Call Instance._PackageWrapper.ShowToolWindow() instead.", true)]
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool LegacyFlag
    {
        get { return legacyFlag; }
        set { legacyFlag = value; }
    }
    bool legacyFlag;

    [Browsable(true), DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public override string Text { get { return base.Text; } set { base.Text = value; } }
    public event System.EventHandler<TitleChangedEventArgs> TitleChanged;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyFontsAndColors();
    }

    ICppLanguageService languageService;

    internal void ApplyFontsAndColors()
    {
        try
        {
            // If ProjectRegistry is null, lang is null and nothing is applied. languageService is
            // stored only after the settings were applied without an exception.
            ICppLanguageService lang = HostHelpers.DefaultContext.ProjectRegistry?.GetLanguageService();
            if (lang != null)
            {
                ApplyVisualSettings(lang.FontsAndColors.GetCodeVisualSettings());
                languageService = lang;
            }
        }
        catch { }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
    }

    protected virtual void ApplyVisualSettings(CodeVisualSettings visual)
    {
        ApplyThemeToControl(this, visual);
    }
    /// <summary>
    /// A default(Color) counts as unset and falls back to def, so an empty c with def Black yields
    /// a black brush.
    /// </summary>
    static SolidBrush CreateSolidBrush(Color c, Color def)
    {
        return new SolidBrush(c == default(Color) ? def : c);
    }
    internal static void ApplyThemeToControl(Control p, CodeVisualSettings visual)
    {
        // If either of these colours is unset, the settings are treated as missing. The control
        // and its whole subtree then keep their colours, because the recursion is inside this
        // block.
        if (visual.TextEditorBackground != default(Color) && visual.ToolWindowText != default(Color))
        {
            // Text-entry controls get the tool window background, and everything else gets the
            // control background.
            if (p is TextBox || p is ConsoleTextOperations)
                p.BackColor = visual.ToolWindowBackground;
            else
                p.BackColor = visual.ControlBackground;

            p.ForeColor = visual.ToolWindowText;

            if (p is GridBase)
            {
            ((GridBase)p).CellDrawStyle = new GridBase.GridColors()
            { BackColor = visual.ToolWindowBackground, TextColor = visual.ToolWindowText, GridColor = visual.Grid, SelectedBackColor = visual.SelectionBackground, SelectedTextColor = visual.SelectionForeground };
            }
            else if (p is DataGridView)
            {
                DataGridView dgv = p as DataGridView;

                // Header cell styles have no effect while visual styles are enabled for headers,
                // so these must be turned off first.
                dgv.EnableHeadersVisualStyles = false;
                dgv.BackgroundColor = visual.ToolWindowBackground;
                dgv.GridColor = visual.Grid;
                dgv.DefaultCellStyle.BackColor = visual.ToolWindowBackground;
                dgv.DefaultCellStyle.ForeColor = visual.ToolWindowText;
                dgv.DefaultCellStyle.SelectionBackColor = visual.SelectionBackground;
                dgv.DefaultCellStyle.SelectionForeColor = visual.SelectionForeground;

                dgv.ColumnHeadersDefaultCellStyle.BackColor = visual.ToolWindowBackground;
                dgv.ColumnHeadersDefaultCellStyle.ForeColor = visual.ToolWindowText;
                dgv.ColumnHeadersDefaultCellStyle.SelectionBackColor = visual.SelectionBackground;
                dgv.ColumnHeadersDefaultCellStyle.SelectionForeColor = visual.SelectionForeground;

                dgv.RowHeadersDefaultCellStyle.BackColor = visual.ToolWindowBackground;
                dgv.RowHeadersDefaultCellStyle.ForeColor = visual.ToolWindowText;
                dgv.RowHeadersDefaultCellStyle.SelectionBackColor = visual.SelectionBackground;
                dgv.RowHeadersDefaultCellStyle.SelectionForeColor = visual.SelectionForeground;

                // RowsDefaultCellStyle takes precedence over DefaultCellStyle for rows, so both
                // are set to the same values.
                dgv.RowsDefaultCellStyle.BackColor = visual.ToolWindowBackground;
                dgv.RowsDefaultCellStyle.ForeColor = visual.ToolWindowText;
                dgv.RowsDefaultCellStyle.SelectionBackColor = visual.SelectionBackground;
                dgv.RowsDefaultCellStyle.SelectionForeColor = visual.SelectionForeground;
            }
            else if (p is LinkLabel)
            {
                LinkLabel ll = p as LinkLabel;

                // All four link states share one colour, so a link keeps the same colour after it
                // is clicked or visited.
                ll.LinkColor = visual.Link;
                ll.ActiveLinkColor = visual.Link;
                ll.DisabledLinkColor = visual.Link;
                ll.VisitedLinkColor = visual.Link;
            }
            else if (p is ToolStrip)
            {
                // Tool strip items are not child controls, so they are themed here. Combo boxes
                // and text boxes get the input background.
                foreach (ToolStripItem ctl in ((ToolStrip)p).Items)
                {
                    ctl.ForeColor = visual.ToolWindowText;
                    if (ctl is ToolStripComboBox)
                    {
                        ctl.BackColor = visual.ComboBoxBackground;
                        ((ToolStripComboBox)ctl).FlatStyle = FlatStyle.Flat;
                    }
                    else if (ctl is ToolStripTextBox)
                    {
                        ctl.BackColor = visual.ComboBoxBackground;
                        ((ToolStripTextBox)ctl).BorderStyle = BorderStyle.None;
                    }
                    else
                        ctl.BackColor = visual.ControlBackground;
                }
            }
            else if (p is Button)
                ((Button)p).FlatStyle = FlatStyle.Flat;

            // Tool strips are excluded from recursion because their items were handled above. Any
            // other control recurses, so a single call themes the whole tree.
            if (!(p is ToolStrip))
                foreach (Control ctl in p.Controls)
                    ApplyThemeToControl(ctl, visual);
        }
    }
    public virtual void OnShownViaMenuCommand()
    {
        // Applying the colours again picks up any setting changes made since the handle was
        // created.
        ApplyFontsAndColors();
    }
    public virtual void OnDeferredAction() { }

    public virtual void OnToolWindowActivating()
    {
        ApplyFontsAndColors();
    }

    /// <summary>
    /// The catch-all keeps exceptions from the deferred action from propagating through Invoke to
    /// the calling thread.
    /// </summary>
    void InvokeDeferredActionSafe()
    {
        try
        {
            OnDeferredAction();
        }
        catch { }
    }

    public void OnWindowDisablingFromArbitraryThread()
    {
        try
        {
            // Invoke blocks the calling thread until the UI thread has run the action. On the UI
            // thread the action runs directly, and any exception, including one from Invoke
            // itself, is swallowed.
            if (InvokeRequired) Invoke(new ThreadStart(InvokeDeferredActionSafe));
            else OnDeferredAction();
        }
        catch { }
    }
    public virtual bool IsEnabled { get { return true; } }

    private void InitializeComponent()
    {
        this.SuspendLayout();
        this.Name = "ToolWindowBase";
        this.ResumeLayout(false);
    }

    public object GetHostObject() => null;
    public virtual void OnToolWindowClosed()
    { }
    public virtual void OnToolWindowVisibilityChanged(bool visible)
    { }
    public virtual void SetLoadInProgressStatus(bool loading)
    { }
}
