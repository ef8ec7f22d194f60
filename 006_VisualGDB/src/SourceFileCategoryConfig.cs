using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;

/// <summary>
/// The source file categories of the project tree (sources, headers, ...) as the bundled
/// SourceFileCategories.xml defines them, and the lookup of a file's category by its extension.
/// Categories listed earlier win when two claim the same extension.
/// </summary>
public class SourceFileCategoryConfig
{
	/// <summary>File the categories were read from.</summary>
	public readonly string LoadedFrom;
	public readonly SourceFileCategory[] Categories;
	readonly Dictionary<string, SourceFileCategory> _ByExtension = new Dictionary<string, SourceFileCategory>(StringComparer.InvariantCultureIgnoreCase);

	public SourceFileCategoryConfig(string loadedFrom, SourceFileCategory[] categories)
	{
		LoadedFrom = loadedFrom;
		Categories = categories ?? new SourceFileCategory[0];
		for (int i = 0; i < Categories.Length; i++)
		{
			Categories[i].Priority = i;
			foreach (string extension in SplitExtensions(Categories[i].Extensions))
				if (!_ByExtension.ContainsKey(extension))
					_ByExtension[extension] = Categories[i];
		}
	}

	/// <summary>Reads the bundled definitions; a missing or unreadable file gives no categories.</summary>
	public static SourceFileCategoryConfig Load()
	{
		SourceFileCategories loaded = KnownFiles.SourceCategories.TryLoad();
		return new SourceFileCategoryConfig(KnownFiles.SourceCategories.FullPath, loaded?.Categories);
	}

	/// <summary>Extensions are listed as "*.c;*.cpp", ".c .cpp" or "c,cpp"; all give "c" and "cpp".</summary>
	static IEnumerable<string> SplitExtensions(string extensions)
	{
		return (extensions ?? "").Split(new[] { ';', ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(e => e.TrimStart('*').TrimStart('.'))
			.Where(e => e.Length > 0);
	}

	/// <summary>
	/// The category of an extension (".c") or of a file name or path; null when no category
	/// claims it.
	/// </summary>
	public SourceFileCategory FindCategory(string extensionOrFileName)
	{
		if (string.IsNullOrEmpty(extensionOrFileName))
			return null;
		string extension = extensionOrFileName.StartsWith(".") ? extensionOrFileName : Path.GetExtension(extensionOrFileName);
		extension = extension.TrimStart('.');
		if (extension.Length == 0)
			return null;
		return _ByExtension.TryGetValue(extension, out SourceFileCategory category) ? category : null;
	}
}
