using System;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF;

partial class ArduinoProject
{
	/// <summary>The sketch target of the loaded code model; throws while the project is still loading.</summary>
	BuildTargetNode SketchTarget => (o.RootNode as ProjectItemNode2)?.Item ?? throw new Exception("The Arduino project has not finished loading");

	/// <summary>
	/// Asks for a file name, creates the empty file in the sketch directory, adds it to the sketch
	/// (as WriteFolders does for any new file) and opens it.
	/// </summary>
	public void AddNewSourceFile()
	{
		var target = SketchTarget;
		string name = StringInputWindow.Run("Add a New Source File", "Please enter the name of the new file (.ino, .cpp, .c or .h):", "File name:", "");
		if (string.IsNullOrWhiteSpace(name))
			return;

		string directory = o.ProjectLocation.DisplayPath;
		string path = Path.Combine(directory, name.Trim());
		if (File.Exists(path))
			throw new Exception(path + " already exists");
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, "");

		WriteFolders(target, new[] { new DebugContext(directory, ItemSortOrder.c).GetChild(path) }, null, null);
		HostHelpers.AppServices.ProjectRegistry.OpenFile(path, -1, -1, ExportFlags.LikelyText);
	}

	/// <summary>
	/// Lets the user pick existing sketches and sources and adds them to the sketch; files outside
	/// the sketch directory are reported by WriteFolders and left out.
	/// </summary>
	public void AddExistingSourceFiles()
	{
		var target = SketchTarget;
		string directory = o.ProjectLocation.DisplayPath;
		var dlg = new Microsoft.Win32.OpenFileDialog
		{
			Title = "Add Existing Source Files",
			Filter = "Sketches and sources|*.ino;*.pde;*.cpp;*.cxx;*.c;*.h;*.hpp|All files|*.*",
			InitialDirectory = directory,
			Multiselect = true,
		};
		if (dlg.ShowDialog() != true)
			return;

		var root = new DebugContext(directory, ItemSortOrder.c);
		WriteFolders(target, dlg.FileNames.Select(f => root.GetChild(f)).ToArray(), null, null);
	}
}
