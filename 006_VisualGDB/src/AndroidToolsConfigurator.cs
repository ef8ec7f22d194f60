/*
 * Implements a modal dialog that finds, installs and saves the paths of the JDK, Android SDK, NDK,
 * Ant and Android Studio, controls the HAXM service, and switches Android MSBuild files between
 * two debugger flavors. The constructor loads the saved paths into PathTextBox fields. Detect
 * buttons fill those fields from environment variables, registry keys or folder scans. Install
 * buttons fetch a package list from a server and pass it to InstallPackages, which shows a license
 * dialog, downloads archives and writes the new directories back into the fields. A timer polls
 * the service state, and OK validates the paths before copying them into the application settings
 * and saving them.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.ComponentModel;
using MeldeTia.Tools;

class AndroidToolsConfigurator : FormBase
{
    /// <summary>
    /// Sent as the apiver query parameter in both package-list requests, so the server can answer
    /// with packages for this protocol level.
    /// </summary>
    const int requiredAPIVersion = 3;
    /// <summary>
    /// Windows service name used by the timer poll and by the start/stop handlers, both through
    /// ServiceController and through the sc.exe fallback.
    /// </summary>
    const string haxmServiceName = "intelhaxm";

    #region Designer

    private System.ComponentModel.IContainer components;
    private Label label1;
    private PathTextBox JDKPath;
    private Button btnDetectJDK;
    private Button btnInstallJDK;
    private Label label2;
    private PathTextBox SDKPath;
    private Button btnDetectSDK;
    private Button btnInstallSDK;
    private Label label3;
    private PathTextBox NDKPath;
    private Button btnDetectNDK;
    private Button btnInstallNDK;
    private Label label5;
    private PathTextBox ANTPath;
    private Button btnDetectANT;
    private Button btnInstallANT;
    private LinkLabel linkLabel1;
    private Button btnOK;
    private Button btnCancel;
    private Label label4;
    private Label lblHAXMState;
    private Button btnInstallHAXM;
    private System.Windows.Forms.Timer timer1;
    private Button btnStartHAXM;
    private Button btnStopHAXM;
    private Label label6;
    private Button btnVSAndroidSupport;
    private Button btnInstallAll;
    private Label label7;
    private Label label8;
    private PathTextBox AndroidStudioPath;
    private Button btnDetectAndroidStudio;

    /// <summary>
    /// Disposes the designer container, which owns timer1 because the timer was created with it, so
    /// the polling stops when the form is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Designer layout. The designer stores plain strings in the Tag properties, and the
    /// constructor later replaces the Install buttons' tags with ToolPathTag objects. The JDK and
    /// ANT boxes share FixJDKPath, and each browse box picks a marker file (javac.exe,
    /// ndk-build.cmd, SDK Manager.exe, ant.cmd, studio.exe) whose folder is then trimmed by its Fix
    /// handler. The HAXM Install and Start buttons share one location, so the timer swaps them by
    /// visibility.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AndroidToolsConfigurator));
        this.label1 = new System.Windows.Forms.Label();
        this.btnDetectJDK = new System.Windows.Forms.Button();
        this.btnInstallJDK = new System.Windows.Forms.Button();
        this.label2 = new System.Windows.Forms.Label();
        this.btnDetectSDK = new System.Windows.Forms.Button();
        this.btnInstallSDK = new System.Windows.Forms.Button();
        this.label3 = new System.Windows.Forms.Label();
        this.btnDetectNDK = new System.Windows.Forms.Button();
        this.btnInstallNDK = new System.Windows.Forms.Button();
        this.label5 = new System.Windows.Forms.Label();
        this.btnDetectANT = new System.Windows.Forms.Button();
        this.btnInstallANT = new System.Windows.Forms.Button();
        this.linkLabel1 = new System.Windows.Forms.LinkLabel();
        this.btnOK = new System.Windows.Forms.Button();
        this.btnCancel = new System.Windows.Forms.Button();
        this.ANTPath = new PathTextBox();
        this.NDKPath = new PathTextBox();
        this.SDKPath = new PathTextBox();
        this.JDKPath = new PathTextBox();
        this.label4 = new System.Windows.Forms.Label();
        this.lblHAXMState = new System.Windows.Forms.Label();
        this.btnInstallHAXM = new System.Windows.Forms.Button();
        this.timer1 = new System.Windows.Forms.Timer(this.components);
        this.btnStartHAXM = new System.Windows.Forms.Button();
        this.btnStopHAXM = new System.Windows.Forms.Button();
        this.label6 = new System.Windows.Forms.Label();
        this.btnVSAndroidSupport = new System.Windows.Forms.Button();
        this.btnInstallAll = new System.Windows.Forms.Button();
        this.label7 = new System.Windows.Forms.Label();
        this.label8 = new System.Windows.Forms.Label();
        this.AndroidStudioPath = new PathTextBox();
        this.btnDetectAndroidStudio = new System.Windows.Forms.Button();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 17);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(90, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "JDK Path (32-bit):";
        // 
        // btnDetectJDK
        // 
        this.btnDetectJDK.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnDetectJDK.Location = new System.Drawing.Point(485, 12);
        this.btnDetectJDK.Name = "btnDetectJDK";
        this.btnDetectJDK.Size = new System.Drawing.Size(75, 23);
        this.btnDetectJDK.TabIndex = 2;
        this.btnDetectJDK.Tag = "JDK";
        this.btnDetectJDK.Text = "Detect";
        this.btnDetectJDK.UseVisualStyleBackColor = true;
        this.btnDetectJDK.Click += new System.EventHandler(this.btnDetectJDK_Click);
        // 
        // btnInstallJDK
        // 
        this.btnInstallJDK.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnInstallJDK.Location = new System.Drawing.Point(566, 12);
        this.btnInstallJDK.Name = "btnInstallJDK";
        this.btnInstallJDK.Size = new System.Drawing.Size(75, 23);
        this.btnInstallJDK.TabIndex = 3;
        this.btnInstallJDK.Tag = "JDK";
        this.btnInstallJDK.Text = "Install";
        this.btnInstallJDK.UseVisualStyleBackColor = true;
        this.btnInstallJDK.Click += new System.EventHandler(this.btnInstallTool_Click);
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(12, 46);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(96, 13);
        this.label2.TabIndex = 0;
        this.label2.Text = "Android SDK Path:";
        // 
        // btnDetectSDK
        // 
        this.btnDetectSDK.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnDetectSDK.Location = new System.Drawing.Point(485, 41);
        this.btnDetectSDK.Name = "btnDetectSDK";
        this.btnDetectSDK.Size = new System.Drawing.Size(75, 23);
        this.btnDetectSDK.TabIndex = 5;
        this.btnDetectSDK.Tag = "SDK";
        this.btnDetectSDK.Text = "Detect";
        this.btnDetectSDK.UseVisualStyleBackColor = true;
        this.btnDetectSDK.Click += new System.EventHandler(this.btnDetectSDK_Click);
        // 
        // btnInstallSDK
        // 
        this.btnInstallSDK.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnInstallSDK.Location = new System.Drawing.Point(566, 41);
        this.btnInstallSDK.Name = "btnInstallSDK";
        this.btnInstallSDK.Size = new System.Drawing.Size(75, 23);
        this.btnInstallSDK.TabIndex = 6;
        this.btnInstallSDK.Tag = "SDK";
        this.btnInstallSDK.Text = "Install";
        this.btnInstallSDK.UseVisualStyleBackColor = true;
        this.btnInstallSDK.Click += new System.EventHandler(this.btnInstallTool_Click);
        // 
        // label3
        // 
        this.label3.AutoSize = true;
        this.label3.Location = new System.Drawing.Point(12, 75);
        this.label3.Name = "label3";
        this.label3.Size = new System.Drawing.Size(97, 13);
        this.label3.TabIndex = 0;
        this.label3.Text = "Android NDK Path:";
        // 
        // btnDetectNDK
        // 
        this.btnDetectNDK.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnDetectNDK.Location = new System.Drawing.Point(485, 70);
        this.btnDetectNDK.Name = "btnDetectNDK";
        this.btnDetectNDK.Size = new System.Drawing.Size(75, 23);
        this.btnDetectNDK.TabIndex = 8;
        this.btnDetectNDK.Tag = "NDK";
        this.btnDetectNDK.Text = "Detect";
        this.btnDetectNDK.UseVisualStyleBackColor = true;
        this.btnDetectNDK.Click += new System.EventHandler(this.btnDetectNDK_Click);
        // 
        // btnInstallNDK
        // 
        this.btnInstallNDK.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnInstallNDK.Location = new System.Drawing.Point(566, 70);
        this.btnInstallNDK.Name = "btnInstallNDK";
        this.btnInstallNDK.Size = new System.Drawing.Size(75, 23);
        this.btnInstallNDK.TabIndex = 9;
        this.btnInstallNDK.Tag = "NDK";
        this.btnInstallNDK.Text = "Install";
        this.btnInstallNDK.UseVisualStyleBackColor = true;
        this.btnInstallNDK.Click += new System.EventHandler(this.btnInstallTool_Click);
        // 
        // label5
        // 
        this.label5.AutoSize = true;
        this.label5.Location = new System.Drawing.Point(12, 105);
        this.label5.Name = "label5";
        this.label5.Size = new System.Drawing.Size(143, 13);
        this.label5.TabIndex = 0;
        this.label5.Text = "Apache ANT Path (optional):";
        // 
        // btnDetectANT
        // 
        this.btnDetectANT.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnDetectANT.Location = new System.Drawing.Point(485, 100);
        this.btnDetectANT.Name = "btnDetectANT";
        this.btnDetectANT.Size = new System.Drawing.Size(75, 23);
        this.btnDetectANT.TabIndex = 11;
        this.btnDetectANT.Tag = "ANT";
        this.btnDetectANT.Text = "Detect";
        this.btnDetectANT.UseVisualStyleBackColor = true;
        this.btnDetectANT.Click += new System.EventHandler(this.btnDetectANT_Click);
        // 
        // btnInstallANT
        // 
        this.btnInstallANT.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnInstallANT.Location = new System.Drawing.Point(566, 100);
        this.btnInstallANT.Name = "btnInstallANT";
        this.btnInstallANT.Size = new System.Drawing.Size(75, 23);
        this.btnInstallANT.TabIndex = 12;
        this.btnInstallANT.Tag = "ANT";
        this.btnInstallANT.Text = "Install";
        this.btnInstallANT.UseVisualStyleBackColor = true;
        this.btnInstallANT.Click += new System.EventHandler(this.btnInstallTool_Click);
        // 
        // linkLabel1
        // 
        this.linkLabel1.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
        this.linkLabel1.AutoSize = true;
        this.linkLabel1.Location = new System.Drawing.Point(12, 259);
        this.linkLabel1.Name = "linkLabel1";
        this.linkLabel1.Size = new System.Drawing.Size(188, 13);
        this.linkLabel1.TabIndex = 100;
        this.linkLabel1.TabStop = true;
        this.linkLabel1.Text = "Read more about Android-related tools";
        this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
        // 
        // btnOK
        // 
        this.btnOK.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
        this.btnOK.Location = new System.Drawing.Point(485, 254);
        this.btnOK.Name = "btnOK";
        this.btnOK.Size = new System.Drawing.Size(75, 23);
        this.btnOK.TabIndex = 101;
        this.btnOK.Text = "OK";
        this.btnOK.UseVisualStyleBackColor = true;
        this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
        // 
        // btnCancel
        // 
        this.btnCancel.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(566, 254);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(75, 23);
        this.btnCancel.TabIndex = 102;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = true;
        // 
        // ANTPath
        // 
        this.ANTPath.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
        this.ANTPath.UseFolderDialog = false;
        this.ANTPath.Filter = "ant.cmd|ant.cmd";
        this.ANTPath.Location = new System.Drawing.Point(168, 100);
        this.ANTPath.MinimumSize = new System.Drawing.Size(300, 20);
        this.ANTPath.Name = "ANTPath";
        this.ANTPath.InitialPath = null;
        this.ANTPath.ControlName = "fsANT";
        this.ANTPath.Size = new System.Drawing.Size(311, 24);
        this.ANTPath.TabIndex = 10;
        this.ANTPath.Tag = "ANT";
        this.ANTPath.FixSelectedPath += new PathTextBox.PathChangedHandler(this.FixJDKPath);
        // 
        // NDKPath
        // 
        this.NDKPath.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
        this.NDKPath.UseFolderDialog = false;
        this.NDKPath.Filter = "ndk-build.cmd|ndk-build.cmd";
        this.NDKPath.Location = new System.Drawing.Point(168, 71);
        this.NDKPath.MinimumSize = new System.Drawing.Size(300, 20);
        this.NDKPath.Name = "NDKPath";
        this.NDKPath.InitialPath = null;
        this.NDKPath.ControlName = "fsNDK";
        this.NDKPath.Size = new System.Drawing.Size(311, 24);
        this.NDKPath.TabIndex = 7;
        this.NDKPath.Tag = "NDK";
        this.NDKPath.FixSelectedPath += new PathTextBox.PathChangedHandler(this.FixNDKPath);
        // 
        // SDKPath
        // 
        this.SDKPath.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
        this.SDKPath.UseFolderDialog = false;
        this.SDKPath.Filter = "SDK Manager.exe|SDK Manager.exe";
        this.SDKPath.Location = new System.Drawing.Point(168, 41);
        this.SDKPath.MinimumSize = new System.Drawing.Size(300, 20);
        this.SDKPath.Name = "SDKPath";
        this.SDKPath.InitialPath = null;
        this.SDKPath.ControlName = "fsSDK";
        this.SDKPath.Size = new System.Drawing.Size(311, 24);
        this.SDKPath.TabIndex = 4;
        this.SDKPath.Tag = "SDK";
        this.SDKPath.FixSelectedPath += new PathTextBox.PathChangedHandler(this.FixSDKPath);
        // 
        // JDKPath
        // 
        this.JDKPath.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
        this.JDKPath.UseFolderDialog = false;
        this.JDKPath.Filter = "javac.exe|javac.exe";
        this.JDKPath.Location = new System.Drawing.Point(168, 12);
        this.JDKPath.MinimumSize = new System.Drawing.Size(300, 20);
        this.JDKPath.Name = "JDKPath";
        this.JDKPath.InitialPath = null;
        this.JDKPath.ControlName = "fsJDK";
        this.JDKPath.Size = new System.Drawing.Size(311, 24);
        this.JDKPath.TabIndex = 1;
        this.JDKPath.Tag = "JDK";
        this.JDKPath.FixSelectedPath += new PathTextBox.PathChangedHandler(this.FixJDKPath);
        // 
        // label4
        // 
        this.label4.AutoSize = true;
        this.label4.Location = new System.Drawing.Point(12, 196);
        this.label4.Name = "label4";
        this.label4.Size = new System.Drawing.Size(357, 13);
        this.label4.TabIndex = 0;
        this.label4.Text = "Intel Hardware Accelerated Execution Manager (HAXM) service (optional):";
        // 
        // lblHAXMState
        // 
        this.lblHAXMState.AutoSize = true;
        this.lblHAXMState.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.lblHAXMState.Location = new System.Drawing.Point(372, 196);
        this.lblHAXMState.Name = "lblHAXMState";
        this.lblHAXMState.Size = new System.Drawing.Size(76, 13);
        this.lblHAXMState.TabIndex = 0;
        this.lblHAXMState.Text = "not installed";
        // 
        // btnInstallHAXM
        // 
        this.btnInstallHAXM.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnInstallHAXM.Location = new System.Drawing.Point(485, 188);
        this.btnInstallHAXM.Name = "btnInstallHAXM";
        this.btnInstallHAXM.Size = new System.Drawing.Size(156, 23);
        this.btnInstallHAXM.TabIndex = 13;
        this.btnInstallHAXM.Tag = "";
        this.btnInstallHAXM.Text = "Install";
        this.btnInstallHAXM.UseVisualStyleBackColor = true;
        this.btnInstallHAXM.Click += new System.EventHandler(this.btnInstallTool_Click);
        // 
        // timer1
        // 
        this.timer1.Enabled = true;
        this.timer1.Interval = 500;
        this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
        // 
        // btnStartHAXM
        // 
        this.btnStartHAXM.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnStartHAXM.Image = ((System.Drawing.Image)(resources.GetObject("btnStartHAXM.Image")));
        this.btnStartHAXM.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnStartHAXM.Location = new System.Drawing.Point(485, 188);
        this.btnStartHAXM.Name = "btnStartHAXM";
        this.btnStartHAXM.Size = new System.Drawing.Size(75, 23);
        this.btnStartHAXM.TabIndex = 30;
        this.btnStartHAXM.Tag = "";
        this.btnStartHAXM.Text = "Start";
        this.btnStartHAXM.UseVisualStyleBackColor = true;
        this.btnStartHAXM.Click += new System.EventHandler(this.btnStartHAXM_Click);
        // 
        // btnStopHAXM
        // 
        this.btnStopHAXM.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnStopHAXM.Image = ((System.Drawing.Image)(resources.GetObject("btnStopHAXM.Image")));
        this.btnStopHAXM.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnStopHAXM.Location = new System.Drawing.Point(566, 188);
        this.btnStopHAXM.Name = "btnStopHAXM";
        this.btnStopHAXM.Size = new System.Drawing.Size(75, 23);
        this.btnStopHAXM.TabIndex = 31;
        this.btnStopHAXM.Tag = "";
        this.btnStopHAXM.Text = "Stop";
        this.btnStopHAXM.UseVisualStyleBackColor = true;
        this.btnStopHAXM.Click += new System.EventHandler(this.btnStopHAXM_Click);
        // 
        // label6
        // 
        this.label6.AutoSize = true;
        this.label6.Location = new System.Drawing.Point(12, 226);
        this.label6.Name = "label6";
        this.label6.Size = new System.Drawing.Size(285, 13);
        this.label6.TabIndex = 16;
        this.label6.Text = "{ProductName} debugger support of vs-android installation:";
        // 
        // btnVSAndroidSupport
        // 
        this.btnVSAndroidSupport.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnVSAndroidSupport.Location = new System.Drawing.Point(485, 221);
        this.btnVSAndroidSupport.Name = "btnVSAndroidSupport";
        this.btnVSAndroidSupport.Size = new System.Drawing.Size(156, 23);
        this.btnVSAndroidSupport.TabIndex = 40;
        this.btnVSAndroidSupport.Tag = "SDK";
        this.btnVSAndroidSupport.Text = "Add Support";
        this.btnVSAndroidSupport.UseVisualStyleBackColor = true;
        this.btnVSAndroidSupport.Click += new System.EventHandler(this.btnVSAndroidSupport_Click);
        // 
        // btnInstallAll
        // 
        this.btnInstallAll.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnInstallAll.Image = ((System.Drawing.Image)(resources.GetObject("btnInstallAll.Image")));
        this.btnInstallAll.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.btnInstallAll.Location = new System.Drawing.Point(485, 159);
        this.btnInstallAll.Name = "btnInstallAll";
        this.btnInstallAll.Size = new System.Drawing.Size(156, 23);
        this.btnInstallAll.TabIndex = 20;
        this.btnInstallAll.Tag = "SDK";
        this.btnInstallAll.Text = "Install ALL";
        this.btnInstallAll.UseVisualStyleBackColor = true;
        this.btnInstallAll.Click += new System.EventHandler(this.btnInstallAll_Click);
        // 
        // label7
        // 
        this.label7.AutoSize = true;
        this.label7.Location = new System.Drawing.Point(12, 164);
        this.label7.Name = "label7";
        this.label7.Size = new System.Drawing.Size(267, 13);
        this.label7.TabIndex = 0;
        this.label7.Text = "VisualGDB can also install all required tools in one step:";
        // 
        // label8
        // 
        this.label8.AutoSize = true;
        this.label8.Location = new System.Drawing.Point(12, 135);
        this.label8.Name = "label8";
        this.label8.Size = new System.Drawing.Size(150, 13);
        this.label8.TabIndex = 0;
        this.label8.Text = "Android Studio Path (optional):";
        // 
        // AndroidStudioPath
        // 
        this.AndroidStudioPath.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
        this.AndroidStudioPath.UseFolderDialog = false;
        this.AndroidStudioPath.Filter = "Android Studio Executable|studio.exe";
        this.AndroidStudioPath.Location = new System.Drawing.Point(168, 130);
        this.AndroidStudioPath.MinimumSize = new System.Drawing.Size(300, 20);
        this.AndroidStudioPath.Name = "AndroidStudioPath";
        this.AndroidStudioPath.InitialPath = null;
        this.AndroidStudioPath.ControlName = "fsAndroidStudio";
        this.AndroidStudioPath.Size = new System.Drawing.Size(311, 24);
        this.AndroidStudioPath.TabIndex = 10;
        this.AndroidStudioPath.Tag = "ANT";
        this.AndroidStudioPath.FixSelectedPath += new PathTextBox.PathChangedHandler(this.FixAndroidStudioPath);
        // 
        // btnDetectAndroidStudio
        // 
        this.btnDetectAndroidStudio.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
        this.btnDetectAndroidStudio.Location = new System.Drawing.Point(485, 130);
        this.btnDetectAndroidStudio.Name = "btnDetectAndroidStudio";
        this.btnDetectAndroidStudio.Size = new System.Drawing.Size(156, 23);
        this.btnDetectAndroidStudio.TabIndex = 11;
        this.btnDetectAndroidStudio.Tag = "AndroidStudio";
        this.btnDetectAndroidStudio.Text = "Detect";
        this.btnDetectAndroidStudio.UseVisualStyleBackColor = true;
        this.btnDetectAndroidStudio.Click += new System.EventHandler(this.btnDetectAndroidStudio_Click);
        // 
        // AndroidToolsConfigurator
        // 
        this.AcceptButton = this.btnOK;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(653, 288);
        this.Controls.Add(this.btnInstallAll);
        this.Controls.Add(this.btnVSAndroidSupport);
        this.Controls.Add(this.label6);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.btnOK);
        this.Controls.Add(this.linkLabel1);
        this.Controls.Add(this.btnStopHAXM);
        this.Controls.Add(this.btnStartHAXM);
        this.Controls.Add(this.btnInstallHAXM);
        this.Controls.Add(this.btnInstallANT);
        this.Controls.Add(this.btnInstallNDK);
        this.Controls.Add(this.btnInstallSDK);
        this.Controls.Add(this.btnInstallJDK);
        this.Controls.Add(this.btnDetectAndroidStudio);
        this.Controls.Add(this.btnDetectANT);
        this.Controls.Add(this.btnDetectNDK);
        this.Controls.Add(this.btnDetectSDK);
        this.Controls.Add(this.btnDetectJDK);
        this.Controls.Add(this.AndroidStudioPath);
        this.Controls.Add(this.ANTPath);
        this.Controls.Add(this.lblHAXMState);
        this.Controls.Add(this.label7);
        this.Controls.Add(this.label8);
        this.Controls.Add(this.label4);
        this.Controls.Add(this.label5);
        this.Controls.Add(this.NDKPath);
        this.Controls.Add(this.label3);
        this.Controls.Add(this.SDKPath);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.JDKPath);
        this.Controls.Add(this.label1);
        this.MaximumSize = new System.Drawing.Size(2000, 327);
        this.MinimizeBox = false;
        this.MinimumSize = new System.Drawing.Size(640, 327);
        this.Name = "AndroidSettingsForm";
        this.Padding = new System.Windows.Forms.Padding(9);
        this.ShowIcon = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Android Settings";
        this.ResumeLayout(false);
        this.PerformLayout();
    }
    #endregion

    /// <summary>
    /// Describes one installable tool. It is stored in an Install button's Tag, and
    /// btnInstallTool_Click reads ToolName from it to build the item query parameter.
    /// </summary>
    class ToolPathTag
    {
        public string ToolName;
        public PathTextBox PathBox;
        public Button InstallButton;
    }


    /// <summary>
    /// Builds the form, then loads the stored tool paths. The tags are set only after
    /// InitializeComponent, because the designer writes plain strings there and
    /// btnInstallTool_Click needs a ToolPathTag.
    /// </summary>
    public AndroidToolsConfigurator()
    {

        InitializeComponent();

        // Substitutes the product name into label6, whose designer text contains the {ProductName}
        // placeholder.
        ControlLayout.ApplyProductName(new Control[] { label6 });

        var vgdbSettings = HostHelpers.AppServices.AppSettings;

        JDKPath.Text = vgdbSettings.Android.Tools.JDKPath;
        SDKPath.Text = vgdbSettings.Android.Tools.SDKPath;
        NDKPath.Text = vgdbSettings.Android.Tools.NDKPath;
        ANTPath.Text = vgdbSettings.Android.Tools.ANTPath;
        AndroidStudioPath.Text = vgdbSettings.Android.Tools.AndroidStudioPath;

        btnInstallANT.Tag = new ToolPathTag() { ToolName = "ANT", InstallButton = btnDetectANT, PathBox = this.ANTPath };
        btnInstallSDK.Tag = new ToolPathTag() { ToolName = "SDK", InstallButton = btnDetectSDK, PathBox = this.SDKPath };
        btnInstallJDK.Tag = new ToolPathTag() { ToolName = "JDK", InstallButton = btnDetectJDK, PathBox = this.JDKPath };
        btnInstallNDK.Tag = new ToolPathTag() { ToolName = "NDK", InstallButton = btnDetectNDK, PathBox = this.NDKPath };
        // HAXM has no path box, so only its tool name is filled in. InstallPackages also maps this
        // package type to no control.
        btnInstallHAXM.Tag = new ToolPathTag() { ToolName = "HAXM" };

        // Runs the poll once straight away, so the HAXM label and buttons are correct before the
        // first 500 ms tick. The null arguments are never used by the handler.
        timer1_Tick(null, null);
        UpdateVsAndroidButton();

    }


    /// <summary>
    /// Handles every per-tool Install button, including HAXM. It requests the package list for one
    /// tool, fills in the missing size and license text, and installs it. Any failure, including a
    /// Tag that is not a ToolPathTag, is reported through HandleException.
    /// </summary>
    void btnInstallTool_Click(object sender, EventArgs _args)
    {
        try
        {
            var installInfo = (sender as Control).Tag as ToolPathTag;
            string URL = string.Format("https://toolsvendor.example/android/install_redir.php?apiver={0}&item={1}", requiredAPIVersion, installInfo.ToolName);

            var client = HostHelpers.CreateWebClient();
            var reply = BSPEngine.XmlTools.LoadObject<VisualGDB.Android.AndroidToolPackage[]>(client.DownloadData(URL), new Type[0]);

            // A per-item request must return exactly one package. Zero or several packages are
            // treated as a bad reply, so InstallPackages is never entered with an empty or mixed
            // list from this path.
            if (reply.Length != 1)
                throw new Exception("Unexpected server reply while trying to get Android package information");

            foreach (var package in reply)
            {
                // A size of 0 from the server means unknown, so it is taken from the content
                // length of the third-party URL, cast to int, so that the license dialog can show
                // a total size.
                if (!string.IsNullOrEmpty(package.ThirdPartyPackageURL) && package.ThirdPartyPackageSize == 0)
                {
                    string dummy;
                    package.ThirdPartyPackageSize = (int)MultiThreadedDownloader.GetContentLength(package.ThirdPartyPackageURL, out dummy);
                }

                // The license is downloaded as text now, so InstallPackages can show it in the
                // license dialog without needing network access itself.
                if (!string.IsNullOrEmpty(package.PackageLicenseURL))
                    package.LicenseText = client.DownloadString(package.PackageLicenseURL);
            }

            InstallPackages(reply);
        }
        catch (Exception e)
        {
            MessageDialogs.HandleException(e);
        }

    }

    /// <summary>
    /// Joins the parts with a backslash, for example "C:\jdk" and "bin\javac.exe" give
    /// "C:\jdk\bin\javac.exe", then checks the result with the full-path overload.
    /// </summary>
    bool IsValidPackagePath(string basePath, string relativePath, string PackageName, string Description)
    {
        string fullPath = basePath + "\\" + relativePath;
        return IsValidPackagePath(fullPath, PackageName, Description);
    }

    /// <summary>
    /// Returns true only when the file exists. Otherwise it shows the missing path, with the
    /// optional description after a blank line, and returns false so the caller can stop.
    /// </summary>
    bool IsValidPackagePath(string fullPath, string PackageName, string Description)
    {
        try
        {
            if (!File.Exists(fullPath))
                throw new FileNotFoundException();

            return true;
        }
        catch
        {
            MessageDialogs.ShowInfo(string.Format("{0} path is invalid: cannot find {1}{2}", PackageName, fullPath, (string.IsNullOrEmpty(Description) ? "" : (".\n\n" + Description))));
            return false;
        }
    }


    /// <summary>
    /// Validates, then saves. The settings are changed only after every check passes or the user
    /// accepts every warning, so an early return leaves the saved paths untouched.
    /// </summary>
    void btnOK_Click(object sender, EventArgs e)
    {
        // Holding Shift while pressing OK skips the three existence checks, but the NDK space and
        // version warnings below still apply. The ANT and Android Studio paths are never checked.
        if ((Control.ModifierKeys & Keys.Shift) != Keys.Shift)
        {
            if (!IsValidPackagePath(this.JDKPath.Text, @"bin\javac.exe", "JDK", null))
                return;

            if (!IsValidPackagePath(AndroidSdkTools.BuildAdbPath(SDKPath.Text), "Android SDK",
                "Android SDK distributions do not come with platform-tools pre-installed. After a fresh install you need to run \"SDK Manager.exe\" from the Android SDK directory as administrator and install platform-tools and build-tools manually."))
                return;

            if (!IsValidPackagePath(NdkTools.BuildNdkBuildPath(NDKPath.Text), "Android NDK", null))
                return;
        }

        // The space warning is shown even when Shift was held. Cancelling it returns without
        // saving.
        if (NDKPath.Text.Contains(" ") && !MessageDialogs.AskWarning("The NDK path contains spaces. This may cause strange bugs with Android tools. Are you sure you want to use this path?"))
            return;

        try
        {
            // Reads release.txt from the NDK root. A missing file or a non-matching text falls
            // through to the empty catch, so no version warning is shown.
            string relText = File.ReadAllText(Path.Combine(NDKPath.Text, "release.txt"));
            // Matches an "r", digits and one letter. Because $ may match before a final newline,
            // "r8e\n" gives 8. "r7c" gives 7 and triggers the warning, while "r10" with no letter
            // does not match and gives no warning.
            var rx = new Regex("^r([0-9]+)[a-zA-Z]$");
            var m = rx.Match(relText);
            if (m.Success)
            {
                int ver = int.Parse(m.Groups[1].ToString());
                if (ver < 8)
                {
                    if (!MessageDialogs.AskWarning("Warning! You are using an old version of Android NDK that contains bugs in the build system. Please install NDK r8 or later. Press OK to ignore and continue with the old NDK."))
                        return;
                }
            }
        }
        catch { }

        var vgdbSettings = HostHelpers.AppServices.AppSettings;
        vgdbSettings.Android.Tools.JDKPath = JDKPath.Text;
        vgdbSettings.Android.Tools.SDKPath = SDKPath.Text;
        vgdbSettings.Android.Tools.NDKPath = NDKPath.Text;
        vgdbSettings.Android.Tools.ANTPath = ANTPath.Text;
        vgdbSettings.Android.Tools.AndroidStudioPath = AndroidStudioPath.Text;

        // Pushes the new paths into the environment before the settings are written to disk.
        vgdbSettings.UpdateVSEnvironment();

        vgdbSettings.Save();
        // Setting DialogResult closes the modal dialog with OK. Cancel relies on the designer's
        // DialogResult on btnCancel.
        DialogResult = DialogResult.OK;
    }

    private void btnDetectJDK_Click(object sender, System.EventArgs e)
    {
        try
        {
            JDKPath.Text = DetectJavaHome();
        }
        catch (System.Exception)
        {
            MessageDialogs.ShowWarning("Cannot detect JDK location. Please specify it manually.");
        }
    }

    /// <summary>
    /// Finds a JDK root whose bin folder holds javac.exe. JAVA_HOME is tried first, then the
    /// registry CurrentVersion subkey. A missing key, version or file throws, and the caller turns
    /// that into a warning.
    /// </summary>
    public static string DetectJavaHome()
    {
        string result = System.Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(result) && File.Exists(result + @"\bin\javac.exe"))
            return result;

        // If this key or the version subkey is absent, the following dereference throws, which
        // btnDetectJDK_Click catches and reports.
        var javaSDKKey = Registry.LocalMachine.OpenSubKey(@"Software\JavaSoft\Java Development Kit");
        string version = javaSDKKey.GetValue("CurrentVersion") as string;
        var versionKey = javaSDKKey.OpenSubKey(version);
        result = (string)versionKey.GetValue("JavaHome");
        if (result == null) throw new System.Exception("JavaHome not specified");

        if (!File.Exists(result + @"\bin\javac.exe"))
            throw new System.NotSupportedException();
        return result;
    }

    /// <summary>
    /// Also used for ANT. It removes two path levels, so "C:\jdk\bin\javac.exe" becomes "C:\jdk"
    /// and "C:\ant\bin\ant.cmd" becomes "C:\ant".
    /// </summary>
    void FixJDKPath(object sender, ref string path)
    {
        path = Path.GetDirectoryName(Path.GetDirectoryName(path));
    }



    /// <summary>
    /// Tries ANDROID_HOME, then the registry Path value, then adt-bundle-* folders with an SDK
    /// subfolder, and accepts the first location where BuildAdbPath points at an existing file.
    /// </summary>
    private void btnDetectSDK_Click(object sender, System.EventArgs e)
    {
        try
        {           
            string result = System.Environment.GetEnvironmentVariable("ANDROID_HOME");
            if (!string.IsNullOrEmpty(result) && File.Exists(AndroidSdkTools.BuildAdbPath(result)))
            {
                SDKPath.Text = result;
                return;
            }

            var android = Registry.LocalMachine.OpenSubKey(@"Software\Android SDK Tools");
            // The null-conditional lets a missing registry key fall through to the folder scan
            // rather than stopping here.
            result = android?.GetValue("Path") as string;

            if (!File.Exists(AndroidSdkTools.BuildAdbPath(result)))
            {
                // Searches C:\ first and Program Files only if C:\ has no match. Each bundle is
                // accepted only if its SDK subfolder contains adb, for example
                // "C:\adt-bundle-x\SDK".
                var misc = GetInstallableDirectory("adt-bundle-*", @"c:\", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                foreach (string s in misc)
                    if (File.Exists(AndroidSdkTools.BuildAdbPath(Path.Combine(s, "SDK"))))
                    {
                        SDKPath.Text = s + @"\SDK";
                        return;
                    }
                // No candidate worked. Throwing routes to the shared warning in the catch.
                throw new System.NotSupportedException();
            }

            SDKPath.Text = result;
        }
        catch (System.Exception)
        {
            MessageDialogs.ShowWarning("Cannot detect Android SDK location. Please specify it manually.");
        }
    }

    /// <summary>
    /// Returns the wildcard matches from the first search root that has any, without combining
    /// roots. A root that does not exist makes GetDirectories throw to the caller. Returns an empty
    /// array when no root matches.
    /// </summary>
    string[] GetInstallableDirectory(string name, params string[] options)
    {
        foreach (var path in options)
        {
            var res = Directory.GetDirectories(path, name);
            if (res.Length > 0)
                return res;
        }

        return new string[0];
    }

    /// <summary>
    /// Tries ANDROID_NDK_ROOT, then the android-ndk-* folder that sorts last. An empty scan makes
    /// misc2[-1] throw, which ends in the same warning as a folder without ndk-build.
    /// </summary>
    private void btnDetectNDK_Click(object sender, System.EventArgs e)
    {
        try
        {
            string result = System.Environment.GetEnvironmentVariable("ANDROID_NDK_ROOT");

            if (!string.IsNullOrEmpty(result) && File.Exists(NdkTools.BuildNdkBuildPath(result)))
            {
                NDKPath.Text = result;
                return;
            }

            var misc = GetInstallableDirectory("android-ndk-*", @"c:\", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            var misc2 = new List<string>(misc);
            // Orders the names as text and picks the last one, so the choice depends on string
            // comparison of the version suffixes, not on numeric order.
            misc2.Sort();
            result = misc2[misc2.Count - 1];

            if (!File.Exists(NdkTools.BuildNdkBuildPath(result)))
                throw new System.NotSupportedException();

            NDKPath.Text = result;
        }
        catch (System.Exception)
        {
            MessageDialogs.ShowWarning("Cannot detect Android NDK location. Please specify it manually.");
        }
    }


    /// <summary>
    /// Removes the file name only, because ndk-build.cmd sits in the NDK root:
    /// "C:\ndk\ndk-build.cmd" becomes "C:\ndk".
    /// </summary>
    void FixNDKPath(object sender, ref string path)
    {
        path = Path.GetDirectoryName(path);
    }



    /// <summary>
    /// Same pattern as NDK detection: ANT_HOME if bin\ant.cmd exists, otherwise the last
    /// apache-ant-* folder in sort order. An empty scan throws into the warning.
    /// </summary>
    private void btnDetectANT_Click(object sender, System.EventArgs e)
    {
        try
        {
            string result = System.Environment.GetEnvironmentVariable("ANT_HOME");
            if (!string.IsNullOrEmpty(result) && File.Exists(result + @"\bin\ant.cmd"))
            {
                ANTPath.Text = result;
                return;
            }

            var misc = GetInstallableDirectory("apache-ant-*", @"c:\", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
            var misc2 = new List<string>(misc);
            misc2.Sort();
            result = misc2[misc2.Count - 1];
            if (!File.Exists(result + @"\bin\ant.cmd")) throw new System.NotSupportedException();
            ANTPath.Text = result;
        }
        catch (System.Exception)
        {
            MessageDialogs.ShowWarning("Cannot detect Apache ANT location. Please specify it manually.");
        }
    }

    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        System.Diagnostics.Process.Start("http://toolsvendor.example/android/tools");
    }

    /// <summary>
    /// Polls the HAXM service. Reading Status on a service that does not exist throws
    /// InvalidOperationException, and the catch treats any exception as "not installed".
    /// </summary>
    private void timer1_Tick(object sender, EventArgs e)
    {

        try
        {
            ServiceController sc = new ServiceController(haxmServiceName);
            // Only Stopped and Running update the label and the Enabled flags. Pending or paused
            // states keep the previous values while the start/stop pair stays visible.
            switch (sc.Status)
            {
                case ServiceControllerStatus.Stopped:
                    lblHAXMState.Text = "stopped";
                    btnStartHAXM.Enabled = true;
                    btnStopHAXM.Enabled = false;
                    break;
                case ServiceControllerStatus.Running:
                    lblHAXMState.Text = "running";
                    btnStartHAXM.Enabled = false;
                    btnStopHAXM.Enabled = true;
                    break;
            }

            // Hides Install and shows Start/Stop. Install and Start occupy the same spot, so
            // exactly one of them is visible.
            btnInstallHAXM.Visible = false;
            btnStopHAXM.Visible = btnStartHAXM.Visible = true;
        }
        catch
        {
            lblHAXMState.Text = "not installed";
            btnStopHAXM.Visible = btnStartHAXM.Visible = false;
            btnInstallHAXM.Visible = true;
        }

    }

    /// <summary>
    /// Starts the service and refreshes the display at once. If ServiceController fails, for
    /// example when access is denied, it falls back to running sc.exe, and the timer shows the
    /// outcome on a later tick.
    /// </summary>
    private void btnStartHAXM_Click(object sender, EventArgs e)
    {
        try
        {
            ServiceController sc = new ServiceController(haxmServiceName);
            sc.Start();

            timer1_Tick(sender, e);
        }
        catch
        {
            CommandRunner2.RunCommand("sc.exe", @"start " + haxmServiceName, false);
        }
    }

    /// <summary>
    /// Mirror of the start handler, with the same sc.exe fallback and refresh through the timer.
    /// </summary>
    private void btnStopHAXM_Click(object sender, EventArgs e)
    {
        try
        {
            ServiceController sc = new ServiceController(haxmServiceName);
            sc.Stop();

            timer1_Tick(sender, e);
        }
        catch
        {
            CommandRunner2.RunCommand("sc.exe", @"stop " + haxmServiceName, false);
        }
    }

    /// <summary>
    /// Removes "SDK Manager.exe", then descends into an SDK subfolder when there is one:
    /// "C:\adt\SDK Manager.exe" becomes "C:\adt", or "C:\adt\SDK" if that folder exists.
    /// </summary>
    void FixSDKPath(object sender, ref string path)
    {
        path = Path.GetDirectoryName(path);
        var misc = Path.Combine(path, "SDK");
        if (Directory.Exists(misc)) path = misc;
    }

    /// <summary>
    /// Returns true only when at least one debugger XML exists and every existing one contains both
    /// patched markers. With two installs where only one is patched, the result is false and the
    /// button offers "Add Support".
    /// </summary>
    protected static bool IsVsAndroidSupportInstalled()
    {
        bool supportEnabled = true;
        bool noVSAndroid = true;
        foreach (var path in GetVsAndroidTargets())
        {
            if (path.DebuggerPath == null)
                continue;

            if (!File.Exists(path.DebuggerPath))
                continue;

            noVSAndroid = false;
            var xml = File.ReadAllText(path.DebuggerPath);
            supportEnabled &= xml.Contains(@"Name=""VisualGDBDebugger""");
            supportEnabled &= xml.Contains(@"DisplayName=""VisualGDB Android Debugger""");
        }
        return !noVSAndroid && supportEnabled;
    }

    /// <summary>
    /// The button text also serves as the mode flag read by btnVSAndroidSupport_Click, so it must
    /// stay exactly "Add Support" or "Remove Support".
    /// </summary>
    protected void UpdateVsAndroidButton()
    {
        if (IsVsAndroidSupportInstalled())
            btnVSAndroidSupport.Text = "Remove Support";
        else
            btnVSAndroidSupport.Text = "Add Support";
    }

    /// <summary>
    /// Always includes the base v4.0 Android platform folder, then one folder per v* subdirectory,
    /// for example "...\v4.0\V110\Platforms\Android". If the v4.0 folder is missing, the
    /// enumeration error is swallowed and only the base entry is returned.
    /// </summary>
    protected static List<DebuggerConfigPaths> GetVsAndroidTargets()
    {
        var result = new List<DebuggerConfigPaths>();

        string progPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        result.Add(DebuggerConfigPaths.ForToolDirectory(progPath + @"\MSBuild\Microsoft.Cpp\v4.0\Platforms\Android"));

        try
        {
            foreach (var path in Directory.GetDirectories(progPath + @"\MSBuild\Microsoft.Cpp\v4.0", "v*"))
                result.Add(DebuggerConfigPaths.ForToolDirectory(path + @"\Platforms\Android"));
        }
        catch { }

        return result;
    }

    /// <summary>
    /// Compares the full text of the two files. Null paths, missing files or read errors count as
    /// different, which the retry loop treats as a failed copy.
    /// </summary>
    protected static bool FilesMatch(string left, string right)
    {
        try
        {
            if (left == null || right == null || !File.Exists(left) || !File.Exists(right))
                return false;

            string l = File.ReadAllText(left);
            string r = File.ReadAllText(right);
            return l == r;
        }
        catch { return false; }
    }

    /// <summary>
    /// Pairs a temporary patched copy (Source) with the MSBuild file it must overwrite
    /// (Destination).
    /// </summary>
    struct PatchedFileEntry
    {
        public string Destination, Source;
    }

    /// <summary>
    /// Toggles the debugger flavor in every found Android platform folder. The patched text is
    /// staged into temp files first, then a batch file copies all of them over the originals, so
    /// only the batch step writes to the MSBuild folders.
    /// </summary>
    private void btnVSAndroidSupport_Click(object sender, EventArgs e)
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        localAppData = Path.Combine(localAppData, "VisualGDB");
        if (!Directory.Exists(localAppData))
            Directory.CreateDirectory(localAppData);

        // The mode comes from the current button text: "Add Support" means switch to the new
        // names, and anything else reverts them.
        var replace = btnVSAndroidSupport.Text == "Add Support";


        var stagingList = new List<PatchedFileEntry>();


        foreach (var _path in GetVsAndroidTargets())
        {
            var path = _path;

            if (!string.IsNullOrEmpty(path.DebuggerPath) && File.Exists(path.DebuggerPath))
            {
                var content = File.ReadAllText(path.DebuggerPath);
                if (replace)
                {
                    // Plain text replacement of whole attribute strings. Files that are already in
                    // the target state or hold other text are copied back unchanged.
                    content = content.Replace(@"Name=""WindowsRemoteDebugger""", @"Name=""VisualGDBDebugger""");
                    content = content.Replace(@"DisplayName=""Android Debugger""", @"DisplayName=""VisualGDB Android Debugger""");
                }
                else
                {
                    content = content.Replace(@"Name=""VisualGDBDebugger""", @"Name=""WindowsRemoteDebugger""");
                    content = content.Replace(@"DisplayName=""VisualGDB Android Debugger""", @"DisplayName=""Android Debugger""");
                }

                string temp = HostHelpers.CreateTempFilePath();
                File.WriteAllText(temp, content);

                stagingList.Add(new PatchedFileEntry { Destination = path.DebuggerPath, Source = temp });
            }

            if (!string.IsNullOrEmpty(path.PropsPath) && File.Exists(path.PropsPath))
            {
                var content = File.ReadAllText(path.PropsPath);

                if (replace)
                {
                    // Only the conditional default DebuggerFlavor element is rewritten, so an
                    // explicit DebuggerFlavor set by a project is left alone.
                    content = content.Replace(@"<DebuggerFlavor Condition=""'$(DebuggerFlavor)'==''"">WindowsRemoteDebugger</DebuggerFlavor>",
                                              @"<DebuggerFlavor Condition=""'$(DebuggerFlavor)'==''"">VisualGDBDebugger</DebuggerFlavor>");
                }
                else
                {
                    content = content.Replace(@"<DebuggerFlavor Condition=""'$(DebuggerFlavor)'==''"">VisualGDBDebugger</DebuggerFlavor>",
                                              @"<DebuggerFlavor Condition=""'$(DebuggerFlavor)'==''"">WindowsRemoteDebugger</DebuggerFlavor>");
                }

                string temp = HostHelpers.CreateTempFilePath();
                File.WriteAllText(temp, content);

                stagingList.Add(new PatchedFileEntry { Destination = path.PropsPath, Source = temp });
            }
        }

        {
            // One copy /y line is written per staged file. With no files the batch is empty but is
            // still run before the warning below.
            var tempBat = Path.ChangeExtension(HostHelpers.CreateTempFilePath(), ".cmd");
            using (var writer = File.CreateText(tempBat))
            {
                foreach (var action in stagingList)
                    writer.WriteLine(@"copy /y ""{0}"" ""{1}""", action.Source, action.Destination);
            }

            {
                // Runs the batch up to three times. After each run, ok becomes true if any
                // destination still differs from its source, and the loop stops early once all of
                // them match.
                const int tries = 3;
                bool ok = false;

                for (int i = 0; i < tries; ++i)
                {
                    CommandRunner2.RunCommand(@"cmd.exe", @"/c """ + tempBat + "\"", true);

                    ok = false;
                    foreach (var action in stagingList)
                        if (!FilesMatch(action.Source, action.Destination))
                        {
                            ok = true;
                            break;
                        }

                    if (!ok) break;
                }

                // Temp files are removed before any message is shown, on success and on failure
                // alike.
                foreach (var action in stagingList)
                    File.Delete(action.Source);


                File.Delete(tempBat);

                if (stagingList.Count == 0)
                {
                    MessageDialogs.ShowWarning("No vs-android installation found in MSBuild.\nCannot add VisualGDB debugger support.");
                    return;
                }


                // Here ok being true means that at least one copy still differed after the last
                // attempt.
                if (ok)
                {
                    MessageDialogs.ShowError("Failed to patch vs-android MSBuild files.");
                    return;
                }

                // Refreshes the button from the files on disk, so its text follows the actual
                // patch state rather than the requested one.
                UpdateVsAndroidButton();
                if (replace)
                    MessageDialogs.ShowInfo("VS-Android integration has been enabled. To use VisualGDB debugger with vs-Android projects please select it on the Debugging page of the Visual Studio project properties.");
            }
        }

    }

    /// <summary>
    /// Installs all tools at once. The package list is fetched inside RunWithProgress through
    /// PackageSearchState, because that call takes a method with no parameters. The result is read
    /// back from the wrapper, and null is treated as failure.
    /// </summary>
    private void btnInstallAll_Click(object sender, EventArgs e)
    {
        PackageSearchState wrapper = new PackageSearchState();
        wrapper.Owner = this;

        try
        {
            wrapper.Packages = null;
            HostHelpers.RunWithProgress(wrapper.FetchPackages, "Searching for latest packages", "Searching for latest Android tool packages...", true, null);
            if (wrapper.Packages == null)
                throw new Exception("Cannot find latest Android packages");

            InstallPackages(wrapper.Packages);
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }

    }

    /// <summary>
    /// Picks an install root. It returns the first parent or grandparent folder named "android"
    /// among the SDK, NDK, JDK and ANT paths, for example "D:\android\sdk" gives "D:\android".
    /// Otherwise it uses "android" on the drive of the first rooted path, for example "E:\jdk"
    /// gives "E:\android", and with no paths it uses "c:\android".
    /// </summary>
    private string GetInstallScriptPath()
    {
        string[] reference = new string[] { SDKPath.Text, NDKPath.Text, JDKPath.Text, ANTPath.Text };
        string res = null;
        foreach (var path in reference)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) continue;
                if (res == null && Path.IsPathRooted(path)) res = path;
                var test = Path.GetDirectoryName(path);
                // Drive roots have no parent, so GetFileName gets null and ToLower throws. The
                // catch then moves on to the next path.
                if (Path.GetFileName(test).ToLower() == "android") return test;
                test = Path.GetDirectoryName(test);
                if (Path.GetFileName(test).ToLower() == "android") return test;
            }
            catch { }
        }
        if (res != null)
            return Path.Combine(Path.GetPathRoot(res), "android");
        else
            return @"c:\android";
    }

    /// <summary>
    /// Shows the license dialog, downloads and unpacks each package, then writes the resulting
    /// directories back into the matching path boxes. It is used both for one tool and for the full
    /// set.
    /// </summary>
    private void InstallPackages(VisualGDB.Android.AndroidToolPackage[] packages)
    {
        long size = 0;

        foreach (var package in packages)
        {
            package.PackageSize += package.ThirdPartyPackageSize;
            // PackageSize is increased in place by the third-party size, so each package's stored
            // size becomes its total, and size sums those totals for the license dialog.
            size += package.PackageSize;
        }

        string defaultPath = GetInstallScriptPath();

        string toolName, outputPath;
        PathTextBox reference;
        bool useCloud, useCustomInstall;

        // For one package, the shown name is its URL and the target folder sits next to the
        // current path of that tool. For several, everything goes under the default root, one
        // subdirectory per package.
        if (packages.Length == 1)
        {
            toolName = string.IsNullOrEmpty(packages[0].PackageURL) ? packages[0].ThirdPartyPackageURL : packages[0].PackageURL;

            reference = BrowseControlForTool(packages[0].PackageType);
            if (reference == null || !PathUtils.IsSpecified(reference.Text))
            {
                if (string.IsNullOrEmpty(packages[0].ToolSubdirectory))
                    outputPath = null;
                else outputPath = Path.Combine(defaultPath, packages[0].ToolSubdirectory);
            }
            else if (packages[0].PackageType == VisualGDB.Android.AndroidToolPackage.AndroidPackageType.SDK && string.Compare(Path.GetFileName(reference.Text), "SDK", true) == 0)
            {
                // An SDK path ending in "SDK" sits one level deeper, so two levels are removed:
                // "C:\android\adt\SDK" with subdirectory "adt2" gives "C:\android\adt2".
                outputPath = Path.GetDirectoryName(Path.GetDirectoryName(reference.Text)) + @"\" + packages[0].ToolSubdirectory;
            }
            else
            {
                outputPath = Path.GetDirectoryName(reference.Text) + @"\" + packages[0].ToolSubdirectory;
            }

            useCloud = true;
            // HAXM is the only single package installed without the custom-install option.
            useCustomInstall = packages[0].PackageType != VisualGDB.Android.AndroidToolPackage.AndroidPackageType.HAXM;
        }
        else
        {
            useCustomInstall = true;
            toolName = "(JDK, SDK, NDK, Ant)";

            outputPath = defaultPath;
            useCloud = false;
        }

        List<LicenseForm.EulaEntry> licenses = new List<LicenseForm.EulaEntry>();
        foreach (var package in packages)
            if (!string.IsNullOrEmpty(package.LicenseText))
                licenses.Add(new LicenseForm.EulaEntry() { Title = package.PackageDescription, Text = package.LicenseText });

        var form = new LicenseForm(toolName, size, outputPath, useCustomInstall, licenses.ToArray());

        // Anything other than OK in the license dialog cancels with nothing downloaded.
        if (form.ShowModal() != DialogResult.OK)
            return;

        var packagesToInstall = new List<PackageDownloader.DownloadEntry>();

        foreach (var package in packages)
        {
            // Each package can add two ZIP downloads, third-party first, both aimed at the same
            // target folder.
            if (!(string.IsNullOrEmpty(package.ThirdPartyPackageURL)))
                packagesToInstall.Add(new PackageDownloader.DownloadEntry()
                {
                    TargetDirectory = useCloud ? form.InstallPath : Path.Combine(form.InstallPath, package.ToolSubdirectory),
                    DownloadURLs = new BSPEngine.URLWithParameters[] { new BSPEngine.URLWithParameters { URL = package.ThirdPartyPackageURL } },
                    SkipTopDirectories = package.SkippedDirectoryLevels,
                    FriendlyName = package.PackageDescription,
                    PackageType = PackageDownloader.DownloadKind.ZIP,
                    RecreateDirectory = true
                });

            if (!(string.IsNullOrEmpty(package.PackageURL)))
                packagesToInstall.Add(new PackageDownloader.DownloadEntry()
                {
                    TargetDirectory = useCloud ? form.InstallPath : Path.Combine(form.InstallPath, package.ToolSubdirectory),
                    DownloadURLs = new BSPEngine.URLWithParameters[] { new BSPEngine.URLWithParameters { URL = package.PackageURL } },
                    SkipTopDirectories = package.SkippedDirectoryLevels,
                    FriendlyName = package.PackageDescription,
                    PackageType = PackageDownloader.DownloadKind.ZIP,
                    RecreateDirectory = true
                });
        }

        PackageDownloader.InstallPackages(packagesToInstall, false);

        // Runs after the downloads. A path box is updated only if its target folder now exists,
        // and HAXM, which has no path box, is skipped.
        foreach (var package in packages)
        {
            var destControl = BrowseControlForTool(package.PackageType);
            if (destControl != null)
            {
                string newPath = useCloud ? form.InstallPath : Path.Combine(form.InstallPath, package.ToolSubdirectory);

                if (Directory.Exists(newPath)) //The download may have failed
                {
                    destControl.Text = newPath;
                    if (destControl == SDKPath)
                    {
                        try
                        {
                            // Same SDK subfolder rule as FixSDKPath: descend into "SDK" when the
                            // unpacked archive has one.
                            if (Directory.Exists(destControl.Text + @"\SDK")) destControl.Text = destControl.Text + @"\SDK";
                        }
                        catch { }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Requests the full package list without an item parameter and fills in the missing sizes and
    /// license texts. Unlike the per-tool handler, it accepts any number of packages.
    /// </summary>
    VisualGDB.Android.AndroidToolPackage[] DownloadCloudPackages()
    {
        string URL = string.Format("https://toolsvendor.example/android/install_redir.php?apiver={0}", requiredAPIVersion);
        var client = HostHelpers.CreateWebClient();

        var result = BSPEngine.XmlTools.LoadObject<VisualGDB.Android.AndroidToolPackage[]>(client.DownloadData(URL), new Type[0]);

        foreach (var package in result)
        {
            if (!string.IsNullOrEmpty(package.ThirdPartyPackageURL) && package.ThirdPartyPackageSize == 0)
            {
                string dummy;
                package.ThirdPartyPackageSize = (int)MultiThreadedDownloader.GetContentLength(package.ThirdPartyPackageURL, out dummy);
            }

            if (!string.IsNullOrEmpty(package.PackageLicenseURL))
                package.LicenseText = client.DownloadString(package.PackageLicenseURL);
        }

        return result;
    }


    /// <summary>
    /// Maps a package type to its path box. Any other type, such as HAXM, returns null, which makes
    /// InstallPackages skip the path update for it.
    /// </summary>
    PathTextBox BrowseControlForTool(VisualGDB.Android.AndroidToolPackage.AndroidPackageType type)
    {
        switch (type)
        {
            case VisualGDB.Android.AndroidToolPackage.AndroidPackageType.SDK:
                return SDKPath;
            case VisualGDB.Android.AndroidToolPackage.AndroidPackageType.NDK:
                return NDKPath;
            case VisualGDB.Android.AndroidToolPackage.AndroidPackageType.JDK:
                return JDKPath;
            case VisualGDB.Android.AndroidToolPackage.AndroidPackageType.ANT:
                return ANTPath;
            default:
                return null;
        }
    }

    public struct DebuggerConfigPaths
    {
        public string DebuggerPath;
        public string PropsPath;

        public static DebuggerConfigPaths ForToolDirectory(string path)
        {
            // Derives both patch targets from one platform folder: "...\Android" gives
            // "...\Android\Props\android_debugger.xml" and
            // "...\Android\Microsoft.Cpp.Android.props".
            return new DebuggerConfigPaths() { DebuggerPath = path + @"\Props\android_debugger.xml", PropsPath = path + @"\Microsoft.Cpp.Android.props" };
        }
    };

    /// <summary>
    /// Reads the Path value from the 64-bit registry view. If the key or value is missing, the box
    /// is left unchanged and no message is shown.
    /// </summary>
    private void btnDetectAndroidStudio_Click(object sender, EventArgs e)
    {
        var key = HostHelpers.GetRegistry64View()?.OpenSubKey(@"SOFTWARE\Android Studio");
        string path = key?.GetValue("Path") as string;

        if (path != null)
            AndroidStudioPath.Text = path;
    }

    /// <summary>
    /// The browse filter selects studio.exe, so two levels are removed: "C:\AS\bin\studio.exe"
    /// becomes "C:\AS".
    /// </summary>
    void FixAndroidStudioPath(object sender, ref string path)
    {
        path = Path.GetDirectoryName(Path.GetDirectoryName(path));
    }


    /// <summary>
    /// Carries the owner and the fetched packages across the RunWithProgress call. Packages stays
    /// null if the fetch throws, which the caller checks for.
    /// </summary>
    sealed class PackageSearchState
    {
        public AndroidToolsConfigurator Owner;
        public VisualGDB.Android.AndroidToolPackage[] Packages;
        internal void FetchPackages()
        {
            Packages = Owner.DownloadCloudPackages();
        }
    }
}
