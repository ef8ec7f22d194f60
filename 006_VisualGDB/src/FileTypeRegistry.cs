using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.AdvancedProjectHelpers;

/// <summary>
/// The source file categories of the project tree looked up by file name: a category lists its
/// extensions separated by ';' (with or without a leading "*." or ".").
/// </summary>
public class FileTypeRegistry
{
	readonly SourceFileCategories.SourceFileCategory[] _Categories;

	public FileTypeRegistry(IEnumerable<SourceFileCategories.SourceFileCategory> categories)
	{
		_Categories = (categories ?? Enumerable.Empty<SourceFileCategories.SourceFileCategory>()).Where(c => c != null).ToArray();
	}

	public IEnumerable<SourceFileCategories.SourceFileCategory> Categories => _Categories;

	/// <summary>
	/// The category of the file (the first in priority order that lists its extension), or null
	/// when none does.
	/// </summary>
	public SourceFileCategories.SourceFileCategory GetExtension(string fileName)
	{
		if (string.IsNullOrEmpty(fileName))
			return null;
		string extension = Path.GetExtension(fileName).TrimStart('.');
		if (extension.Length == 0)
			return null;
		return _Categories
			.Where(c => ListsExtension(c, extension))
			.OrderBy(c => c.Priority)
			.FirstOrDefault();
	}

	static bool ListsExtension(SourceFileCategories.SourceFileCategory category, string extension)
	{
		if (string.IsNullOrEmpty(category.Extensions))
			return false;
		return category.Extensions
			.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(e => e.Trim().TrimStart('*').TrimStart('.'))
			.Any(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
	}
}
