/*
 * Shows an always-on-top table of the SSH sessions pooled by the host connection factory. A
 * WinForms timer, enabled in InitializeComponent at its default 100 ms interval and owned by
 * components, rebuilds the whole list on each tick. Dispose releases components, which also
 * disposes that timer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MeldeTia.Tools;

public class SshDiagnosticsForm : BaseForm2
{
    private IContainer components;
    private FlickerFreeListView lvSessions;
    private ColumnHeader colUserHost;
    private ColumnHeader colPrimary;
    private ColumnHeader colUptime;
    private ColumnHeader colIdleTime;
    private ColumnHeader colReferences;
    private ColumnHeader colChannels;
    private Label label1;
    private Timer refreshTimer;
    private ColumnHeader colSent;
    private ColumnHeader colReceived;

    public SshDiagnosticsForm()
    {
        InitializeComponent();
    }

    private void RefreshTimer_Tick(object sender, EventArgs e)
    {
        // The list is cleared and rebuilt each tick, so rows for sessions that left the pool
        // disappear; subitems must be added in the same order as the eight columns.
        lvSessions.Items.Clear();
        foreach (ConnectionFactory.ConnectionPool.SshSessionInfo session in HostHelpers.AppServices.HostConnectionFactory.GetPoolEntries())
        {
            ListViewItem item = new ListViewItem(session.Key);
            item.SubItems.Add(session.IsActive.ToString());
            TimeSpan uptime = DateTime.Now - session.FirstUsedAt;
            // Elapsed time is written as whole minutes and two-digit seconds, so 125 seconds gives
            // "2:05".
            item.SubItems.Add(string.Format("{0}:{1:d2}", (int)uptime.TotalMinutes, uptime.Seconds));
            // Idle time is computed only for sessions with no references; referenced sessions show
            // N/A instead.
            if (session.RefCount != 0)
                item.SubItems.Add("N/A");
            else
            {
                TimeSpan idle = DateTime.Now - session.LastUsedAt;
                item.SubItems.Add(string.Format("{0}:{1:d2}", (int)idle.TotalMinutes, idle.Seconds));
            }
            item.SubItems.Add(session.RefCount.ToString());
            item.SubItems.Add(session.ActiveChannels.ToString());
            item.SubItems.Add(SizeFormatter.FormatSizeWithSuffix(session.TrafficCounters.BytesSent, false));
            item.SubItems.Add(SizeFormatter.FormatSizeWithSuffix(session.TrafficCounters.BytesReceived, false));
            lvSessions.Items.Add(item);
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
        this.components = new Container();
        this.label1 = new Label();
        this.refreshTimer = new Timer(this.components);
        this.lvSessions = new FlickerFreeListView();
        this.colUserHost = new ColumnHeader();
        this.colPrimary = new ColumnHeader();
        this.colUptime = new ColumnHeader();
        this.colIdleTime = new ColumnHeader();
        this.colReferences = new ColumnHeader();
        this.colChannels = new ColumnHeader();
        this.colSent = new ColumnHeader();
        this.colReceived = new ColumnHeader();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new Point(12, 9);
        this.label1.Name = "label1";
        this.label1.Size = new Size(123, 13);
        this.label1.TabIndex = 2;
        this.label1.Text = "Active SSH connections";
        // 
        // refreshTimer
        // 
        this.refreshTimer.Enabled = true;
        this.refreshTimer.Tick += new EventHandler(this.RefreshTimer_Tick);
        // 
        // lvSessions
        // 
        this.lvSessions.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        this.lvSessions.Columns.AddRange(new ColumnHeader[] {
            this.colUserHost,
            this.colPrimary,
            this.colUptime,
            this.colIdleTime,
            this.colReferences,
            this.colChannels,
            this.colSent,
            this.colReceived});
        this.lvSessions.FullRowSelect = true;
        this.lvSessions.GridLines = true;
        this.lvSessions.Location = new Point(12, 25);
        this.lvSessions.Name = "lvSessions";
        this.lvSessions.Size = new Size(632, 201);
        this.lvSessions.TabIndex = 1;
        this.lvSessions.UseCompatibleStateImageBehavior = false;
        this.lvSessions.View = View.Details;
        // 
        // colUserHost
        // 
        this.colUserHost.Text = "User@host";
        this.colUserHost.Width = 100;
        // 
        // colPrimary
        // 
        this.colPrimary.Text = "Primary";
        this.colPrimary.Width = 100;
        // 
        // colUptime
        // 
        this.colUptime.Text = "Uptime";
        // 
        // colIdleTime
        // 
        this.colIdleTime.Text = "Idle time";
        // 
        // colReferences
        // 
        this.colReferences.Text = "References";
        this.colReferences.Width = 100;
        // 
        // colChannels
        // 
        this.colChannels.Text = "Channels";
        // 
        // colSent
        // 
        this.colSent.Text = "Sent";
        // 
        // colReceived
        // 
        this.colReceived.Text = "Received";
        // 
        // SshDiagnosticsForm
        // 
        this.ClientSize = new Size(656, 238);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.lvSessions);
        this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
        this.Name = "SSHDiagnosticsForm";
        this.Text = "SSH Diagnostics";
        this.TopMost = true;
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
