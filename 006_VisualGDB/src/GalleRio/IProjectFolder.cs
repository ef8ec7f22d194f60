namespace GalleRio
{
	/// <summary>Represents subfolder a project file structure </summary>
	public interface IProjectFolder
	{
		/// <summary>
		/// Recursive tree of the project's folders and files.
		/// </summary>
		IProjectFolder[] Subfolders { get; }
		IProjectFile[] Files { get; }
		string Name { get; }
	}
}
