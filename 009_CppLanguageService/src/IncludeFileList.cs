	/*
	 * Produces the candidates for include-file completion and serves them as a completion list,
	 * alongside helpers for leading whitespace. GetIncludeItems lists files and folders under each
	 * include directory, local ones through the file system and URL ones through one
	 * RemoteFileIndex query per pass. It filters by extension and keeps the first entry per
	 * display name; a second pass over defaultDir adds entries marked as fallback. IncludeFileList
	 * wraps such a list for the completion UI, mapping each index to text, icon and tooltip, and
	 * TryComplete rewrites the path segment around the caret. IndentationHelper measures leading
	 * whitespace and moves it between lines.
	 */
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.IO;
	using System.Diagnostics;
	using Microsoft.VisualStudio;
	using Microsoft.VisualStudio.TextManager.Interop;
	using MeldeTia.Tools;
	using CppLanguageService;
	using static CppLanguageService.CppLanguageServiceObject;

	internal class IncludeFileList : CompletionListBase
		{
		public struct IncludeFileItem
			{
			public string FullPath;
			public string DisplayName;
			public bool IsFolder;
			public bool IsFallback;
			public bool IsPackage;
			public static int CompareByName(IncludeFileItem a, IncludeFileItem b) { return StringComparer.InvariantCultureIgnoreCase.Compare(a.DisplayName, b.DisplayName); }
			}

		public static List<IncludeFileItem> GetIncludeItems(RemoteFileIndex fileSystem, string[] iap, string relativeTo, CppLanguageServiceObject llo, string defaultDir)
			{
			List<IncludeFileItem> res = new List<IncludeFileItem>();
			// Directories already listed, compared case-insensitively across both passes, so
			// defaultDir adds nothing when it already appears in iap.
			var added = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
			// Display names already taken. The first directory to provide a name wins, so earlier
			// include directories shadow later ones, and fallback entries appear only for names
			// pass 0 did not produce. Unlike added, this uses the default case-sensitive comparer.
			Dictionary<string, bool> namesUsed = new Dictionary<string, bool>();
			HashSet<string> excludedExtensions = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			// Each entry is normalized to start with one dot, so "txt;.bak" gives ".txt" and
			// ".bak"; a null or empty setting yields a lone ".".
			foreach (var ext in (llo.Settings.CodeCompletion.ExcludedExtensionsForIncludeFileCompletion ?? "").Split(';'))
				excludedExtensions.Add("." + ext.TrimStart('.'));

			// First URL entry of iap, or null when iap is null or holds none; it is used only to
			// resolve a relativeTo that starts with "/".
			var root = iap?.FirstOrDefault(ProjectJalsaVioBackend.IsUrl);

			// Pass 0 lists iap; pass 1 lists only defaultDir and marks its entries IsFallback.
			for (int iScopedLockPass = 0; iScopedLockPass < 2; iScopedLockPass++)
				{

				string[] effectiveIncludePath = iScopedLockPass == 1 ? new[] { defaultDir } : iap;

				if (root != null)
					{
					if (relativeTo?.StartsWith("/") == true)
						{
						int protoIdx = root.IndexOf("://");
						if (protoIdx == -1)
							continue;
						protoIdx = root.IndexOf('/', protoIdx + 3);
						if (protoIdx == -1)
							continue;

						effectiveIncludePath = new[] { root.Substring(0, protoIdx) };
						}
					}
				if (effectiveIncludePath != null)
					{
					// relativeTo is appended to each directory, with '/' for URLs and empty
					// entries and with Path.Combine for local paths.
					if (!string.IsNullOrEmpty(relativeTo))
						effectiveIncludePath = effectiveIncludePath.Select(s =>
						{
							if (string.IsNullOrEmpty(s) || ProjectJalsaVioBackend.IsUrl(s))
								return s + '/' + relativeTo;
							return Path.Combine(s, relativeTo);
						}).ToArray();

					Dictionary<string, ProjectGroup2> indexResults = null;
					// All URL folders are requested in one call and keyed by Name (the URL) for the
					// loop below.
					if (fileSystem != null)
						indexResults = fileSystem.GetFileStats(effectiveIncludePath.Where(ProjectJalsaVioBackend.IsUrl).ToArray()).ToOverridingDictionary<string, ProjectGroup2>(f => f.Name, null);

					foreach (var origDir in effectiveIncludePath)
						{
						if (string.IsNullOrEmpty(origDir))
							continue;

						try
							{
							string dir = origDir;
							// Local paths are made absolute before the duplicate check, so "inc"
							// and ".\inc" count as one directory; if that throws, the directory is
							// still listed below but is not recorded.
							if (!ProjectJalsaVioBackend.IsUrl(dir))
								dir = Path.GetFullPath(dir);
							if (added.ContainsKey(dir))
								continue;
							added[dir] = true;
							}
						catch
							{
							}

						try
							{
							string[] files, dirs;
							if (ProjectJalsaVioBackend.IsUrl(origDir))
								{
								var indexData = indexResults != null ? indexResults.GetOrDefault(origDir).Items : null;
								if (indexData == null)
									continue;
								// In index data, items whose size is unknown are taken as folders
								// and the rest as files; both get full URLs by appending the item
								// name to origDir.
								files = indexData.Where(f => !f.IsSizeUnknown && f.Name != null).Select(f => origDir + "/" + f.Name).ToArray();
								dirs = indexData.Where(f => f.IsSizeUnknown && f.Name != null).Select(f => origDir + "/" + f.Name).ToArray();
								}
							else
								{
								if (!Directory.Exists(origDir))
									continue;
								files = Directory.GetFiles(origDir);
								dirs = Directory.GetDirectories(origDir);
								}
							
							foreach (var file in files)
								{
								var ext = Path.GetExtension(file);
								// Files with no extension are kept, which lets headers such as
								// "vector" through; any other extension must be supported by llo
								// and must not be in the excluded set.
								if (ext != "" && !llo.IsSupportedFileExtension(ext))
									continue;

								if (excludedExtensions.Contains(ext))
									continue;

								// The display name is the part after origDir with leading
								// separators stripped, so C:\inc\foo.h under C:\inc gives "foo.h".
								var fn = file.Substring(origDir.Length).TrimStart('\\', '/');
								if (namesUsed.ContainsKey(fn))
									continue;

								namesUsed[fn] = false;
								res.Add(new IncludeFileItem() { FullPath = file, DisplayName = fn, IsFallback = iScopedLockPass == 1 });
								}

							foreach (var dir in dirs)
								{
								var dn = dir.Substring(origDir.Length).TrimStart('\\', '/');
								var ext = Path.GetExtension(dir);
								if (excludedExtensions.Contains(ext))
									continue;
								if (namesUsed.ContainsKey(dn))
									continue;

								namesUsed[dn] = true;
								res.Add(new IncludeFileItem() { FullPath = dir, DisplayName = dn, IsFolder = true, IsFallback = iScopedLockPass == 1 });
								}
							}
						catch
							{
							}
						}

					res.Sort(IncludeFileItem.CompareByName);
					}
				}

			return res;
			}

		/// <summary>
		/// Entries shown by this list. The constructor stores the caller's list itself, so later
		/// changes to that list show through here.
		/// </summary>
		List<IncludeFileItem> m_Matching = new List<IncludeFileItem>();

		private SourceFileSession m_CppLS;
		private readonly bool m_UseQuotes;
		public IncludeFileList(SourceFileSession srcParser, List<IncludeFileItem> entries, bool useQuotes, int top, int left, bool hideMSComponents) :
			base(srcParser, top, left)
			{
			this.m_CppLS = srcParser;
			this.m_Matching = entries;
			this.m_UseQuotes = useQuotes;
			this.m_HideMSComponents = hideMSComponents;
			}

		public override int Count
			{
			get
				{
				return m_Matching.Count;
				}
			}

		private readonly bool m_HideMSComponents;
		public override string GetDescription(int index)
			{
			if (index < 0 || index >= m_Matching.Count)
				return null;

			return m_Matching[index].DisplayName;
			}

		public override string GetInsertText(int index)
			{
			if (index < 0 || index >= m_Matching.Count)
				return null;

			return m_Matching[index].DisplayName;
			}

		public override int GetImageIndex(int index)
			{
			if (index < 0 || index >= m_Matching.Count)
				return -1;

			var n = m_Matching[index];

			// Packages take precedence over folders when the icon is picked, and anything else is
			// shown as a file.
			return Services.ServiceObject.MapCustomImageIndex(n.IsPackage ? CustomImageIndex.Package : n.IsFolder ? CustomImageIndex.Folder : CustomImageIndex.File);
			}

		public override bool SupportsFilters
			{
			get
				{
				return true;
				}
			}

		public override bool IsInherited(int index)
			{
			if (index < 0 || index >= m_Matching.Count)
				return true;

			if (m_HideMSComponents)
				return !m_Matching[index].IsPackage;

			return !m_Matching[index].IsFallback;
			}

		public override bool IsInaccessible(int index)
			{
			return false;
			}

		public override int FilterFlagCount
			{
			get
				{
				return 0;
				}
			}

		protected override int GetItemBitIndex(int index)
			{
			return 0;
			}

		public override string GetItemInfo(int index, bool wholeThing, out string rawText, out string hyperLink, out EventHandler scriptLink)
			{
			if (index < 0 || index >= m_Matching.Count)
				{
				rawText = hyperLink = null;
				scriptLink = null;
				return "";
				}

			rawText = "";
			hyperLink = null;
			scriptLink = null;

			var e = m_Matching[index];

			var res = e.FullPath + "\r\n";
			if (!ProjectJalsaVioBackend.IsUrl(e.FullPath))
				{
				if (e.IsFolder)
					{
					try
						{
						// Counts only the files directly in the folder; errors such as a folder
						// that has vanished just leave this line out.
						res += "Contains: " + Directory.GetFiles(e.FullPath).Length + " files\r\n";
						}
					catch
						{
						}

					rawText = "";
					hyperLink = "Open in Explorer";
					scriptLink = (s, a) => Process.Start(e.FullPath);
					}
				else
					{
					try
						{
						var lastWrite = new FileInfo(e.FullPath).LastWriteTime;

						res += "Last modified: " + lastWrite + "\r\n";
						}
					catch
						{
						}
					rawText = "";
					hyperLink = "Open in Visual Studio";
					scriptLink = (s, a) => Services.ServiceObject.OpenLocation(e.FullPath, -1, -1);
					}
				}

			return res;
			}

		protected override bool IsFilterable
			{
			get
				{
				return false;
				}
			}

		public override bool TryComplete(IVsTextView vTextView, string text, int index, int select, char ch, out string completion)
			{
			try
				{
				completion = null;
				// A select of zero, or an index outside the list, completes nothing; completion is
				// left null on every path.
				if (index < 0 || index >= m_Matching.Count || select == 0)
					return false;

				var e = m_Matching[index];
				IVsTextLines buff;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vTextView.GetBuffer(out buff));
				int l, c;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vTextView.GetCaretPos(out l, out c));
				int n;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(buff.GetLengthOfLine(l, out n));
				string txt;
				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vTextView.GetTextStream(l, 0, l, n, out txt));

				// Start is just after the last '<', '"', '/' or '\' before column c, and end is
				// the next such character at or after c, or the line end. For #include "foo/bar.h"
				// with the caret after "ba" (c = 16), start is 14 and end is 19, so "bar.h" is
				// replaced.
				int start = txt.LastIndexOfAny(new char[] { '<', '"', '/', '\\' }, c - 1);

				if (start == -1)
					return false;

				start++;

				var end = txt.IndexOfAny(new char[] { '>', '"', '/', '\\' }, c);
				bool addSlash = false;
				if (end == -1)
					end = n;
				else
					addSlash = txt[end] == '/' || txt[end] == '\\';

				Microsoft.VisualStudio.ErrorHandler.ThrowOnFailure(vTextView.ReplaceTextOnLine(l, start, end - start, e.DisplayName, e.DisplayName.Length));
				// After a folder, '/' is passed to HandleTypedChar so the next path level can
				// follow, unless the user typed a separator or one already follows the segment.
				if (e.IsFolder)
					{
					switch (ch)
						{
						case '/':
						case '\\':
							break;
						default:
							if (!addSlash)
								HandleTypedChar(vTextView, '/');
							break;
						}
					}
				else
					{
					switch (ch)
						{
						case '/':
						case '\\':
							break;
						default:
							// After a file, the closing delimiter ('"' with m_UseQuotes, '>'
							// otherwise) is passed to HandleTypedChar, unless the user typed a
							// separator or a closing character, or a '>' or '"' already follows
							// the caret.
							if (ch != '>' && ch != '"' && txt.IndexOfAny(new char[] { '>', '"' }, c) == -1)
								HandleTypedChar(vTextView, m_UseQuotes ? '"' : '>');
							break;
						}
					}

				return true;
				}
			catch (Exception ex)
				{
				Services.CodeCompletionLog.LogException(ex, "while trying to insert an include file name/dir");

				completion = null;
				return false;
				}
			}

		public override bool? ShouldCommit(string text, int index, char ch)
			{
			// Quotes, angle brackets, path separators, line breaks and tab return true; every
			// other character returns false, and null is never returned.
			switch (ch)
				{
				case '"':
				case '/':
				case '<':
				case '>':
				case '\\':
				case '\n':
				case '\r':
				case '\t':
					return true;
				default:
					return false;
				}
			}
		}

	static partial class IndentationHelper
		{
		/// <summary>
		/// Returns the run of spaces and tabs at the start of lead; an all-whitespace string comes
		/// back whole, and null gives "".
		/// </summary>
		public static string GetLeadingWhitespace(string lead)
			{
			if (lead == null)
				return "";

			for (int i = 0; i < lead.Length; i++)
				{
				switch (lead[i])
					{
					case ' ':
					case '\t':
						break;
					default:
						return lead.Substring(0, i);
					}
				}
			return lead;
			}

		internal static void Indent(ref string toAdd, int indentSize, bool useTabs)
			{
			if (useTabs)
				toAdd = "\t" + toAdd;
			else
				toAdd = new string(' ', indentSize) + toAdd;
			}

		/// <summary>
		/// Gives the indentation for a line that had src while its reference line had from, once
		/// the reference changes to dest. The string checks first carry over the difference as
		/// text, e.g. from "\t", src "\t  " and dest "    " give "      ".
		/// </summary>
		internal static string RebaseIndent(string from, string src, string dest, int tabSize, bool useTabs)
			{
			if (from == src)
				return dest;
			if (from == dest)
				return src;

			if (src.StartsWith(from))
				return dest + src.Substring(from.Length);

			if (from.StartsWith(src))
				{
				// This takes the part of from beyond src.
				var toRemove = from.Substring(src.Length);
				if (dest.EndsWith(toRemove))
					return dest.Substring(0, dest.Length - toRemove.Length);
				}

			if (from.EndsWith(src))
				{
				var toRemove = from.Substring(0, from.Length - src.Length);
				if (dest.StartsWith(toRemove))
					return dest.Substring(toRemove.Length);
				}

			// Otherwise columns are compared. With tabSize 4, from "\t" (4), src "  " (2) and dest
			// "\t\t" (8) give 8 + (2 - 4) = 6, written as one tab and two spaces with useTabs or
			// six spaces without; a negative result becomes no indent.
			var dstWidth = GetIndentWidth(from, tabSize);
			var srcWidth = GetIndentWidth(src, tabSize) - dstWidth;
			var insertWidth = GetIndentWidth(dest, tabSize) + srcWidth;

			if (insertWidth < 0)
				insertWidth = 0;

			if (useTabs)
				return new string('\t', insertWidth / tabSize) + new string(' ', insertWidth % tabSize);
			else
				return new string(' ', insertWidth);
			}

		/// <summary>
		/// Counts columns of leading whitespace up to the first other character, with a tab moving
		/// to the next multiple of tabSize; with tabSize 4, "  \t " goes 2, then 4, then 5.
		/// </summary>
		private static int GetIndentWidth(string str, int tabSize)
			{
			int count = 0;
			foreach (var ch in str)
				{
				switch (ch)
					{
					case ' ':
						count++;
						break;
					case '\t':
						count = count / tabSize * tabSize + tabSize;
						break;
					default:
						return count;
					}
				}

			return count;
			}
		}
