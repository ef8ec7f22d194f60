/*
 * Builds the GDB session launch options for a project, falling back to the IDE's startup project
 * when none is given. The launch settings decide the result: a main settings file that exists on
 * disk wins, then Android projects. A project not matching either throws with a message that says
 * whether the main file name was absent or the file is missing. Resolve passes its own copy of the
 * project, so its callers never see which project was chosen.
 */
using System;
using System.IO;
using VisualGDB;
using Project = EnvDTE.Project;

internal static class LaunchOptionsResolver
{
	public static GDBSessionLaunchOptions Resolve(AddInController controller, Project project = null, int setupIndex = -1)
	{
		return ResolveFromProject(controller, ref project, setupIndex);
	}

	public static GDBSessionLaunchOptions ResolveFromProject(AddInController controller, ref Project project, int setupIndex = -1)
	{
		// Because project is passed by ref, callers of ResolveFromProject get back the startup
		// project that was substituted for null.
		if (project == null)
			project = ProjectSettingsLocator.GetRequiredStartupProject(controller.HostDte);
		if (project == null)
			throw new Exception("Failed to determine the startup project");

		LaunchSettings settings = ProjectSettingsLocator.GetLaunchSettings(project, false, null);
		GDBSessionLaunchOptions options = null;

		// The order matters: an existing main file is used even for Android-typed settings. Only
		// otherwise do the Android type or an ".androidproj" extension (any letter case) give an
		// external Android project.
		if (!string.IsNullOrEmpty(settings.MainFileName) && File.Exists(settings.MainFileName))
			options = new GDBSessionLaunchOptions(LaunchConfigFactory.Create(controller.WrapProject(project, true), ProjectSettingsLoader.LoadSettings(LaunchSettings.GetMainSettingsFile(settings))))
			{
				MainSettingsFile = LaunchSettings.GetMainSettingsFile(settings)
			};
		else if (settings.Type == "Android")
			options = new GDBSessionLaunchOptions()
			{
				ExternalAndroidProjectFile = project.FullName
			};
		else if (project.FullName != null && StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(project.FullName), ".androidproj") == 0)
			options = new GDBSessionLaunchOptions()
			{
				ExternalAndroidProjectFile = project.FullName
			};
		else if (settings.MainFileName == null)
			throw new Exception(
				"Cannot find a VisualKernel-based project.\n" +
				" Please create a project with VisualKernel wizard and set it as a startup project.");
		else if (!File.Exists(settings.MainFileName))
			throw new Exception(settings.MainFileName + " does not exist!");
		else
			throw new Exception("Unexpected error while locating launch options");
		// The default setupIndex of -1 is stored unchanged.
		options.DebuggerSetupIndex = setupIndex;
		return options;
	}
}
