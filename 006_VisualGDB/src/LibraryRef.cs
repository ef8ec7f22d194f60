using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The target of a build rule group that builds an Arduino library: the library from the code
/// model, and whether the user excluded it from the build.
/// </summary>
public class LibraryRef
{
	public ArduinoCodeModel.Library Library;
	public bool IsExcluded;

	public LibraryRef(ArduinoCodeModel.Library library, bool isExcluded = false)
	{
		Library = library;
		IsExcluded = isExcluded;
	}

	public override string ToString() => Library?.Name ?? "";
}
