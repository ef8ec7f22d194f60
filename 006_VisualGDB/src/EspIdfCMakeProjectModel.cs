using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;

/// <summary>
/// The model of an ESP-IDF CMake project as its subsystem reads it after CMake has run: the
/// project, build and ESP-IDF directories, the sdkconfig file and its values, the project
/// description and flasher arguments CMake wrote, and the targets sorted into the application,
/// the main component, the SDK's components, the project's other components, the other targets
/// and the SPIFFS images.
/// </summary>
internal class EspIdfCMakeProjectModel
{
	/// <summary>
	/// A group of targets, each listed once, in the order they were found.
	/// </summary>
	public class TargetGroup
	{
		public readonly List<ProjectModel.BuildTarget> Items = new List<ProjectModel.BuildTarget>();

		/// <summary>The file patterns the group's sources are filtered by; null for none.</summary>
		public string[] Filter;

		public void Add(ProjectModel.BuildTarget target)
		{
			if (target != null && !Items.Contains(target))
				Items.Add(target);
		}
	}

	public string ProjectDirectory;
	public string BuildDirectory;
	/// <summary>The ESP-IDF checkout the project builds with (IDF_PATH).</summary>
	public string EspIDFPath;
	/// <summary>The full path of the project's sdkconfig file.</summary>
	public string SDKConfigFile;
	/// <summary>The values of sdkconfig; null when it could not be read.</summary>
	public KConfigWithValues SDKConfig;
	public ESPIDFProjectDescription ProjectDescription;
	public EspIdfCMakeSubsystem.ESPIDFFlasherArgs FlasherArgs;

	/// <summary>The application (the EXECUTABLE target).</summary>
	public ProjectModel.BuildTarget MainTarget;
	/// <summary>The project's main component.</summary>
	public ProjectModel.BuildTarget MainComponent;

	public readonly TargetGroup IdfComponents = new TargetGroup();
	public readonly TargetGroup CustomComponents = new TargetGroup();
	public readonly TargetGroup OtherTargets = new TargetGroup();

	/// <summary>The SPIFFS images, by name, with their build and flash targets.</summary>
	public readonly Dictionary<string, ProjectSelection> SpiffsImages = new Dictionary<string, ProjectSelection>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>Every component: the main one, the project's others and the SDK's.</summary>
	public IEnumerable<ProjectModel.BuildTarget> Components
	{
		get
		{
			if (MainComponent != null)
				yield return MainComponent;
			foreach (var t in CustomComponents.Items)
				yield return t;
			foreach (var t in IdfComponents.Items)
				yield return t;
		}
	}

	/// <summary>The tree node of the project's sdkconfig file; null when the model names none.</summary>
	public SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode SDKConfigLocation => MakeFileNode(SDKConfigFile ?? ProjectDescription?.config_file, false);

	/// <summary>The tree node of the sdkconfig.defaults file CMake read; null when there is none on disk.</summary>
	public SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode SDKConfigDefaults => MakeFileNode(ProjectDescription?.config_defaults ?? (ProjectDirectory == null ? null : Path.Combine(ProjectDirectory, "sdkconfig.defaults")), true);

	/// <summary>
	/// The tree node of the main component's linker fragment file (the first *.lf file in its
	/// directory); null when it has none.
	/// </summary>
	public SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode FragmentFile
	{
		get
		{
			string dir = SystemSpecificMainDirectory;
			if (dir == null || !Directory.Exists(dir))
				return null;
			return MakeFileNode(Directory.GetFiles(dir, "*.lf").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault(), true);
		}
	}

	static SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode MakeFileNode(string path, bool onlyIfExists)
	{
		if (string.IsNullOrEmpty(path) || (onlyIfExists && !File.Exists(path)))
			return null;
		return new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode(new ChildItemNode(null, path.Replace('\\', '/')), null);
	}

	/// <summary>The main component's directory in this system's path form; null when unknown.</summary>
	public string SystemSpecificMainDirectory
	{
		get
		{
			string dir = MainComponent?.SourceDirectory;
			return dir == null ? null : Path.GetFullPath(dir);
		}
	}
}
