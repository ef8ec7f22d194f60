/*
 * Provides four list-editing UI pieces. DirectoryListEditControl fills a list with directories,
 * picked either with a local folder browser or through a remote host's path resolver.
 * IncludeExcludeStringListEditControl keeps strings marked as included or excluded by an icon
 * column, and stores them as text with a "-" prefix for excluded items. StringEditForm is a
 * one-line text dialog that StringListEditControl uses to add and edit plain strings. Each control
 * wires its add and edit handlers in InitializeComponents, and its events let a caller rewrite a
 * chosen value before it is written into the list.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI;

public class DirectoryListEditControl : ListEditControl
{
	private IContainer components;
	/// <summary>
	/// Picks the browsing mode: when null or not Valid, both add and edit use the local
	/// FolderBrowser; otherwise they open a target on this host and browse remotely.
	/// </summary>
	private RemoteHostSettings threadHost;
	[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DefaultValue(null)]
	public RemoteHostSettings RemoteHost
	{
		get { return threadHost; }
		set { threadHost = value; }
	}

	string initialPath;
	[DefaultValue(null)]
	public string InitialPath
	{
		get { return initialPath; }
		set { initialPath = value; }
	}

	bool requireRelativePaths;
	/// <summary>
	/// Used on local add as the FolderBrowser's RememberedPathKey, and as the key under which a
	/// path confirmed with OK is stored in CommonGUIPreferences.
	/// </summary>
	string rememberedPath;

	/// <summary>
	/// Raised with the path passed by ref after a successful pick, so a handler can rewrite it
	/// before it is stored in the list.
	/// </summary>
	public event ListEditorControl.EditingHandler PathChosen;
	/// <summary>
	/// Raised only by edit, before browsing, so a handler can turn the stored item text into the
	/// path the browser starts from.
	/// </summary>
	public event ListEditorControl.TextTransformHandler PathResolving;

	public DirectoryListEditControl() { InitializeComponents(); }

	/// <summary>
	/// Runs only when exactly one item is selected. The local branch stores the dialog's "do not
	/// ask" choice in the editor state. The remote branch leaves that state null and treats a null
	/// result from the resolver as Cancel.
	/// </summary>
	protected void OnEditClick(object sender, EventArgs e)
	{
		if (ItemsView.SelectedItems.Count != 1)
			return;
		ListEditorControl.EditorState ea = null;
		DialogResult dr = DialogResult.None;
		string dir = null;
		string current = ItemsView.SelectedItems[0].Text;
		if (PathResolving != null)
			PathResolving(this, ref current);
		if (threadHost == null || !threadHost.Valid)
		{
			FolderBrowser box = new FolderBrowser { RelativeOptionText = (requireRelativePaths ? "Save relatively to project directory" : null), RequireRelativePathes = requireRelativePaths };
			box.CurrentPath = current;
			bool doNotAsk = false;
			dr = box.ShowDialog(out doNotAsk, true);
			dir = box.CurrentPath;
			ea =  new ListEditorControl.EditorState() { Handled = doNotAsk };
		}
		else
			using (TargetController controller = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(threadHost, AccessFlags8.None, null))
			{
				string selItem = null;
				// An empty item text is passed as null, so the remote resolver starts with no
				// preselected path.
				if (!string.IsNullOrEmpty(current))
					selItem = current;
				dir = HostHelpers.ResolveAndCache(new MessageHandler(controller.OpenSession), false, selItem, threadHost.HostName, null);
				if (dir == null)
					dr = DialogResult.Cancel;
				else
					dr = DialogResult.OK;
			}
		if (dr == DialogResult.OK)
		{				
			string newDir = dir;
			if (PathChosen != null)
				PathChosen(this, ref newDir, ea);
			// Writes the result, possibly rewritten by PathChosen, over the selected item's text.
			ItemsView.SelectedItems[0].Text = newDir;
			HandleSelectedItemChanged();
		}
	}

	public bool SaveRelative { get { return requireRelativePaths; } set { requireRelativePaths = value; } }
	[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
	public string RememberedPath { get { return rememberedPath; } set { rememberedPath = value; } }

	/// <summary>
	/// Same flow as edit, but the local browser starts at InitialPath and the result is appended to
	/// the list. The same path can be added more than once.
	/// </summary>
	protected void OnAddClick(object sender, EventArgs e)
	{
		DialogResult dr = DialogResult.None;
		string dir = null;
		ListEditorControl.EditorState ea = null;
		if (threadHost == null || !threadHost.Valid)
		{
			FolderBrowser box = new FolderBrowser { RelativeOptionText = (requireRelativePaths ? "Save relatively to project directory" : null), RequireRelativePathes = requireRelativePaths };
			box.CurrentPath = InitialPath;
			box.RememberedPathKey = RememberedPath;
			bool doNotAsk = false;
			dr = box.ShowDialog(out doNotAsk, true);
			ea = new ListEditorControl.EditorState() { Handled = doNotAsk };
			dir = box.CurrentPath;
			if (dr == DialogResult.OK)
				CommonGUIPreferences.Instance.RememberPath(RememberedPath, box.CurrentPath, true);
		}
		else
		{
			try
			{
				using (TargetController controller = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(threadHost, AccessFlags8.None, null))
				{
					// Handled is preset to true; whatever value the resolver leaves in it is
					// handed to PathChosen through the editor state.
					RemotePathResolver.BrowseOptions options = new RemotePathResolver.BrowseOptions() { Handled = true };
					dir = HostHelpers.ResolveAndCache(new MessageHandler(controller.OpenSession), false, null, threadHost.HostName, options);
					ea = new ListEditorControl.EditorState() { Handled = options.Handled };
					if (dir == null)
						dr = DialogResult.Cancel;
					else
						dr = DialogResult.OK;
				}
			}
			catch
			{
				// Any exception while opening the target or resolving turns into Cancel, so
				// nothing is added.
				dr = DialogResult.Cancel;
			}
		}
		if (dr == DialogResult.OK)
		{
			if (PathChosen != null)
				PathChosen(this, ref dir, ea);

			ItemsView.Items.Add(dir);
			HandleSelectedItemChanged();
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Component Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponents()
	{
		this.SuspendLayout();
		//
		// btAdd
		//
		this.AddButton.Location = new System.Drawing.Point(286, 0);
		this.AddButton.Click += new System.EventHandler(this.OnAddClick);
		// 
		// bRemove
		// 
		this.DeleteButton.Location = new System.Drawing.Point(316, 0);
		// 
		// bMoveUp
		// 
		this.UpButton.Location = new System.Drawing.Point(346, 0);
		// 
		// bMoveDown
		// 
		this.DownButton.Location = new System.Drawing.Point(376, 0);
		// 
		// FileList
		// 
		this.ItemsView.Size = new System.Drawing.Size(400, 70);
		// Double-clicking a row and the Edit button both go through OnEditClick.
		this.ItemsView.DoubleClick += new System.EventHandler(this.OnEditClick);
		// 
		// bPopup
		//
		this.EditButton.Location = new System.Drawing.Point(256, 0);
		this.EditButton.Visible = true;
		this.EditButton.Click += new System.EventHandler(this.OnEditClick);
		//
		// CaptionColumn
		//
		this.ItemHeader.Text = "Directory";
		// 
		// DirectoryListEditControl
		// 
		this.Items = new string[0];
		this.Name = "DirectoryListEditControl";
		this.Size = new System.Drawing.Size(400, 100);
		this.ResumeLayout(false);
		this.PerformLayout();

	}

	#endregion
}

public class IncludeExcludeStringListEditControl : ListEditControl
{
	private IContainer components;
	/// <summary>
	/// Leading icon column that holds the mark. Image 0 means include, 1 means exclude, and 2 is
	/// the header icon.
	/// </summary>
	ColumnHeader markFlags;
	ImageList imageList;
	public override string[] Items
	{
		// Converts each row to text, reading the value from the second column. A value that itself
		// starts with "-" is wrapped in double quotes so that it is not read back as an exclusion
		// mark. Excluded rows then get a "-" prefix. Example: an excluded row "-foo" gives
		// -"-foo", and an included "bar" stays bar.
		get
		{
			string[] vals = new string[ItemsView.Items.Count];
			for (int i = 0; i < vals.Length; i++)
			{
				string val = ItemsView.Items[i].SubItems[1].Text;
				if (val.StartsWith("-"))
					val = "" + (char)34 + val + (char)34;
				if (ItemsView.Items[i].ImageIndex == 1)
					val = "-" + val;
				vals[i] = val;
			}
			return vals;
		}
		set
		{
			ItemsView.Items.Clear();
			if (value == null)
				return;
			foreach (string s in value)
			{
				// Skips empty entries, a bare "-" and an excluded empty quoted value, so none of
				// these become rows.
				if (string.IsNullOrEmpty(s) || s == "-" || s == "-\"\"")
					continue;
				// The row's own text stays empty and shows under the icon column; the value goes
				// into sub-item 1.
				ListViewItem lvi = new ListViewItem(); ItemsView.Items.Add(lvi);
				lvi.ImageIndex = 0;
				string val = s;
				if (val.StartsWith("-"))
				{
					val = val.Substring(1);
					lvi.ImageIndex = 1;
				}
				// Strips one pair of enclosing quotes after the "-" is removed, so -"-foo" becomes
				// an excluded row with the value -foo, matching the getter.
				if (val.Length >= 2 && val.StartsWith("\"") && val.EndsWith("\""))
					val = val.Substring(1, val.Length - 2);
				lvi.SubItems.Add(val);
			}
			HandleSelectedItemChanged();
		}
	}

	public IncludeExcludeStringListEditControl()
	{
		InitializeComponents();
		// Inserting the icon column at index 0 puts the item text and icon under it, leaving the
		// value column second, where SubItems[1] is read and written.
		ItemsView.Columns.Insert(0, markFlags);
		markFlags.ImageIndex = 2;
		markFlags.DisplayIndex = 0;
		ItemHeader.DisplayIndex = 1;
	}

	void OnItemAdd(object sender, EventArgs e)
	{
		StringIncludeExcludeEditForm box = new StringIncludeExcludeEditForm();
		box.Text = "Add Item";
		if (box.ShowDialog() == DialogResult.OK)
		{
			// Adds a row with empty text and the include or exclude icon, then the value as its
			// second column.
			ItemsView.Items.Add("", box.IsInclude ? 0 : 1).SubItems.Add(box.Value);
			HandleSelectedItemChanged();
		}
	}

	void OnEditItem(object sender, EventArgs e)
	{
		if (ItemsView.SelectedItems.Count != 1)
			return;
		StringIncludeExcludeEditForm box = new StringIncludeExcludeEditForm();
		box.Text = "Edit Item";
		box.Value = ItemsView.SelectedItems[0].SubItems[1].Text;
		// Any image index other than 1 counts as include.
		box.IsInclude = !(ItemsView.SelectedItems[0].ImageIndex == 1);
		if (box.ShowDialog() == DialogResult.OK)
		{
			ItemsView.SelectedItems[0].SubItems[1].Text = box.Value;
			ItemsView.SelectedItems[0].ImageIndex = box.IsInclude ? 0 : 1;
			HandleSelectedItemChanged();
		}
	}

	void OnMouseDown(object sender, MouseEventArgs e)
	{
		ListViewHitTestInfo info = ItemsView.HitTest(e.Location);
		if (info == null || info.Item == null)
			return;
		// A click with no sub-item, or on the first column (whose sub-item bounds equal the whole
		// row's), flips the row between include and exclude; clicks on the value column leave it
		// unchanged.
		if (info.SubItem == null || info.SubItem.Bounds == info.Item.Bounds)
			info.Item.ImageIndex = (info.Item.ImageIndex == 0 ? 1 : 0);
	}

	void OnColumnResizing(object sender, ColumnWidthChangingEventArgs e)
	{
		// Cancels any drag that would give the icon column a width other than 30.
		if (markFlags.Index == e.ColumnIndex && e.NewWidth != 30)
			e.Cancel = true;
	}

	void OnColumnResized(object sender, ColumnWidthChangedEventArgs e)
	{
		// Snaps the icon column back to 30 if its width changed anyway.
		if (markFlags.Index == e.ColumnIndex && ItemsView.Columns[e.ColumnIndex].Width != 30)
			ItemsView.Columns[e.ColumnIndex].Width = 30;
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Component Designer generated code

	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponents()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IncludeExcludeStringListEditControl));
		this.markFlags = new System.Windows.Forms.ColumnHeader();
		this.imageList = new System.Windows.Forms.ImageList(this.components);
		this.SuspendLayout();
		//
		// bAdd
		//
		this.AddButton.Click += new EventHandler(OnItemAdd);
		//
		// FileList
		//
		this.ItemsView.LabelEdit = false;
		// Headers are not clickable.
		this.ItemsView.HeaderStyle = ColumnHeaderStyle.Nonclickable;
		this.ItemsView.ColumnWidthChanged += new ColumnWidthChangedEventHandler(this.OnColumnResized);
		this.ItemsView.ColumnWidthChanging += new ColumnWidthChangingEventHandler(this.OnColumnResizing);
		this.ItemsView.SmallImageList = this.imageList;
		this.ItemsView.MouseDoubleClick += new MouseEventHandler(this.OnEditItem);
		this.ItemsView.MouseDown += new MouseEventHandler(this.OnMouseDown);
		// 
		// bPopup
		//
		this.EditButton.Click += new System.EventHandler(this.OnEditItem);
		//
		// markFlags
		//
		this.markFlags.Text = "";
		this.markFlags.Width = 25;
		// 
		// imageList1
		// 
		this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
		this.imageList.TransparentColor = System.Drawing.Color.Transparent;
		this.imageList.Images.SetKeyName(0, "112_Plus_Grey_16x16_72.png");
		this.imageList.Images.SetKeyName(1, "112_Minus_Grey_16x16_72.png");
		this.imageList.Images.SetKeyName(2, "plusminus2.png");
		//
		// IncludeExcludeStringListEditControl
		//
		this.Items = new string[0];
		this.Name = "IncludeExcludeStringListEditControl";
		this.ResumeLayout(false);
	}

	#endregion

}

public class StringEditForm : BaseForm2
{
	private IContainer components;
	private System.Windows.Forms.Button bCancel;
	private System.Windows.Forms.Button bOK;
	private System.Windows.Forms.TextBox txtValue;

	/// <summary>
	/// Setting null stores an empty string, so the getter returns the text box content, which is
	/// never null.
	/// </summary>
	public string Value
	{
		get { return txtValue.Text; }
		set { if (value == null) txtValue.Text = ""; else txtValue.Text = value; }
	}

	/// <summary>
	/// OK starts disabled. OnValueChanged enables it whenever the text is non-empty, including when
	/// a non-empty Value is set before the dialog is shown.
	/// </summary>
	public StringEditForm() { InitializeComponent(); bOK.Enabled = false; }

	private void OnValueChanged(object sender, EventArgs e)
	{
		bOK.Enabled = (txtValue.Text != "");
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	#region Component Designer generated code

	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.bCancel = new System.Windows.Forms.Button();
		this.bOK = new System.Windows.Forms.Button();
		this.txtValue = new System.Windows.Forms.TextBox();
		this.SuspendLayout();
		// 
		// btCancel
		// 
		this.bCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
		this.bCancel.Location = new System.Drawing.Point(283, 38);
		this.bCancel.Name = "bCancel";
		this.bCancel.Size = new System.Drawing.Size(75, 23);
		this.bCancel.TabIndex = 3;
		this.bCancel.Text = "Cancel";
		this.bCancel.UseVisualStyleBackColor = true;
		// 
		// btOK
		// 
		this.bOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
		this.bOK.DialogResult = System.Windows.Forms.DialogResult.OK;
		this.bOK.Location = new System.Drawing.Point(202, 38);
		this.bOK.Name = "bOK";
		this.bOK.Size = new System.Drawing.Size(75, 23);
		this.bOK.TabIndex = 2;
		this.bOK.Text = "OK";
		this.bOK.UseVisualStyleBackColor = true;
		// 
		// txtValue
		// 
		this.txtValue.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
								| System.Windows.Forms.AnchorStyles.Right)));
		this.txtValue.Location = new System.Drawing.Point(12, 12);
		this.txtValue.Name = "txtValue";
		this.txtValue.Size = new System.Drawing.Size(346, 20);
		this.txtValue.TabIndex = 1;
		this.txtValue.TextChanged += new System.EventHandler(this.OnValueChanged);
		// 
		// StringEditForm
		// 
		this.AcceptButton = this.bOK;
		this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
		this.CancelButton = this.bCancel;
		this.ClientSize = new System.Drawing.Size(370, 73);
		this.Controls.Add(this.bCancel);
		this.Controls.Add(this.bOK);
		this.Controls.Add(this.txtValue);
		this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
		this.Name = "StringEditForm";
		this.Text = "Edit String";
		this.ResumeLayout(false);
		this.PerformLayout();
	}

	#endregion
}

public class StringListEditControl : ListEditControl
{
	/// <summary>
	/// Raised with the entered text by ref on add and edit, with a null editor state, so a handler
	/// can rewrite the value before it is stored.
	/// </summary>
	public event ListEditorControl.EditingHandler ValueChosen;
	public event ListEditorControl.TextTransformHandler ValueValidating;

	public StringListEditControl() { InitializeComponents(); }


	/// <summary>
	/// Runs only when exactly one item is selected; the dialog starts with that item's text, and OK
	/// replaces it.
	/// </summary>
	void OnEditItem(object sender, EventArgs e)
	{
		if (ItemsView.SelectedItems.Count != 1)
			return;
		StringEditForm box = new StringEditForm();
		box.Text = "Edit Item";
		box.Value = ItemsView.SelectedItems[0].Text;
		if (box.ShowDialog() == DialogResult.OK)
		{
			string newVal = box.Value;
			if (ValueChosen != null)
				ValueChosen(this, ref newVal, null);
			ItemsView.SelectedItems[0].Text = newVal;
			HandleSelectedItemChanged();
		}
	}

	void OnItemAdd(object sender, EventArgs e)
	{
		StringEditForm box = new StringEditForm();
		box.Text = "Add Item";
		if (box.ShowDialog() == DialogResult.OK)
		{
			string newVal = box.Value;
			if (ValueChosen != null)
				ValueChosen(this, ref newVal, null);
			// Appends the value as a new row; existing entries are not checked.
			ItemsView.Items.Add(newVal);
			HandleSelectedItemChanged();
		}
	}

	#region Component Designer generated code

	private System.ComponentModel.IContainer components = null;

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
			components.Dispose();
		base.Dispose(disposing);
	}

	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponents()
	{
		this.SuspendLayout();
		// 
		// btAdd
		// 
		this.AddButton.Click += new System.EventHandler(this.OnItemAdd);
		//
		// FileList
		//
		this.ItemsView.DoubleClick += new System.EventHandler(this.OnEditItem);
		//
		// bPopup
		//
		this.EditButton.Click += new EventHandler(this.OnEditItem);
		// 
		// StringListEditControl
		// 
		this.Items = new string[0];
		this.Name = "StringListEditControl";
		this.ResumeLayout(false);
	}

	#endregion
}
