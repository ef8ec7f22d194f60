using System;
using System.Threading;

/// <summary>
/// The search for the translation unit a file is compiled in: a source file is its own unit and
/// is found at once; for a header, the units the index lists as depending on it are checked in
/// turn and the first that includes it is the result (and is cached by the index). With autoAdd,
/// a file no unit includes is registered as a unit of its own. The full search runs on a worker
/// thread unless the caller waits for it.
/// </summary>
public class TranslationUnitLookup
{
	readonly SourceIndex _Index;
	readonly string _FilePath;
	readonly bool _RequireUpToDate;
	readonly bool _AutoAdd;
	readonly FileLocation _RootPath;
	readonly ManualResetEvent _Done;

	public FileLocation Result { get; private set; }

	/// <summary>
	/// The file was found among the sources itself, not through a unit including it.
	/// </summary>
	public bool IsDirectHit { get; private set; }

	public Exception Error { get; private set; }

	public bool IsCompleted => _Done.WaitOne(0);

	public event Action<TranslationUnitLookup> Completed;

	public TranslationUnitLookup(FileLocation result, bool isDirectHit)
	{
		Result = result;
		IsDirectHit = isDirectHit;
		_Done = new ManualResetEvent(true);
	}

	internal TranslationUnitLookup(SourceIndex index, string filePath, bool requireUpToDate, bool autoAdd, FileLocation rootPath)
	{
		_Index = index;
		_FilePath = filePath;
		_RequireUpToDate = requireUpToDate;
		_AutoAdd = autoAdd;
		_RootPath = rootPath;
		_Done = new ManualResetEvent(false);
	}

	public void Start(bool waitForCompletion)
	{
		if (_Index == null || IsCompleted)
			return;
		if (waitForCompletion)
			Run();
		else
			new Thread(Run) { IsBackground = true, Name = "Translation unit lookup" }.Start();
	}

	public bool Wait(int timeoutMilliseconds) => _Done.WaitOne(timeoutMilliseconds);

	void Run()
	{
		try
		{
			var candidates = _Index.GetDependencies(_FilePath, true);
			if (candidates != null)
			{
				foreach (var candidate in candidates)
				{
					if (_Index.CheckInclusion(candidate.Key, _FilePath, _RequireUpToDate) == CppEngine.InclusionCheckResult.ContainsFile)
					{
						Result = candidate.Key;
						_Index.CacheLookupResult(_FilePath, candidate.Key, _RootPath);
						return;
					}
				}
			}

			if (_AutoAdd)
				Result = _Index.ObtainId(_FilePath, _RootPath);
		}
		catch (Exception ex)
		{
			Error = ex;
		}
		finally
		{
			_Done.Set();
			Completed?.Invoke(this);
		}
	}
}
