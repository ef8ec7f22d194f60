/*
 * Provides the completion items for file names inside #include directives. The static
 * CollectEntries scans the include directories passed as words first, then the project directory
 * as a fallback pass, and merges local folders read from disk with remote URL listings. It filters
 * by extension and keeps one entry per relative name. An instance serves that list to the
 * completion UI, builds tooltips, and on commit rewrites only the path segment under the caret,
 * adding a trailing slash for folders or a closing quote or bracket for files.
 */
using Microsoft.VisualStudio;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;

class IncludeFileSource : CompletionSourceBase
{
	readonly SourceFileSession _FileSession;
	readonly bool _IsQuotedInclude, _ForceScan;
	public static List<IncludeEntry> CollectEntries(ItemResolver list, string[] words, string forcedPrefix, CppLanguageEngine settings, string projectPath)
	{
		var res = new List<IncludeEntry>();
		var forbiddenDirs = new Dictionary<string, bool>();
		var foundFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);

		var forbiddenExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
		// Example: "txt;.bak" yields ".txt" and ".bak"; a leading dot is optional in the setting.
		foreach(var ext in (settings.Settings.CodeCompletion.ExcludedExtensionsForIncludeFileCompletion ?? "").Split(';'))
			forbiddenExtensions.Add("." + ext.TrimStart('.'));

		// First URL among the include directories; it is used only when the typed prefix starts
		// with "/".
		var preferred = words?.FirstOrDefault(x => JalsaVioBackend.IsUrl(x));

		for (int iteration = 0; iteration <= 1; iteration++)
		{
			IEnumerable<string> dirs = (iteration == 0 ? words : new[] { projectPath});
			if (preferred != null)
			{
				if (forcedPrefix?.StartsWith("/") ?? false)
				{
					var idx = preferred.IndexOf("://");
					if (idx == -1)
						continue;
					idx = preferred.IndexOf('/', idx + 3);
					if(idx == -1)
						continue;
					dirs = new[] { preferred.Substring(0, idx) };
				}
			}

			if (dirs == null)
				continue;

			// The typed prefix is joined to every directory, so Name values come out relative to
			// the folder the user is typing in; local paths use Path.Combine, everything else is
			// joined with '/'.
			if (!string.IsNullOrEmpty(forcedPrefix))
				dirs = dirs.Select(x => !string.IsNullOrEmpty(x) && !JalsaVioBackend.IsUrl(x) ? Path.Combine(x, forcedPrefix) : x + "/" + forcedPrefix).ToArray();

			Dictionary<string, ReferenceInfo> remoteCache = null;

			if (list != null)
				remoteCache = list.a_2(dirs.Where(x => JalsaVioBackend.IsUrl(x)).ToArray()).ToOverridingDictionary(x => x.a);

			foreach (var dir in dirs)
			{
				if (!string.IsNullOrEmpty(dir))
				{
					try
					{
						// Directories are deduplicated by full path, ignoring case; if GetFullPath
						// throws, the directory is still scanned.
						var fullDir = dir;

						if (!JalsaVioBackend.IsUrl(dir))
							fullDir = Path.GetFullPath(dir);

						if (foundFiles.ContainsKey(fullDir))
							continue;
						foundFiles[fullDir] = true;
					}
					catch { }
					try
					{
						string[] files, subdirs;
						if (JalsaVioBackend.IsUrl(dir))
						{
							var list1 = remoteCache?.GetOrDefault(dir).b;
							if (list1 == null)
								continue;
							// Remote entries are split into files and subdirectories by the same
							// test with opposite results, and each name is joined to dir with '/'.
							files = list1.Where(x => !x.f() && x.a != null).Select(x => dir + "/" + x.a).ToArray();
							subdirs = list1.Where(x => x.f() && x.a != null).Select(x => dir + "/" + x.a).ToArray();
						}
						else
						{
							if (!Directory.Exists(dir))
								continue;
							files = Directory.GetFiles(dir);
							subdirs = Directory.GetDirectories(dir);
						}

						foreach (var file in files)
						{
							var ext = Path.GetExtension(file);
							// Extensionless files such as standard library headers are kept; files
							// with any other extension must be a known source type and not
							// excluded.
							if (ext != "" && !settings.IsKnownSource(ext))
								continue;
							if (forbiddenExtensions.Contains(ext))
								continue;

							// Example: dir "C:\inc" and file "C:\inc\foo.h" give "foo.h"; for URLs
							// the leading '/' is trimmed the same way.
							var name = file.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
							if (forbiddenDirs.ContainsKey(name))
								continue;
							// The first entry with a given relative name wins across all
							// directories and both passes; within one directory files are listed
							// before subfolders.
							forbiddenDirs[name] = false;
							res.Add(new IncludeEntry { FullPath = file, Name = name, IsFallback = iteration == 1 });
						}
						foreach (var dir1 in subdirs)
						{
							var name = dir1.Substring(dir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

							var ext = Path.GetExtension(dir1);
							if (forbiddenExtensions.Contains(ext))
								continue;

							if (forbiddenDirs.ContainsKey(name))
								continue;
							forbiddenDirs[name] = true; //Letting folders be preferred
							res.Add(new IncludeEntry { FullPath = dir1, Name = name, IsFolder = true, IsFallback = iteration == 1 });
						}
					}
					catch
					{
					}
				}
			}
			// Sorting after each pass leaves the final list ordered by name case-insensitively,
			// with fallback entries mixed in.
			res.Sort(IncludeEntry.CompareByName);
		}
		return res;
	}

