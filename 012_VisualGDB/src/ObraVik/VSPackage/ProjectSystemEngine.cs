// The project-system side of the project factories: a project file is opened as one of the
// project classes (KernelProject, CMakeProject and its kinds), which build the tree the hierarchy
// shows and load it; the project object itself is what the hierarchy asks (HierarchyItemInfo).
using System;
using System.IO;
using VisualGDB;

namespace ObraVik.VSPackage
{
	/// <summary>Opens a kernel project (.vkrnlproj/.vkrnlrelease) through the kernel project service.</summary>
	internal static class KernelProjectLoader
	{
		/// <summary>Opens the kernel module project in the file and starts loading it.</summary>
		public static HierarchyItemInfo Load(KernelProjectService service, string projectFile)
		{
			if (service == null)
				throw new ArgumentNullException(nameof(service));
			if (!File.Exists(projectFile))
				throw new FileNotFoundException("The project file does not exist", projectFile);
			var project = KernelProject.Create(service.Icons, projectFile) as KernelProject
				?? throw new NotSupportedException("Cannot open " + projectFile + " as a project tree: kernel release projects are not shown as projects of their own");
			project.OnLoaded();
			return project;
		}
	}

	/// <summary>Loads the project tree saved for a CMake project by an earlier session.</summary>
	internal static class ProjectInfoLoader
	{
		/// <summary>The saved tree of the project, or null when none can be read (always: no saved tree format is known, so the tree is built from the settings).</summary>
		public static HierarchyItemInfo TryLoad(CMakeProjectService service, VisualGDBProjectSettings2 settings)
		{
			if (service == null)
				throw new ArgumentNullException(nameof(service));
			return null;
		}
	}

	/// <summary>Builds the project tree of a CMake project from its settings.</summary>
	internal static class ProjectInfoBuilder
	{
		/// <summary>Opens the CMake project (an Android or ESP-IDF one as such) and starts loading its code model.</summary>
		public static HierarchyItemInfo Build(CMakeProjectService service, VisualGDBProjectSettings2 settings)
		{
			if (service == null)
				throw new ArgumentNullException(nameof(service));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));
			var project = (CMakeProject)CMakeProject.CreateProject(service.Icons, settings);
			project.ProjectStateChanged += (sender, error) => project.NotifyLoadStatusChanged();
			project.OnLoaded();
			return project;
		}
	}
}
