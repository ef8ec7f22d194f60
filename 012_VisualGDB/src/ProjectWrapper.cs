using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.VCProjectEngine;

/// <summary>
/// The loaded VC++ project behind a project handle, as an edit context changes it: the IDE's
/// VC++ project object with its files and configurations, and a scope for rewriting the project
/// file on disk while the project is loaded.
/// </summary>
internal class ProjectWrapper
{
	readonly ProjectHandle _Handle;

	public ProjectWrapper(ProjectHandle handle)
	{
		_Handle = handle ?? throw new ArgumentNullException(nameof(handle));
	}

	/// <summary>The IDE's VC++ project object of the loaded project.</summary>
	public VCProject NativeProject => _Handle.GetDteProject().Object as VCProject ?? throw new Exception("Not a VC++ project: " + _Handle.ProjectFullName);

	/// <summary>The files of the project (VCFile objects).</summary>
	public IVCCollection Files => (IVCCollection)NativeProject.Files;

	public string GetFullPath() => _Handle.GetFullPath();

	/// <summary>The configurations of the project, each with its macro evaluator.</summary>
	public IEnumerable<Configuration> GetConfigurations()
	{
		IVCConfiguration[] configurations = _Handle.NativeProject?.Configurations ?? new IVCConfiguration[0];
		return configurations.Select(c => new Configuration(c)).ToArray();
	}

	/// <summary>
	/// A scope for rewriting the project file on disk: while it lasts the IDE does not prompt
	/// about the file changing under it; when it ends the project is reloaded from the new file.
	/// </summary>
	public IDisposable ExtendTypingUndo()
	{
		return new FileRewriteScope(_Handle);
	}

	/// <summary>One configuration of the project.</summary>
	public sealed class Configuration
	{
		readonly IVCConfiguration _Configuration;

		public Configuration(IVCConfiguration configuration)
		{
			_Configuration = configuration;
		}

		/// <summary>Expands the project's macros in this configuration.</summary>
		public IVCConfiguration GetMacroEvaluator() => _Configuration;
	}

	sealed class FileRewriteScope : IDisposable
	{
		readonly ProjectHandle _Handle;
		readonly string _Path;
		readonly IVsFileChangeEx _FileChange;
		bool _Disposed;

		public FileRewriteScope(ProjectHandle handle)
		{
			_Handle = handle;
			_Path = handle.GetFullPath();
			_FileChange = ServiceProvider.GlobalProvider.GetService(typeof(SVsFileChangeEx)) as IVsFileChangeEx;
			_FileChange?.IgnoreFile(0, _Path, 1);
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			if (_FileChange != null)
			{
				_FileChange.SyncFile(_Path);
				_FileChange.IgnoreFile(0, _Path, 0);
			}
			_Handle.Reload();
		}
	}
}
