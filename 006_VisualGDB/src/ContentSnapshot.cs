using System;
using System.Threading.Tasks;

/// <summary>
/// A read-only copy of a file's text taken for a statement set, e.g. the saved text of a file
/// whose editor buffer is not open. The text may still be loading: Stage tells whether Lines is
/// ready, and a load that failed leaves Lines null.
/// </summary>
public class ContentSnapshot
{
	volatile ProgressStage _Stage;
	string[] _Lines;

	/// <summary>A snapshot of text that is already at hand.</summary>
	public ContentSnapshot(string[] lines)
	{
		_Lines = lines ?? throw new ArgumentNullException(nameof(lines));
		_Stage = ProgressStage.Completed;
	}

	/// <summary>
	/// A snapshot whose text is read in the background by <paramref name="reader"/>; until it
	/// returns, Stage is InProgress. An exception from the reader, or a null result, marks the
	/// snapshot as failed.
	/// </summary>
	public ContentSnapshot(Func<string[]> reader)
	{
		if (reader == null)
			throw new ArgumentNullException(nameof(reader));
		_Stage = ProgressStage.InProgress;
		Task.Run(() =>
		{
			string[] lines = null;
			try
			{
				lines = reader();
			}
			catch
			{
				lines = null;
			}
			_Lines = lines;
			_Stage = lines == null ? ProgressStage.Failed : ProgressStage.Completed;
		});
	}

	public ProgressStage Stage => _Stage;

	/// <summary>The text line by line; null until the load has completed, and after a failure.</summary>
	public string[] Lines => _Stage == ProgressStage.Completed ? _Lines : null;
}