	List<IncludeEntry> _Files = new List<IncludeEntry>();
	public IncludeFileSource(SourceFileSession session, List<IncludeEntry> list, bool quotedInclude, int line, int col, bool forceScan)
		: base(session, line, col)
	{
		_FileSession = session;
		_Files = list;
		_IsQuotedInclude = quotedInclude;
		this._ForceScan = forceScan;
	}

	public override int ItemCount { get { return _Files.Count; } }
	public override string GetItemText(int index)
	{
		if (index < 0 || index >= _Files.Count)
			return null;
		return _Files[index].Name;
	}

	public override string GetItemSortText(int index)
	{
		if (index < 0 || index >= _Files.Count)
			return null;

		return _Files[index].Name;
	}
	public override int GetItemWeight(int index)
	{
		if (index < 0 || index >= _Files.Count)
			return -1;
		bool isDir = _Files[index].IsFolder;
		CppLanguageEngine.ImageIndex glyph;
		// A project-file flag takes precedence over the folder flag when the glyph is chosen.
		if (_Files[index].IsProjectFile)
			glyph = CppLanguageEngine.ImageIndex.Package;
		else if (isDir)
			glyph = CppLanguageEngine.ImageIndex.Folder;
		else
			glyph = CppLanguageEngine.ImageIndex.f;
		
		return Context.Host.GetImageIndex(glyph);

	}

	public override bool CanCommit { get { return true; } }

	public override bool IsItemInherited(int index)
	{
		if (index < 0 || index >= _Files.Count)
			return true;
		// With a forced scan every entry except project files is flagged; otherwise every entry
		// that came from the include directories, not from the project fallback, is flagged.
		if (_ForceScan)
			return !_Files[index].IsProjectFile;
		else
			return !_Files[index].IsFallback;
	}

	public override bool IsItemExcluded(int index)
	{
		return false;
	}

	public override int InitialSelection
	{
		get { return 0; }
	}

	protected override int GetItemBitIndex(int first)
	{
		return 0;
	}

	public override string ResolveItemText(int index, bool getFromBrowser, out string standardDescription, out string description, out EventHandler catchAll)
	{
		// Tooltip text is the full path followed by the folder's file count or the file's last
		// write time; URLs get only the path, and file system errors leave just the path.
		if (index < 0 || index >= _Files.Count)
		{
			standardDescription = description = null;
			catchAll = null;
			return "";
		}

		standardDescription = "";
		description = null;
		catchAll = null;
		var path = _Files[index].FullPath;
		var res = path + "\r\n";

		if (!JalsaVioBackend.IsUrl(path))
		{
			if (_Files[index].IsFolder)
			{
				try
				{
					if (path != null)
						res += "Contains: " + Directory.GetFiles(path).Length + " files\r\n";
				}
				catch { }
				standardDescription = "";
				description = "Open in Explorer";
				catchAll = delegate { Process.Start(path); };
			}
			else
			{
				try
				{
					var date = File.GetLastWriteTime(path);
					res += "Last modified: " + date.ToString() + "\r\n";
				}
				catch { }
				standardDescription = "";
				description = "Open in Visual Studio";
				catchAll = delegate { Context.Host.NavigateToLocation(path, -1, -1); };
			}

		}
		return res;
	}

