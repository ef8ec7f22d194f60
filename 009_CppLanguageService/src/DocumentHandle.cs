using System;
using System.IO;

/// <summary>
/// The engine's handle to a translation unit that a file is parsed in. For a header, the unit is
/// that of a source file including it (SourceFile); a header no source file includes is parsed
/// on its own as a detached unit. default(DocumentHandle) is "no unit".
/// </summary>
[Serializable]
public struct DocumentHandle : IEquatable<DocumentHandle>
{
	/// <summary>The engine's id of the unit; 0 for no unit.</summary>
	public int Id;
	/// <summary>The file the handle was asked for.</summary>
	public string FilePath;
	/// <summary>The source file whose translation unit the file is parsed in, or null when the
	/// file is parsed as its own unit.</summary>
	public string SourceFile;
	/// <summary>True for a header parsed on its own because no source file includes it.</summary>
	public bool Detached;

	public DocumentHandle(int id, string filePath, string sourceFile, bool detached)
	{
		Id = id;
		FilePath = filePath;
		SourceFile = sourceFile;
		Detached = detached;
	}

	public bool IsValid()
	{
		return Id != 0;
	}

	public bool IsDetached()
	{
		return IsValid() && Detached;
	}

	/// <summary>True when the handle names a translation unit of the project (found, and not a header parsed on its own).</summary>
	public bool IsTranslationUnit()
	{
		return IsValid() && !Detached;
	}

	/// <summary>
	/// The file the unit is compiled from: the including source file when there is one and
	/// preferSourceFile is set, else the file itself.
	/// </summary>
	public string GetFileName(bool preferSourceFile)
	{
		if (preferSourceFile && !string.IsNullOrEmpty(SourceFile))
			return SourceFile;
		return FilePath;
	}

	public override string ToString()
	{
		return FilePath ?? "(no translation unit)";
	}

	public bool Equals(DocumentHandle other)
	{
		return Id == other.Id && string.Equals(FilePath, other.FilePath, StringComparison.OrdinalIgnoreCase);
	}

	public override bool Equals(object obj)
	{
		return obj is DocumentHandle && Equals((DocumentHandle)obj);
	}

	public override int GetHashCode()
	{
		return Id;
	}
}
