using System.IO;

namespace VisualGDB.Backend.Subsystems.Build.MSBuild
{
	/// <summary>
	/// A file generated for MSBuild (a toolchain .props file, a property page, the IntelliSense
	/// settings): its name and contents, saved into a directory on demand.
	/// </summary>
	public class GeneratedFile
	{
		public string FileName;
		public string Contents;

		public void SaveTo(string directory)
		{
			Directory.CreateDirectory(directory);
			File.WriteAllText(Path.Combine(directory, FileName), Contents);
		}
	}
}
