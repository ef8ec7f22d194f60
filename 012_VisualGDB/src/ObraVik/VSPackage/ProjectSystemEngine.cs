// Stand-in for the project-system engine that turns a project file into the tree a project
// hierarchy shows (the HierarchyItemInfo with its root item, icons, configurations and load
// status). That engine is not in this tree; this stand-in reads the file as far as it can be
// checked and then refuses to load it, with a message saying so. (It sits here, not in stubs/, because
// it uses types of this part that are not in the build yet.)
using System;
using System.IO;
using VisualGDB;

namespace ObraVik.VSPackage
{
	/// <summary>Opens a kernel project (.vkrnlproj/.vkrnlrelease) through the kernel project service.</summary>
	internal static class KernelProjectLoader
	{
		/// <summary>Checks that the project file exists, then refuses: the project-system engine is not available.</summary>
		public static HierarchyItemInfo Load(KernelProjectService service, string projectFile)
		{
			if (service == null)
				throw new ArgumentNullException(nameof(service));
			if (!File.Exists(projectFile))
				throw new FileNotFoundException("The project file does not exist", projectFile);
			throw new Exception("Cannot open " + projectFile + ": the kernel project system is not available in this build.");
		}
	}

	/// <summary>Loads the project tree saved for a CMake project by an earlier session.</summary>
	internal static class ProjectInfoLoader
	{
		/// <summary>The saved tree of the project, or null when none can be read (always, in this stand-in: no saved tree format is known).</summary>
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
		/// <summary>Refuses: building the tree needs the project-system engine, which is not available.</summary>
		public static HierarchyItemInfo Build(CMakeProjectService service, VisualGDBProjectSettings2 settings)
		{
			if (service == null)
				throw new ArgumentNullException(nameof(service));
			if (settings == null)
				throw new ArgumentNullException(nameof(settings));
			throw new Exception("Cannot open the CMake project: the CMake project system is not available in this build.");
		}
	}
}
