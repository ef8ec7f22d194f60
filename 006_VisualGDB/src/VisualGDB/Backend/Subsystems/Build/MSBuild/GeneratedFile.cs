using System;
using System.IO;
using System.Text;

namespace VisualGDB.Backend.Subsystems.Build.MSBuild
{
	/// <summary>
	/// A file generated for a toolchain's MSBuild integration (toolchain.props, the IntelliSense
	/// props, the property page): its name and text.
	/// </summary>
	public class GeneratedFile
	{
		public string FileName;
		public string Contents;

		/// <summary>
		/// Writes the file into <paramref name="directory"/> (creating it). A file that already has
		/// the same text is left alone, so its time stamp does not make MSBuild rebuild anything.
		/// </summary>
		public void SaveTo(string directory)
		{
			if (string.IsNullOrEmpty(directory))
				throw new ArgumentException("No directory given for " + FileName);
			Directory.CreateDirectory(directory);
			string path = Path.Combine(directory, FileName);
			string text = Contents ?? "";
			if (File.Exists(path) && File.ReadAllText(path) == text)
				return;
			File.WriteAllText(path, text, new UTF8Encoding(true));
		}

		public override string ToString() => FileName;
	}
}
