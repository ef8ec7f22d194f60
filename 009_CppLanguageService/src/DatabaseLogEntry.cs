using System;

/// <summary>
/// One line of the code database's own log, passed from the engine process to the language
/// service's log window.
/// </summary>
[Serializable]
public class DatabaseLogEntry
{
	public DateTime TimeStamp;
	public string Text;

	public DatabaseLogEntry(DateTime timeStamp, string text)
	{
		TimeStamp = timeStamp;
		Text = text;
	}

	public override string ToString()
	{
		return Text ?? "";
	}

	/// <summary>
	/// A log line reporting a problem; Severity 0 is an error, 1 a warning.
	/// </summary>
	[Serializable]
	public class DatabaseErrorEntry : DatabaseLogEntry
	{
		public int Severity;

		public DatabaseErrorEntry(DateTime timeStamp, string text, int severity)
			: base(timeStamp, text)
		{
			Severity = severity;
		}
	}

	/// <summary>
	/// Where the database's background work on the global file table stands: how many files are
	/// waiting and how many were processed, and what it is doing.
	/// </summary>
	[Serializable]
	public class DatabaseStatus : IEquatable<DatabaseStatus>
	{
		public int NumPending;
		public int NumProcessed;
		/// <summary>What the database is busy with, or null when it is idle.</summary>
		public string Activity;

		/// <summary>
		/// The status line to show, or null when there is nothing to report.
		/// </summary>
		public string GetText()
		{
			if (Activity == null && NumPending == 0)
				return null;
			string text = Activity ?? "Indexing";
			if (NumPending > 0)
				text += string.Format(" ({0} of {1} files)", NumProcessed, NumProcessed + NumPending);
			return text;
		}

		public bool Equals(DatabaseStatus other)
		{
			return other != null && NumPending == other.NumPending && NumProcessed == other.NumProcessed && Activity == other.Activity;
		}

		public override bool Equals(object obj)
		{
			return Equals(obj as DatabaseStatus);
		}

		public override int GetHashCode()
		{
			return NumPending * 31 ^ NumProcessed ^ (Activity ?? "").GetHashCode();
		}
	}
}
