/*
 * Shows every repository framework in a checkbox list and ticks those the project already
 * references. The ticked rows are returned as references. A reference whose ID matches no
 * repository framework still gets a row, tagged with the original reference object, so it can be
 * returned unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Android.Frameworks;
using VisualGDB.Backend.Subsystems.Build;

public class FrameworkReferencesDialog : BaseForm
{
	private FrameworkRepository repository;
	private IContainer components = null;
	private ListView lvFrameworks;
	private ColumnHeader columnHeader1;
	private ColumnHeader columnHeader2;
	private Label label1;

	public FrameworkReferencesDialog(AndroidFrameworkReference[] references)
	{
		this.InitializeComponent();
		this.repository = new FrameworkRepository(null);
		// Maps each referenced framework ID to whether a repository framework matched it. The
		// second pass adds rows only for IDs still false.
		Dictionary<string, bool> items = new Dictionary<string, bool>();

		if (references != null)
		{
			foreach (AndroidFrameworkReference fr in references)
				items[fr.FrameworkID] = false;
		}

		foreach (AndroidFramework af in repository.GetFrameworks())
		{
			ListViewItem li = new ListViewItem(af.Name);
			li.SubItems.Add(af.Version);
			if(items.ContainsKey(af.UniqueID))
			{
				li.Checked = true;
				items[af.UniqueID] = true;
			}
			li.Tag = af;
			lvFrameworks.Items.Add(li);
		}
		if (references != null)
		{
			foreach (AndroidFrameworkReference af in references)
			{
				if (items[af.FrameworkID] == false)
				{
					ListViewItem li = new ListViewItem(af.FrameworkID);
					// These rows start unticked, so an unknown reference is dropped unless the
					// user ticks it again.
					li.Tag = af;
					lvFrameworks.Items.Add(li);
				}
			}
		}
	}

	public AndroidFrameworkReference[] SelectedFrameworks
	{
		get
		{
            List<AndroidFrameworkReference> rv = new List<AndroidFrameworkReference>();
			foreach (ListViewItem li in this.lvFrameworks.CheckedItems)
			{
				if (li.Tag is AndroidFrameworkReference)
					rv.Add((AndroidFrameworkReference)li.Tag);
				else if (li.Tag is AndroidFramework)
					rv.Add(new AndroidFrameworkReference() { FrameworkID = (li.Tag as AndroidFramework).UniqueID });
			}
			// Returns null rather than an empty array when nothing is ticked.
			return rv.Count <= 0 ? null : rv.ToArray();
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.lvFrameworks = new System.Windows.Forms.ListView();
		this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
		this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
		this.label1 = new System.Windows.Forms.Label();
		this.SuspendLayout();
		// 
		// lvFrameworks
		// 
		this.lvFrameworks.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
		this.lvFrameworks.CheckBoxes = true;
		this.lvFrameworks.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
		this.lvFrameworks.FullRowSelect = true;
		this.lvFrameworks.GridLines = true;
		this.lvFrameworks.HideSelection = false;
		this.lvFrameworks.Location = new System.Drawing.Point(12, 37);
		this.lvFrameworks.MultiSelect = false;
		this.lvFrameworks.Name = "lvFrameworks";
		this.lvFrameworks.Size = new System.Drawing.Size(539, 195);
		this.lvFrameworks.TabIndex = 1;
		this.lvFrameworks.UseCompatibleStateImageBehavior = false;
		this.lvFrameworks.View = System.Windows.Forms.View.Details;
		// 
		// columnHeader1
		// 
		this.columnHeader1.Text = "Framework name";
		this.columnHeader1.Width = 160;
		// 
		// columnHeader2
		// 
		this.columnHeader2.Text = "Version";
		// 
		// label1
		// 
		this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 9);
		this.label1.Name = "label1";
		this.label1.Size = new System.Drawing.Size(236, 13);
		this.label1.TabIndex = 105;
		this.label1.Text = "The project references the following frameworks:";
		// 
		// AndroidFrameworkReferencesForm
		// 
		this.ClientSize = new System.Drawing.Size(563, 275);
		this.Controls.Add(this.label1);
		this.Controls.Add(this.lvFrameworks);
		this.MinimumSize = new System.Drawing.Size(275, 165);
		this.Name = "AndroidFrameworkReferencesForm";
		this.Text = "Android Framework References";
		this.Controls.SetChildIndex(this.lvFrameworks, 0);
		this.Controls.SetChildIndex(this.label1, 0);
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
