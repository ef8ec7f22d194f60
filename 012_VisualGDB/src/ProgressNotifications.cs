using System;
using System.Diagnostics;

/// <summary>Progress reports of long lookups in the IDE's project model.</summary>
public static class ProgressNotifications
{
	/// <summary>
	/// The steps of one search (for instance of a project configuration), written as they happen
	/// to the log it was made for; disposing it writes how long the search took.
	/// </summary>
	public sealed class SearchTrace : IDisposable
	{
		readonly Action<string> _Write;
		readonly Stopwatch _Time = Stopwatch.StartNew();
		bool _Disposed;

		public SearchTrace(Action<string> write)
		{
			_Write = write ?? throw new ArgumentNullException(nameof(write));
		}

		/// <summary>Writes one step.</summary>
		public void Log(string message)
		{
			if (!_Disposed)
				_Write(message);
		}

		/// <summary>Writes one step (the same as Log).</summary>
		public void b(string message)
		{
			Log(message);
		}

		/// <summary>Writes a step that failed, with the exception.</summary>
		public void HandleException(Exception ex, string message)
		{
			Log((message ?? "Failed") + ": " + (ex == null ? "" : ex.GetType().Name + ": " + ex.Message));
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Write(string.Format("Done in {0} ms", _Time.ElapsedMilliseconds));
			_Disposed = true;
		}
	}
}
