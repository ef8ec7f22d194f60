using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The build graph of one library of a sketch: which library it builds, whether it is the
/// Arduino core, and the headers it offers (its outputs). Its UniqueID names the library's node
/// in the project tree, so a placeholder shown while the graph loads is replaced by the real node
/// later. The graph holds no nodes of its own (see LibraryInfo.Graph.cs).
/// </summary>
public partial class LibraryInfo
{
	public ArduinoCodeModel.Library Definition;

	/// <summary>Set for the Arduino core, which the tree shows apart from the other libraries.</summary>
	public bool IsCore;

	public LibraryInfo()
	{
	}

	public LibraryInfo(ArduinoCodeModel.Library definition)
	{
		Definition = definition;
	}

	/// <summary>The library (the same as Definition).</summary>
	public ArduinoCodeModel.Library a
	{
		get => Definition;
		set => Definition = value;
	}

	/// <summary>The header files of the library.</summary>
	public ChildItemNode[] Outputs { get; set; }

	/// <summary>The library's source directory, which tells apart libraries with the same name.</summary>
	public string UniqueID => "arduino:library:" + (Definition?.SourceDirectory ?? Definition?.Name ?? "");

	public override string ToString() => Definition?.Name ?? "";
}
