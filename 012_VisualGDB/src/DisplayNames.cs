/// <summary>Names the package shows for its property page categories.</summary>
internal static class DisplayNames
{
	public const string Project = "Project";
}
