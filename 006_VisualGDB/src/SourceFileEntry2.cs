using System.IO;

/// <summary>
/// A file a target embeds as a resource (an add_embedded_resource entry, a configuration file of
/// a framework): its resource name, the file, the target it belongs to and, for resources, the
/// header declaring it and the section it is placed in.
/// </summary>
internal class SourceFileEntry2 : BuildRequest3
{
	/// <summary>Name of the resource as the CMake file gives it.</summary>
	public string Name;
	/// <summary>Full path of the file.</summary>
	public string FullPath;
	/// <summary>The target the resource is linked into, if known.</summary>
	public ProjectModel.BuildTarget Target;
	/// <summary>The component that declares the resource.</summary>
	public object Owner;
	/// <summary>Header file generated for the resource; null when none.</summary>
	public string HeaderFile;
	/// <summary>Linker section the resource is placed in; null for the default.</summary>
	public string Section;

	public string FileName => Path.GetFileName(FullPath);

	/// <summary>A file node of the tree is keyed by its full path.</summary>
	public string UniqueID => FullPath;

	public override string ToString() => Name ?? FullPath;
}
