using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// The functions of a traced program that tracepoints can be set in, loaded once in the
	/// background from the given source (reading the symbols of a large program takes a while).
	/// Until the loading is done (g_4) no file has functions; when it ends, b_2 is raised. c_4 gives
	/// the functions defined in one source file.
	/// </summary>
	public class SymbolManager
	{
		readonly object _Lock = new object();
		Dictionary<string, TracepointSourceInfo[]> _FunctionsByFile = new Dictionary<string, TracepointSourceInfo[]>(StringComparer.InvariantCultureIgnoreCase);
		bool _Loaded;

		/// <summary>Raised once, when the loading has ended (a failed loading leaves no functions).</summary>
		public event EventHandler b_2;

		/// <summary>
		/// Starts loading the functions on a background thread.
		/// </summary>
		public SymbolManager(Func<IEnumerable<TracepointSourceInfo>> loadFunctions)
		{
			if (loadFunctions == null)
				throw new ArgumentNullException(nameof(loadFunctions));
			var thread = new Thread(() => Load(loadFunctions)) { IsBackground = true, Name = "Tracepoint symbol loader" };
			thread.Start();
		}

		void Load(Func<IEnumerable<TracepointSourceInfo>> loadFunctions)
		{
			var byFile = new Dictionary<string, TracepointSourceInfo[]>(StringComparer.InvariantCultureIgnoreCase);
			try
			{
				foreach (var group in (loadFunctions() ?? new TracepointSourceInfo[0]).Where(f => f?.SourceLocation.File != null).GroupBy(f => NormalizePath(f.SourceLocation.File), StringComparer.InvariantCultureIgnoreCase))
					byFile[group.Key] = group.OrderBy(f => f.SourceLocation.Line).ToArray();
			}
			catch (Exception ex)
			{
				// A program whose symbols cannot be read simply offers no functions.
				Logger.Instance.Trace("Failed to load the traceable functions: " + ex.Message);
			}

			lock (_Lock)
			{
				_FunctionsByFile = byFile;
				_Loaded = true;
			}
			b_2?.Invoke(this, EventArgs.Empty);
		}

		static string NormalizePath(string path)
		{
			try
			{
				return Path.GetFullPath(path.Replace('/', Path.DirectorySeparatorChar));
			}
			catch
			{
				return path;
			}
		}

		/// <summary>Whether the loading has ended.</summary>
		public bool g_4
		{
			get
			{
				lock (_Lock)
					return _Loaded;
			}
		}

		/// <summary>
		/// The functions defined in the source file, in line order; empty before the loading ends.
		/// </summary>
		public TracepointSourceInfo[] c_4(string file)
		{
			if (string.IsNullOrEmpty(file))
				return new TracepointSourceInfo[0];
			TracepointSourceInfo[] result;
			lock (_Lock)
				return _FunctionsByFile.TryGetValue(NormalizePath(file), out result) ? result : new TracepointSourceInfo[0];
		}
	}
}
