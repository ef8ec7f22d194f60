/// <summary>
/// One ESP-IDF component as the make-based project edits it: the node of its library, its build
/// graph record, its folder and its component.mk file.
/// </summary>
internal class ComponentInfo
{
	public BuildGraph.BuildNode Node;
	public ComponentRecord Record;
	/// <summary>The component's folder.</summary>
	public string RootPath;
	/// <summary>The component.mk file in the folder.</summary>
	public FilePath MakefilePath;

	public override string ToString() => Record?.Name ?? Node?.Title;
}
