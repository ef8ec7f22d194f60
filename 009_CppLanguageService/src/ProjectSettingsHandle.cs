using System;
using VisualGDB;

/// <summary>
/// The VisualGDB settings of one project, read from its settings file for looking at or changing:
/// a writable handle saves the settings when it is disposed (so the caller changes them inside a
/// using block).
/// </summary>
internal sealed class ProjectSettingsHandle : IDisposable
{
	readonly ProjectSettingsFileInfo _File;
	readonly bool _Writable;
	VisualGDBProjectSettings2 _Settings;
	bool _Disposed;

	public ProjectSettingsHandle(ProjectSettingsFileInfo file, bool writable)
	{
		_File = file;
		_Writable = writable;
	}

	/// <summary>The settings, read from the file on first use.</summary>
	public VisualGDBProjectSettings2 GetSettings()
	{
		if (_Disposed)
			throw new ObjectDisposedException(nameof(ProjectSettingsHandle));
		if (_Settings == null)
			_Settings = ProjectSettingsLoader.Load(_File);
		return _Settings;
	}

	public VisualGDBProjectSettings2 b_2()
	{
		return GetSettings();
	}

	public void Dispose()
	{
		if (_Disposed)
			return;
		_Disposed = true;
		if (_Writable && _Settings != null)
			_Settings.SaveOrThrow();
	}
}
