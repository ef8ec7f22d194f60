using System.Windows.Forms;

partial class CodePreviewEditor
{
	System.ComponentModel.IContainer components = null;

	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null)) components.Dispose();
		base.Dispose(disposing);
	}

	#region Component Designer generated code

	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeMyComponents()
	{
		this.SuspendLayout();

		this.SetShowLineNumbers(true);
		this.Name = "CodePreviewEditor";

		this.SetTokenizer(new SyntaxTokenizer.TokenizeHandler(this.TokenizeLine));
		this.ResumeLayout(false);
	}
	#endregion
}
