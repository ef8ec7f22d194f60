using System;
using System.IO;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	/// <summary>
	/// Checks that a board can be built for before a project is made for it: builds an empty
	/// sketch for the board (its fully qualified board name) in a temporary folder, asking the
	/// Arduino builder for the code model, and reads that model (the core, libraries and build
	/// properties of the board).
	/// </summary>
	internal static class ArduinoCodeModelFactory
	{
		/// <summary>
		/// The code model of an empty sketch built for the board; null when the build fails (the
		/// progress window has shown the builder's errors then) or is cancelled.
		/// </summary>
		public static ArduinoCodeModel TryLoadFQNs(string fqbn)
		{
			string tempDir = Path.Combine(Path.GetTempPath(), "ArduinoBoardTest-" + Guid.NewGuid().ToString("N"));
			try
			{
				string sketchDir = Path.Combine(tempDir, "BoardTest");
				Directory.CreateDirectory(sketchDir);
				string sketch = Path.Combine(sketchDir, "BoardTest.ino");
				File.WriteAllText(sketch, "void setup()\r\n{\r\n}\r\n\r\nvoid loop()\r\n{\r\n}\r\n");
				string buildDir = Path.Combine(tempDir, "build");
				Directory.CreateDirectory(buildDir);
				string codeModelFile = Path.Combine(tempDir, "CodeModel.json");

				var command = ArduinoBuildSubsystem.CreateCompileCommand(sketch, buildDir, codeModelFile, fqbn);
				ProcessTaskRunner.RunCommandWithProgress(command, "Testing the " + fqbn + " board", "Failed to build an empty sketch for " + fqbn);
				if (!File.Exists(codeModelFile))
					return null;
				return (ArduinoCodeModel)JsonDeserializer.ReadValue(typeof(ArduinoCodeModel), JsonParser.Parse(File.ReadAllText(codeModelFile)), false);
			}
			catch (OperationCanceledException)
			{
				return null;
			}
			catch (Exception ex)
			{
				Logger.ErrorLog.LogException(ex, "Failed to test the Arduino board " + fqbn);
				return null;
			}
			finally
			{
				try
				{
					if (Directory.Exists(tempDir))
						Directory.Delete(tempDir, true);
				}
				catch
				{
				}
			}
		}
	}
}
