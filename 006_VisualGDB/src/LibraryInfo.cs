using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The build graph of one library of a sketch: which library it builds. Its UniqueID names the
/// library's node in the project tree, so a placeholder shown while the graph loads is replaced
/// by the real node later.
/// </summary>
public class LibraryInfo
{
	public readonly ArduinoCodeModel.Library Definition;

	public LibraryInfo(ArduinoCodeModel.Library definition)
	{
		Definition = definition;
	}

	/// <summary>The library's source directory, which tells apart libraries with the same name.</summary>
	public string UniqueID => "arduino:library:" + (Definition?.SourceDirectory ?? Definition?.Name ?? "");

	public override string ToString() => Definition?.Name ?? "";
}
