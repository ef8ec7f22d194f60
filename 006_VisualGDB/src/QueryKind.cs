/// <summary>
/// What a lookup in the code index asks for. The low byte is the kind; the declaration kinds
/// (FunctionName and those after it) are the values 5 to 11, so IsDeclarationKind can test a
/// range. Flags above the kind change how the key is matched. Passed to the native engine as a
/// 4-byte integer.
/// </summary>
public enum QueryKind : int
{
	Default = 0,
	/// <summary>A file by its name only.</summary>
	FileName = 1,
	/// <summary>A file by its full path.</summary>
	FilePath = 2,
	/// <summary>A file as an #include names it.</summary>
	IncludedFile = 3,
	/// <summary>Declarations of a function, the first of the declaration kinds.</summary>
	FunctionName = 5,

	/// <summary>The bits that hold the kind.</summary>
	KindMask = 0xFF,
	/// <summary>The key is the file's raw path rather than its alias.</summary>
	UseRawPath = 0x100,
}
