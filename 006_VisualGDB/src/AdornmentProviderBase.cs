using System;

/// <summary>
/// Base of the providers that draw adornments above source lines (tracepoint markers and the
/// like): the editor asks for the adornment of a line and redraws when the provider reports that
/// its adornments changed. Disposing detaches the editor's handlers.
/// </summary>
public abstract class AdornmentProviderBase : IOverLineAnnotationProvider, IDisposable
{
	public event Action OverLineAnnotationsChanged;

	public bool IsDisposed { get; private set; }

	public abstract DisplayMode GetMode(string filePath);

	/// <summary>The adornment of the first line from <paramref name="firstLine"/> on that has one; null when none.</summary>
	public abstract OverLineAdornment GetOverLineAdornmentForFirstMatchingLine(string filePath, int firstLine, int lastLine);

	/// <summary>Tells the editors to ask for the adornments again.</summary>
	protected void RaiseAnnotationsChanged()
	{
		if (!IsDisposed)
			OverLineAnnotationsChanged?.Invoke();
	}

	public virtual void Dispose()
	{
		IsDisposed = true;
		OverLineAnnotationsChanged = null;
	}
}
