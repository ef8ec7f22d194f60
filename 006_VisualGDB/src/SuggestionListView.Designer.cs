partial class SuggestionListView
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
	}
	
	private System.ComponentModel.IContainer components;
}
