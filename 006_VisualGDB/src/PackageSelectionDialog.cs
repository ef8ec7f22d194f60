/*
 * Lets the user pick pkg-config library packages for a project from those installed on a remote
 * Linux host. SelectPackages first ensures pkg-config is present, then lists packages through the
 * host connection and opens the dialog. The dialog's constructor parses each listing line into a
 * checked list row. On accept, the checked rows plus earlier selections missing from the host list
 * become the new selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ZalmeZa;
using ZalmeZa.Commands;
using System.Text.RegularExpressions;
using VisualGDB.Linux_Packages;

public class PackageSelectionDialog : BaseForm
{
	/// <summary>
	/// Returns false on cancel and leaves currentSelection unchanged; on OK it replaces the array
	/// with the dialog's result.
	/// </summary>
	public static bool SelectPackages(RemoteHostSettings hostSettings, ref string[] currentSelection)
	{
		var loader = new PackageListLoader();
		loader.HostSettings = hostSettings;
		loader.Checker = new PackageInstaller(loader.HostSettings, HostHelpers.AppServices.HostConnectionFactory);
		var list = HostHelpers.AppServices.ExecuteSafe<List<string>>(new IOperationCallback<List<string>>(loader.ListInstalledPackages),
            "Checking for pkg-config",
            500,
            new string[] { "Checking pkg-config...", "Listing installed packages..." });

		var form = new PackageSelectionDialog(currentSelection, list);

		if (form.ShowDialog() != DialogResult.OK)
			return false;

		currentSelection = form.m_SelectedPackages.ToArray();
		return true;
	}

	PackageSelectionDialog(string[] currentSelection, IEnumerable<string> list)
	{
		InitializeComponent();
		// Maps each previously selected name to whether it was found in the host list; false means
		// not found yet.
		Dictionary<string, bool> existing = new Dictionary<string, bool>();
		foreach (var s in currentSelection)
			existing[s] = false;

		// Splits a line into a name before the first run of whitespace and a description after it,
		// e.g. "zlib   zlib - compression library" gives "zlib" and "zlib - compression library";
		// lines with no description are skipped.
		var rxPackage = new Regex("^([^ ]+)[ \\t]+([^ \\t].*)$");
		foreach (var l in list)
		{
			var match = rxPackage.Match(l);
			if (match.Success)
			{
				var item = new ListViewItem(match.Groups[1].ToString());
				item.SubItems.Add(match.Groups[2].ToString());
				item.Checked = existing.ContainsKey(item.Text);
				lvPackages.Items.Add(item);
				existing[item.Text] = true;
			}
		}

		// Earlier selections the host did not report are kept aside so that accepting the dialog
		// does not drop them.
		foreach (var kv in existing)
			if (!kv.Value)
				m_LostPackages.Add(kv.Key);
	}

	List<string> m_LostPackages = new List<string>(), m_SelectedPackages = new List<string>();

	protected override void OnAccept(object sender, EventArgs e)
	{
		m_SelectedPackages.Clear();
		foreach (ListViewItem item in lvPackages.CheckedItems)
			m_SelectedPackages.Add(item.Text);
		// Lost packages are appended after the checked ones, so they stay selected even though
		// they never appear as rows.
		m_SelectedPackages.AddRange(m_LostPackages);
		base.OnAccept(sender, e);
	}

	private sealed class PackageListLoader
	{
		public PackageInstaller Checker;
		public RemoteHostSettings HostSettings;

		internal List<string> ListInstalledPackages(IBuildTask task)
		{
			// pkg-config is installed before it is run, since the listing below depends on it.
			Checker.InstallMissingPackages(new TestableLinuxPackage[] { LinuxPackages.Pkg_config }, task);
			// The target connection is disposed as soon as the listing returns.
			using (TargetController controller = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(HostSettings, AccessFlags8.None, null))
				return controller.ExecuteLines("pkg-config", "--list-all", null, null, -1, true);
		}
	}

	private IContainer components;
	private Label label1;
	private ListView lvPackages;
	private ColumnHeader columnHeader1;
	private ColumnHeader columnHeader2;

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
			components.Dispose();
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.label1 = new Label();
		this.lvPackages = new ListView();
		this.columnHeader1 = new ColumnHeader();
		this.columnHeader2 = new ColumnHeader();
		this.SuspendLayout();
		// 
		// label1
		// 
		this.label1.AutoSize = true;
		this.label1.Location = new Point(12, 9);
		this.label1.Name = "label1";
		this.label1.Size = new Size(335, 13);
		this.label1.TabIndex = 101;
		this.label1.Text = "Select Linux library packages you want to reference from your project:";
		// 
		// lvPackages
		// 
		this.lvPackages.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
		this.lvPackages.CheckBoxes = true;
		this.lvPackages.Columns.AddRange(new ColumnHeader[] { this.columnHeader1, this.columnHeader2 });
		this.lvPackages.FullRowSelect = true;
		this.lvPackages.GridLines = true;
		this.lvPackages.HideSelection = false;
		this.lvPackages.Location = new Point(12, 25);
		this.lvPackages.MultiSelect = false;
		this.lvPackages.Name = "lvPackages";
		this.lvPackages.Size = new Size(604, 272);
		this.lvPackages.TabIndex = 102;
		this.lvPackages.UseCompatibleStateImageBehavior = false;
		this.lvPackages.View = View.Details;
		// 
		// columnHeader1
		// 
		this.columnHeader1.Text = "Package name";
		this.columnHeader1.Width = 200;
		// 
		// columnHeader2
		// 
		this.columnHeader2.Text = "Description";
		this.columnHeader2.Width = 400;
		// 
		// PackageSelectionDialog
		// 
		this.AutoScaleDimensions = new SizeF(6F, 13F);
		this.ClientSize = new Size(626, 340);
		this.Controls.Add(this.lvPackages);
		this.Controls.Add(this.label1);
		this.MinimumSize = new Size(642, 378);
		this.Name = "PackageSelectionForm";
		this.Text = "Select Linux Packages";
		this.Controls.SetChildIndex(this.label1, 0);
		this.Controls.SetChildIndex(this.lvPackages, 0);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
