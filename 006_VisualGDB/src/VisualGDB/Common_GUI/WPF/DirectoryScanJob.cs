using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using GalleRio;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Scans a directory tree on a background thread for the source and header files to import
	/// into a project. Folders that cannot be read are skipped with a warning in the log.
	/// </summary>
	internal class DirectoryScanJob
	{
		static readonly string[] HeaderExtensions = { ".h", ".hpp", ".hxx", ".hh", ".inc" };
		static readonly string[] SourceExtensions = { ".c", ".cpp", ".cc", ".cxx", ".c++", ".s", ".asm" };

		readonly string _Directory;
		readonly bool _IncludeMakeFiles;
		readonly List<string> _ExplicitSubdirList;
		readonly Regex[] _FileMasks;
		readonly bool _IgnoreTemporaryCMakeFiles;
		Thread _Thread;

		public DirectoryScanJob(string dir, bool includeMakeFiles, List<string> explicitSubdirList, string[] fileMasks, bool ignoreTemporaryCmakeFiles)
		{
			_Directory = dir;
			_IncludeMakeFiles = includeMakeFiles;
			_ExplicitSubdirList = explicitSubdirList;
			_FileMasks = fileMasks?.Select(m => new Regex("^" + Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase)).ToArray();
			_IgnoreTemporaryCMakeFiles = ignoreTemporaryCmakeFiles;
		}

		/// <summary>
		/// Raised on the scanning thread when the scan ends; null means success.
		/// </summary>
		public event Action<Exception> Completed;

		public bool Finished { get; private set; }
		public VirtualDirRecord Result { get; private set; }
		public List<string> Log { get; } = new List<string>();

		/// <summary>
		/// True when the scan logged warnings, so the log should be shown before closing.
		/// </summary>
		public bool ShowLogOnSuccess { get; private set; }

		public void Start()
		{
			if (_Thread != null)
				return;
			_Thread = new Thread(Run) { IsBackground = true, Name = "Directory scan" };
			_Thread.Start();
		}

		public void Abort()
		{
			_Thread?.Abort();
		}

		void Run()
		{
			Exception error = null;
			try
			{
				var root = new VirtualDirRecord { ShortName = Path.GetFileName(_Directory.TrimEnd('\\', '/')) };
				if (_ExplicitSubdirList != null)
				{
					foreach (var sub in _ExplicitSubdirList)
					{
						var record = new VirtualDirRecord { ShortName = sub };
						ScanDirectory(Path.Combine(_Directory, sub), record);
						if (!record.Empty)
							root.Subdirs.Add(record);
					}
				}
				else
					ScanDirectory(_Directory, root);
				Result = root;
			}
			catch (Exception ex)
			{
				error = ex;
			}
			Finished = true;
			Completed?.Invoke(error);
		}

		bool IsWanted(string fileName, out bool isHeader)
		{
			var ext = Path.GetExtension(fileName).ToLowerInvariant();
			isHeader = HeaderExtensions.Contains(ext);
			if (_IgnoreTemporaryCMakeFiles && fileName.Equals("CMakeCache.txt", StringComparison.OrdinalIgnoreCase))
				return false;
			if (_FileMasks != null)
				return _FileMasks.Any(m => m.IsMatch(fileName));
			if (_IncludeMakeFiles && (fileName.Equals("Makefile", StringComparison.OrdinalIgnoreCase) || ext == ".mk"))
				return true;
			return isHeader || SourceExtensions.Contains(ext);
		}

		void ScanDirectory(string dir, VirtualDirRecord record)
		{
			string[] files, subdirs;
			try
			{
				files = Directory.GetFiles(dir);
				subdirs = Directory.GetDirectories(dir);
			}
			catch (Exception ex)
			{
				Log.Add("Could not read " + dir + ": " + ex.Message);
				ShowLogOnSuccess = true;
				return;
			}

			foreach (var file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
			{
				if (!IsWanted(Path.GetFileName(file), out bool isHeader))
					continue;
				if (isHeader)
					record.HeaderFiles.Add(new VirtualDirRecord.FileRecord(file));
				else
					record.SourceFiles.Add(new VirtualDirRecord.FileRecord(file));
			}

			foreach (var sub in subdirs.OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
			{
				var name = Path.GetFileName(sub);
				if (_IgnoreTemporaryCMakeFiles && name.Equals("CMakeFiles", StringComparison.OrdinalIgnoreCase))
					continue;
				var subRecord = new VirtualDirRecord { ShortName = name };
				ScanDirectory(sub, subRecord);
				if (!subRecord.Empty)
					record.Subdirs.Add(subRecord);
			}
		}
	}
}
