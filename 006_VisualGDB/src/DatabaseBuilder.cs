using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

/// <summary>
/// Opens code databases through the native code engine: it initializes the engine library of the
/// process's bitness and creates the indexes (readers and caching pipelines) on top of it.
/// The indexes outlive the builder.
/// </summary>
public class DatabaseBuilder : IDisposable
{
	readonly INativeIndexFactory _Factory;
	readonly List<SourceIndex> _Indexes = new List<SourceIndex>();
	int _ClosedGenerations;

	public readonly EngineInitInfo EngineInfo;

	public DatabaseBuilder()
	{
		EngineInitInfo info;
		IntPtr factory = IntPtr.Size == 8 ? NativeEngine64.InitializeEngine(out info) : NativeEngine2.InitializeEngine(out info);
		EngineInfo = info;
		if (factory == IntPtr.Zero)
			throw new Exception("Failed to initialize the code engine: " + (info.GetErrorMessage() ?? "unknown error"));
		try
		{
			_Factory = (INativeIndexFactory)Marshal.GetObjectForIUnknown(factory);
		}
		finally
		{
			Marshal.Release(factory);
		}
	}

	/// <summary>
	/// Opens the database in <paramref name="workingDir"/> ("pack:" paths name a packed one)
	/// for reading, with the given compiler options and search paths.
	/// </summary>
	public SourceIndex CreateReader(string workingDir, string[] clangOptions, string[] clangPaths, string name, GlobalOptions? options, bool manualPreambleCaching, bool verbose)
	{
		var index = new SourceIndex(_Factory, workingDir, clangOptions, clangPaths, name, manualPreambleCaching);
		if (options.HasValue || verbose)
			index.ApplyOptions(options ?? GlobalOptions.Current, true, verbose);
		lock (_Indexes)
			_Indexes.Add(index);
		return index;
	}

	/// <summary>
	/// Like <see cref="CreateReader"/>, for a database that parsed files are cached in.
	/// </summary>
	public SourceIndex CreateCachingPipeline(string workingDir, string[] clangOptions, string[] clangPaths, string name, GlobalOptions? options, bool manualPreambleCaching, bool verbose)
	{
		var index = CreateReader(workingDir, clangOptions, clangPaths, name, options, manualPreambleCaching, verbose);
		index.ApplyOptions(options ?? GlobalOptions.Current, true, verbose);
		return index;
	}

	/// <summary>
	/// A number that changes whenever any database opened here changes (or one is closed), so a
	/// session can tell that what it read is out of date. With <paramref name="openOnly"/> only
	/// the databases still open count.
	/// </summary>
	public int GetGeneration(bool openOnly)
	{
		lock (_Indexes)
		{
			int sum = _Indexes.Sum(i => i.Generation) + _Indexes.Count;
			return openOnly ? sum : sum + _ClosedGenerations;
		}
	}

	/// <summary>
	/// The keyword table a Lexer takes for the engine's language: the C++ keywords, one a line,
	/// each after its one-character annotation ('k').
	/// </summary>
	public string CreateCacheManager()
	{
		return string.Join("\n", CodeDatabase.CppKeywords.Select(k => "k" + k));
	}

	/// <summary>
	/// Closes one of the databases opened here.
	/// </summary>
	public void Close(SourceIndex index)
	{
		lock (_Indexes)
		{
			if (!_Indexes.Remove(index))
				return;
			_ClosedGenerations += index.Generation + 1;
		}
		index.Dispose();
	}

	/// <summary>
	/// Lets go of the engine; the databases opened here stay open and are disposed by whoever
	/// holds them.
	/// </summary>
	public void Dispose()
	{
		lock (_Indexes)
			_Indexes.Clear();
		if (_Factory != null && Marshal.IsComObject(_Factory))
			Marshal.ReleaseComObject(_Factory);
	}
}
