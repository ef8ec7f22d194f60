partial class FolderMappingVisualizer2
{
	/// <summary> 
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;
	private System.Windows.Forms.ImageList imageList1;
	
	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null)) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	#region Component Designer generated code
	
	/// <summary> 
	/// Required method for Designer support - do not modify 
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FolderMappingVisualizer2));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "FolderOpen_16x16_72.png");
            this.imageList1.Images.SetKeyName(1, "computer16.png");
            this.imageList1.Images.SetKeyName(2, "netdrive16.png");
            this.imageList1.Images.SetKeyName(3, "Places-folder-16.png");
            this.imageList1.Images.SetKeyName(4, "Places-folder-remote-16.png");
            this.imageList1.Images.SetKeyName(5, "tux16.png");
            this.imageList1.Images.SetKeyName(6, "sharedfolder16.png");
            this.imageList1.Images.SetKeyName(7, "vlink16.png");
            this.imageList1.Images.SetKeyName(8, "112_DownArrowLong_Blue_16x16_72.png");
            this.imageList1.Images.SetKeyName(9, "question16.png");
            // 
            // FolderMappingVisualizer
            // 
            this.AutoScroll = true;
            this.Name = "FolderMappingVisualizer";
            this.Size = new System.Drawing.Size(577, 168);
            this.ResumeLayout(false);

	}
	
	#endregion
}
