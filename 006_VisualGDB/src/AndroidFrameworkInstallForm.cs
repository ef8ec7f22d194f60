/*
 * Lets the user pick Android frameworks from a package list downloaded as XML, downloads the
 * chosen archives into one folder per package under the repository's data directory, and then
 * rewrites each installed AndroidFramework.xml with the listing's name, ID and version. The static
 * InstallAndroidFrameworks drives the whole flow. The private constructor fills the list view. The
 * OK handler copies the checked rows into m_SelectedPackages, which the static method reads only
 * after the modal dialog returns OK. Any exception is reported and the method returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using BSPEngine;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Wizard.Toolchains.Installation;
using VisualGDB.Android.Frameworks;

class AndroidFrameworkInstallForm : BaseForm2
{
    public static bool InstallAndroidFrameworks(FrameworkRepository info)
    {
        try
        {
            // Fetches the package list synchronously; any network or XML parse failure falls
            // through to the outer catch, which reports it and returns false.
            System.Net.WebClient client = HostHelpers.CreateWebClient();
            byte[] data = client.DownloadData("https://packages.example/android/frameworks/?action=list");
            AndroidFrameworkPackageList packageList = XmlTools.LoadObject<AndroidFrameworkPackageList>(data);
            // A missing or empty Packages array means the listing offered nothing, so the user is
            // told and no dialog is shown.
            if (packageList.Packages == null || packageList.Packages.Length == 0)
            {
                MessageDialogs.ShowInfo("There are no Android frameworks available at this time. Please contact support if you need one.");
                return false;
            }
            // Folds the third-party archive size into PackageSize before the dialog is built, so
            // the Size column shows the total of both downloads.
            foreach (var p in packageList.Packages)
                p.PackageSize += p.ThirdPartyPackageSize;
            AndroidFrameworkInstallForm dlg = new AndroidFrameworkInstallForm(packageList.Packages);
            dlg.Text = "Install Android frameworks";
            // Overrides designer captions worded for debugger packages with framework wording.
            dlg.lvEDPNameHeader.Text = "Framework Name";
            // Any result other than OK, including Cancel, returns before anything is downloaded.
            if (dlg.ShowModal() != System.Windows.Forms.DialogResult.OK)
                return false;

            List<PackageDownloader.DownloadEntry> jobs = new List<PackageDownloader.DownloadEntry>();
            // The foreach casts each DownloadablePackage back to AndroidFrameworkPackage; this
            // holds because the private constructor is only ever given the Packages array above.
            foreach (AndroidFrameworkPackage p in dlg.m_SelectedPackages)
            {
                // A bad package ID throws here, which aborts the whole install through the outer
                // catch before any download starts.
                string packageDir = GetPackageDirectory(info.FrameworkDataDir, p.PackageID);
                // The third-party archive is queued before the template archive, and both target
                // the same package folder; only this entry sets SilentMode and SkipTopDirectories.
                if (!string.IsNullOrEmpty(p.ThirdPartyPackageURL))
                    jobs.Add(new PackageDownloader.DownloadEntry
                        {
                            DownloadURLs = URLWithParameters.FromSingleURL(p.ThirdPartyPackageURL),
                            FriendlyName = p.PackageDescription,
                            TargetDirectory = packageDir,
                            SkipTopDirectories = p.SkippedDirectoryLevels,
                            SilentMode = true
                        });
                if (!string.IsNullOrEmpty(p.PackageURL))
                    jobs.Add(new PackageDownloader.DownloadEntry
                    {
                        DownloadURLs = URLWithParameters.FromSingleURL(p.PackageURL),
                        FriendlyName = p.PackageDescription + " project templates",
                        TargetDirectory = packageDir
                    });
            }
            // Only the number of entries returned is used; zero means nothing was installed, so
            // failure is reported.
            int installedPackages = PackageDownloader.InstallPackages(jobs, false).Count;
            if (installedPackages == 0)
            {
                MessageDialogs.ShowError("Could not install any packages.");
                return false;
            }
            // Overwrites Name, UniqueID and Version in each installed AndroidFramework.xml with
            // the listing's values. A package without the file, or one whose file fails to load or
            // save, is skipped silently.
            foreach (AndroidFrameworkPackage pkg in dlg.m_SelectedPackages)
            {
                try
                {
                    string frameworkPackagePath = string.Format("{0}\\{1}", GetPackageDirectory(info.FrameworkDataDir, pkg.PackageID), "AndroidFramework.xml");
                    if (File.Exists(frameworkPackagePath))
                    {
                        AndroidFramework fw = XmlTools.LoadObject<AndroidFramework>(frameworkPackagePath);
                        if (fw != null)
                        {
                            fw.Name = pkg.PackageDescription;
                            fw.UniqueID = pkg.PackageID;
                            fw.Version = pkg.PackageVersion;
                            XmlTools.SaveObject(fw, frameworkPackagePath);
                        }
                    }
                }
                catch
                {
                }
            }
            MessageDialogs.ShowInfo("Installed {0} package(s)", installedPackages / 2);
            return true;
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
        return false;
    }

    /// <summary>
    /// Builds baseDir\packageID and rejects an empty ID or any ID whose full path is not strictly
    /// below baseDir. Example: base C:\fw with ID abc gives C:\fw\abc and passes, while ID ..\x
    /// resolves to C:\x, which does not start with C:\fw\, so InvalidDataException is thrown. The
    /// trailing separator on the base stops C:\fwx from matching, and the length check rejects an
    /// ID such as "." that resolves to the base itself.
    /// </summary>
    private static string GetPackageDirectory(string baseDir, string packageID)
    {
        string dir = string.Format("{0}\\{1}", baseDir, packageID);
        string fullBase = Path.GetFullPath(baseDir + "\\");
        string fullDir = Path.GetFullPath(dir);
        if (string.IsNullOrEmpty(packageID) || fullDir.Length <= fullBase.Length || !fullDir.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Invalid package ID: " + packageID);
        return dir;
    }

    /// <summary>
    /// Filled by the OK handler with the packages of the checked rows, and read by
    /// InstallAndroidFrameworks after the dialog closes with OK.
    /// </summary>
    List<DownloadablePackage> m_SelectedPackages = new List<DownloadablePackage>();

    /// <summary>
    /// Runs after the OK button has already set the form's DialogResult to OK. The list is rebuilt
    /// on every click, so an earlier attempt leaves no stale entries.
    /// </summary>
    void HandleOKButtonClick(object sender, EventArgs e)
    {
        m_SelectedPackages.Clear();
        foreach (System.Windows.Forms.ListViewItem item in lvEDPs.Items)
        {
            if (item.Checked && item.Tag is DownloadablePackage)
                m_SelectedPackages.Add(item.Tag as DownloadablePackage);
        }
        if (m_SelectedPackages.Count == 0)
        {
            MessageDialogs.ShowError("Please select one or more packages to install.");
            // Resetting DialogResult to None keeps the dialog open, so the user cannot close it
            // with an empty selection.
            this.DialogResult = System.Windows.Forms.DialogResult.None;
        }
    }

    /// <summary>
    /// Adds one unchecked row per DownloadablePackage and stores the package in Tag for the OK
    /// handler; any other object in the sequence is ignored.
    /// </summary>
    private AndroidFrameworkInstallForm(System.Collections.IEnumerable packages)
    {
        InitializeComponent();
        foreach (object package in packages)
        {
            DownloadablePackage pkg = package as DownloadablePackage;
            if (pkg != null)
            {
                System.Windows.Forms.ListViewItem item = new System.Windows.Forms.ListViewItem(pkg.PackageDescription);
                item.SubItems.Add(pkg.PackageVersion);
                // Sizes above 2 MiB are shown in whole megabytes and smaller ones in whole
                // kilobytes, both truncated: 5,000,000 bytes shows as 4 MB and 1,500,000 as 1464
                // KB.
                if (pkg.PackageSize > 2 * 1024 * 1024)
                    item.SubItems.Add(string.Format("{0} MB", pkg.PackageSize / (1024 * 1024)));
                else
                    item.SubItems.Add(string.Format("{0} KB", pkg.PackageSize / 1024));
                item.Checked = false;
                item.Tag = pkg;
                lvEDPs.Items.Add(item);
            }
        }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    System.ComponentModel.IContainer components;
    private System.Windows.Forms.Label lblDescription;
    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Button btnOK;
    private System.Windows.Forms.ListView lvEDPs;
    private System.Windows.Forms.ColumnHeader lvEDPNameHeader;
    /// <summary>
    /// Despite its name, this header holds the Version column.
    /// </summary>
    private System.Windows.Forms.ColumnHeader lvEDPDescriptionHeader;
    private System.Windows.Forms.ColumnHeader lvEDPSizeHeader;

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.lblDescription = new System.Windows.Forms.Label();
        this.btnCancel = new System.Windows.Forms.Button();
        this.btnOK = new System.Windows.Forms.Button();
        this.lvEDPs = new System.Windows.Forms.ListView();
        this.lvEDPNameHeader = new System.Windows.Forms.ColumnHeader();
        this.lvEDPDescriptionHeader = new System.Windows.Forms.ColumnHeader();
        this.lvEDPSizeHeader = new System.Windows.Forms.ColumnHeader();
        this.SuspendLayout();
        // 
        // label1
        // 
        this.lblDescription.AutoSize = true;
        this.lblDescription.Location = new System.Drawing.Point(12, 9);
        this.lblDescription.Name = "label1";
        this.lblDescription.Size = new System.Drawing.Size(182, 13);
        this.lblDescription.TabIndex = 0;
        this.lblDescription.Text = "Please select the packages to install:";
        // 
        // btnCancel
        // 
        this.btnCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        this.btnCancel.Location = new System.Drawing.Point(385, 234);
        this.btnCancel.Name = "btnCancel";
        this.btnCancel.Size = new System.Drawing.Size(75, 23);
        this.btnCancel.TabIndex = 16;
        this.btnCancel.Text = "Cancel";
        this.btnCancel.UseVisualStyleBackColor = true;
        // 
        // btnOK
        // 
        this.btnOK.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
        this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
        this.btnOK.Location = new System.Drawing.Point(304, 234);
        this.btnOK.Name = "btnOK";
        this.btnOK.Size = new System.Drawing.Size(75, 23);
        this.btnOK.TabIndex = 15;
        this.btnOK.Text = "OK";
        this.btnOK.UseVisualStyleBackColor = true;
        this.btnOK.Click += new System.EventHandler(this.HandleOKButtonClick);
        // 
        // lvEDPs
        // 
        this.lvEDPs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.lvEDPs.CheckBoxes = true;
        this.lvEDPs.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.lvEDPNameHeader,
            this.lvEDPDescriptionHeader,
            this.lvEDPSizeHeader});
        this.lvEDPs.FullRowSelect = true;
        this.lvEDPs.GridLines = true;
        this.lvEDPs.HideSelection = false;
        this.lvEDPs.Location = new System.Drawing.Point(15, 25);
        this.lvEDPs.MultiSelect = false;
        this.lvEDPs.Name = "lvEDPs";
        this.lvEDPs.Size = new System.Drawing.Size(445, 203);
        this.lvEDPs.TabIndex = 21;
        this.lvEDPs.UseCompatibleStateImageBehavior = false;
        this.lvEDPs.View = System.Windows.Forms.View.Details;
        // 
        // lvEDPNameHeader
        // 
        this.lvEDPNameHeader.Text = "EDP Name";
        this.lvEDPNameHeader.Width = 200;
        // 
        // lvEDPDescriptionHeader
        // 
        this.lvEDPDescriptionHeader.Text = "Version";
        // 
        // lvEDPSizeHeader
        // 
        this.lvEDPSizeHeader.Text = "Size";
        this.lvEDPSizeHeader.Width = 80;
        // 
        // WebPackageBrowseForm
        // 
        this.AcceptButton = this.btnOK;
        this.CancelButton = this.btnCancel;
        this.ClientSize = new System.Drawing.Size(472, 269);
        this.Controls.Add(this.lvEDPs);
        this.Controls.Add(this.btnCancel);
        this.Controls.Add(this.btnOK);
        this.Controls.Add(this.lblDescription);
        this.MinimumSize = new System.Drawing.Size(388, 215);
        this.Name = "WebPackageBrowseForm";
        this.Text = "Install debugger packages";
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    #endregion
}
