partial class SuggestionListForm
{
	/// <summary>
	/// Disposes resources used by the control.
	/// </summary>
	/// <param name="disposing"><c>true</c> if managed resources should be disposed; otherwise, <c>false</c>.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing)
			if (components != null)
				components.Dispose();
		
		base.Dispose(disposing);
	}
	
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		this.listView1 = new SuggestionListView();
		this.commandColumn = new System.Windows.Forms.ColumnHeader();
		this.descriptionColumn = new System.Windows.Forms.ColumnHeader();
		this.imageList1 = new System.Windows.Forms.ImageList(this.components);
		this.SuspendLayout();
		// 
		// listView1
		// 
		this.listView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
								this.commandColumn,
								this.descriptionColumn});
		this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
		this.listView1.FullRowSelect = true;
		this.listView1.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
		this.listView1.HideSelection = false;
		this.listView1.Location = new System.Drawing.Point(0, 0);
		this.listView1.MultiSelect = false;
		this.listView1.Name = "listView1";
		this.listView1.Size = new System.Drawing.Size(386, 215);
		this.listView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
		this.listView1.StateImageList = imageList1;
		this.listView1.TabIndex = 0;
		this.listView1.UseCompatibleStateImageBehavior = false;
		this.listView1.View = System.Windows.Forms.View.Details;
		this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
		// 
		// commandColumn
		// 
		this.commandColumn.Text = "Command";
		this.commandColumn.Width = 130;
		// 
		// descriptionColumn
		// 
		this.descriptionColumn.Text = "Description";
		this.descriptionColumn.Width = 200;
		// 
		// imageList1
		// 
		this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth24Bit;
		this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
		this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
		// 
		// SuggestionListForm
		// 
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		this.ClientSize = new System.Drawing.Size(386, 215);
		this.Controls.Add(this.listView1);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
		this.Name = "SuggestionListForm";
		this.ShowIcon = false;
		this.ShowInTaskbar = true;
		this.Text = "SuggestionList";
		this.VisibleChanged += new System.EventHandler(this.SuggestionListFormVisibleChanged);
		this.Activated += new System.EventHandler(this.OnSuggestionListActivated);
		this.Deactivate += new System.EventHandler(this.OnLostFocus);
		this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClosed);
		this.ResumeLayout(false);
	}
	
	private System.ComponentModel.IContainer components;
	private SuggestionListView listView1;
	private System.Windows.Forms.ColumnHeader commandColumn;
	private System.Windows.Forms.ColumnHeader descriptionColumn;
	private System.Windows.Forms.ImageList imageList1;
}
