namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// The Code Explorer Details tool window's control: the details (members, references,
	/// relations) of what is selected in the active view of the language service's code explorer
	/// controller, following the controller as the service replaces it.
	/// </summary>
	public class CodeExplorerDetailsToolControl : CodeExplorerToolControl
	{
		public CodeExplorerDetailsToolControl()
			: base(nameof(ICodeExplorerController.ActiveView) + "." + nameof(ICodeExplorerView.Details), "Code Explorer Details are not available.", false)
		{
		}
	}
}
