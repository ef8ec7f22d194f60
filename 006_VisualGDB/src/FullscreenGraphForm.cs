/*
 * Hosts a ChartSource control in a sizable tool window: the constructor saves the control's parent
 * and layout, moves it into this form filling the client area and sets IsFullscreen, and closing
 * the form restores every saved value.
 */
using System.Drawing;
using System.Windows.Forms;

public class FullscreenGraphForm : Form
{
    private System.Windows.Forms.Control originalParent;
    private System.Drawing.Point originalLocation;
    private System.Drawing.Size originalSize;
    private System.Windows.Forms.DockStyle originalDock;
    private System.Windows.Forms.AnchorStyles originalAnchor;
    private ChartSource graph;

    private System.ComponentModel.IContainer components;

    public FullscreenGraphForm(ChartSource graphPanel)
    {
        InitializeComponent();

        // Captured before reparenting, since the Parent and Dock assignments below would overwrite
        // these values.
        originalParent = graphPanel.Parent;
        originalLocation = graphPanel.Location;
        originalSize = graphPanel.Size;
        originalDock = graphPanel.Dock;
        originalAnchor = graphPanel.Anchor;

        // Replaces the default title set in InitializeComponent.
        Text = graphPanel.GraphName;

        graphPanel.Parent = this;
        graphPanel.Dock = DockStyle.Fill;
        graphPanel.IsFullscreen = true;

        graph = graphPanel;
    }

    protected override void OnClosed(System.EventArgs e)
    {
        base.OnClosed(e);

        // Puts back each value saved in the constructor after base close handling.
        graph.Parent = originalParent;
        graph.Location = originalLocation;
        graph.Size = originalSize;
        graph.Dock = originalDock;
        graph.Anchor = originalAnchor;
        graph.IsFullscreen = false;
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
        SuspendLayout();
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(284, 262);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
        Name = nameof(FullscreenGraphForm);
        ShowIcon = false;
        ShowInTaskbar = false;
        Text = "Full-screen graph view";
        ResumeLayout(false);
    }
}
