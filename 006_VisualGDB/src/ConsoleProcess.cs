/*
 * Buffers console output and hands it to registered listeners, using the lock on the listener list
 * to guard both the list and the buffer. Subclasses feed it through ClearOutput, AppendOutput and
 * NotifyExited. A listener added late is first sent the whole buffer and, if the program has
 * already exited, the exit notice.
 */
using System.Collections.Generic;

internal class ConsoleProcess
{
	private bool mExited;
	private int? mExitCode;

	public void AddListener(IConsoleListener listener)
	{
		lock (mListeners)
		{
			mListeners.Add(listener);
			listener.ConsoleTextUpdated(this, mBuffer.ToString());
			if (mExited)
				listener.ConsoleProgramExited(this, mExitCode);
		}
	}

	public void RemoveListener(IConsoleListener listener)
	{
		lock (mListeners)
			mListeners.Remove(listener);
	}

	public string AllText
	{
		get
		{
			lock (mListeners)
				return mBuffer.ToString();
		}
	}

	public int ExitCode
	{
		get
		{
			// Gives -1 when no code is known, including while running or after NotifyExited
			// received null.
			if (!mExitCode.HasValue)
				return -1;
			return mExitCode.Value;
		}
	}

	protected void ClearOutput()
	{
		mExited = false;
		lock (mListeners)
		{
			mBuffer.Clear();
			foreach (var listener in mListeners)
				listener.ConsoleTextUpdated(this, "");
		}
	}

	protected void AppendOutput(string text, bool newLine)
	{
		lock (mListeners)
		{
			if (newLine)
				mBuffer.AppendLine(text);
			else
				mBuffer.Append(text);
			// Listeners get only the new piece, with "\r\n" added when newLine is set, never the
			// whole buffer.
			string update = newLine ? text + "\r\n" : text;
			foreach (var listener in mListeners)
				listener.ConsoleTextUpdated(this, update);
		}
	}

	public bool IsRunning
	{
		get
		{
			return !mExited;
		}
	}

	protected void NotifyExited(int? exitCode)
	{
		lock (mListeners)
		{
			mExited = true;
			mExitCode = exitCode;
			foreach (var listener in mListeners)
				listener.ConsoleProgramExited(this, mExitCode);
		}
	}

	public int OutputLimit
	{
		get
		{
			return mBuffer.MaxLength;
		}
		set
		{
			mBuffer.MaxLength = value;
		}
	}

	private List<IConsoleListener> mListeners = new List<IConsoleListener>();
	private ConsoleBuffer mBuffer = new ConsoleBuffer();
}