	protected override bool IsFilterable
	{
		get { return false; }
	}

	public override bool TryGetCommitText(IVsTextView vIEW, string text, int selected, int commitCharacter, char typeChar, out string newstr)
	{
		try
		{
			newstr = null;
			if (selected < 0 || selected > _Files.Count || commitCharacter == 0)
				return false;

			var fileItem = _Files[selected];

			ErrorHandler.ThrowOnFailure(vIEW.GetBuffer(out var buffer));

			ErrorHandler.ThrowOnFailure(vIEW.GetCaretPos(out var caretLine, out var caretCol));

			ErrorHandler.ThrowOnFailure(buffer.GetLengthOfLine(caretLine, out var lineLength));

			ErrorHandler.ThrowOnFailure(vIEW.GetTextStream(caretLine, 0, caretLine, lineLength, out var text3));

			// Finds the path segment under the caret: idx ends just after the nearest '<', '"',
			// '/' or '\' before the caret. Example: "#include <sys/ty>" with the caret at column
			// 16 finds '/' at 13, so idx becomes 14.
			var idx = text3.LastIndexOfAny(new[] { '<', '"', '/', '\\' }, caretCol-1);
			if (idx == -1)
				return false;

			idx++;

			// idx2 is the next delimiter at or after the caret, or the line end; in the example it
			// is '>' at 16, so only "ty" is replaced.
			var idx2 = text3.IndexOfAny(new[] { '>', '"', '/', '\\' }, caretCol);

			var hasEnd = false;

			if (idx2 == -1)
				idx2 = lineLength;
			else
				hasEnd = text3[idx2] == '/' || text3[idx2] == '\\';

			ErrorHandler.ThrowOnFailure(vIEW.ReplaceTextOnLine(caretLine, idx, idx2 - idx, fileItem.Name, fileItem.Name.Length));

			if (fileItem.IsFolder)
			{
				// Typing '/' or '\' as the commit character already supplies the separator, so
				// none is added here.
				switch (typeChar)
				{
				case '/':
				case '\\':
					break;
				default:
					if (!hasEnd)
						TypeCharacter(vIEW, '/'); //Adding explicit slashes for dirs (overriding the VS dir separator)
					break;
				}
			}
			else
			{
				switch (typeChar)
				{
				case '/': 
				case '\\':
					break;
				default:
					// The closer is skipped when the commit character is itself a closer or one
					// already follows the caret on the line; newstr stays null because the text is
					// edited in the view directly.
					if (typeChar != '>' && typeChar != '"' && text3.IndexOfAny(new[] { '>', '"' }, caretCol) == -1)	//Adding explicit closing char for files
						TypeCharacter(vIEW, _IsQuotedInclude ? '"' : '>');
					break;
				}
			}
			return true;
		}
		catch (Exception ex)
		{
			Context.CompletionLog.j(ex, "while trying to insert an include file name/dir");
			newstr = null;
			return false;
		}
	}

	public override bool? ShouldCommitOnChar(string prefix, int first, char ch)
	{
		// Delimiters, path separators, Enter and Tab commit the selected item; any other character
		// keeps filtering.
		switch (ch)
		{
			case '>':
			case '<':
			case '/':
			case '\\':
			case '"':
			case '\r':
			case '\n':
			case '\t':
				return true;
			default:
				return false;
		}
	}

	public struct IncludeEntry
	{
		public string FullPath;
		public string Name;
		public bool IsFolder;
		public bool IsFallback;
		public bool IsProjectFile;

		public static int CompareByName(IncludeEntry x, IncludeEntry y)
		{
			return StringComparer.InvariantCultureIgnoreCase.Compare(x.Name, y.Name);
		}
	}
}
