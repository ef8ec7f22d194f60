using System;
using System.IO;
using MeldeTia.Tools;

namespace BSPEngine
{
	public partial class ConfigurationRefresher
	{
		/// <summary>
		/// Makes the project stand alone from the installed BSP: the device definition is kept in
		/// the project's profile (InPlaceMCU), so it no longer comes from the BSP's device list.
		/// With copyFiles the BSP's files are copied into bspSubdirectory of the project and the
		/// profile points there; otherwise the files stay where they are and the profile points
		/// at them by a path relative to the project. The profile is saved (a profile the project
		/// keeps only in memory is changed in memory). The task, if given, shows the progress.
		/// </summary>
		internal void MakeStandalone(IBuildTask task, bool copyFiles, string bspSubdirectory, ProjectBase project)
		{
			var mcu = Target ?? throw new Exception("The device of the project could not be configured from its BSP");
			string bspDirectory = mcu.BSP?.Directory ?? throw new Exception("The project's device has no BSP directory");
			string projectDirectory = _Context?.ProjectDirectory ?? (project?.ProjectFilePath == null ? null : Path.GetDirectoryName(project.ProjectFilePath)) ?? throw new Exception("The project directory is not known");

			if (copyFiles)
			{
				if (string.IsNullOrWhiteSpace(bspSubdirectory))
					throw new Exception("Please specify the subdirectory for the BSP files");
				bspSubdirectory = bspSubdirectory.Trim().TrimEnd('\\', '/');
				string target = Path.Combine(projectDirectory, bspSubdirectory);
				task?.ReportTaskProgress("Copying " + bspDirectory + " to " + target);
				FileHelper.CopyDirectory(bspDirectory, target);
				_Profile.BSPSubdirectory = bspSubdirectory;
				_Profile.RelativeBSPPath = bspSubdirectory;
			}
			else
				_Profile.RelativeBSPPath = PathUtils.GetRelativePath(projectDirectory, bspDirectory, false);

			_Profile.InPlaceMCU = mcu.ExpandedMCU;
			_Profile.MCUDefinitionFile = null;
			_Subsystem.SaveProfile();
			task?.ReportTaskCompletion(true);
		}
	}
}
