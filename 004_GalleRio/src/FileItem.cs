/// <summary>
/// Pairs a file path with an ItemCategory value and holds no logic.
/// </summary>
public class FileItem
{
	public string Path { get; set; }
	public ItemCategory Kind { get; set; }
}
