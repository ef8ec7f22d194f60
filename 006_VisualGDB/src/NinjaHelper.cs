using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.Backend;
using ZalmeZa.Commands;

/// <summary>
/// What a CMake build with the Ninja generator needs from Ninja itself: the object target that
/// compiles one source (for building a single file), the compiler command of such a target, and
/// the files the last build read, from Ninja's binary dependency log (.ninja_deps).
/// </summary>
internal static class NinjaHelper
{
	/// <summary>
	/// The target that compiles the source: the object file among the outputs that
	/// "ninja -t query" lists for it, relative to the build directory.
	/// </summary>
	public static string ResolveSingleFileBuildTargetName(TargetController host, CommandLineAction makeAction, string sourceFile, string buildDirectory, OutputLineHandler2 output)
	{
		if (host == null)
			throw new ArgumentNullException(nameof(host));
		string source = sourceFile.Replace('\\', '/');
		var lines = host.ExecuteLines(makeAction.Command, "-t query " + MeldeTia.Tools.PathUtils.Quote(source), makeAction.WorkingDirectory ?? buildDirectory, makeAction.Environment, -1, true);
		if (lines == null)
			throw new Exception("Failed to query Ninja for the targets built from " + sourceFile);

		bool inOutputs = false;
		foreach (var rawLine in lines)
		{
			string line = rawLine.Trim();
			if (line == "outputs:")
			{
				inOutputs = true;
				continue;
			}
			if (line.StartsWith("input:") || line.EndsWith(":"))
			{
				inOutputs = false;
				continue;
			}
			if (inOutputs && (line.EndsWith(".o", StringComparison.InvariantCultureIgnoreCase) || line.EndsWith(".obj", StringComparison.InvariantCultureIgnoreCase)))
				return line;
		}

		output?.Invoke("Ninja lists no object file built from " + sourceFile, OutputLineType.Warning);
		throw new Exception("Could not find the build target for " + sourceFile + ". Make sure the file is a part of a target.");
	}

	/// <summary>The command line Ninja runs to build the target alone ("ninja -t commands -s").</summary>
	public static string GetSingleFileBuildActionCommandLine(TargetController host, CommandLineAction baseCommand, string targetName, OutputLineHandler2 output)
	{
		var lines = host.ExecuteLines(baseCommand.Command, "-t commands -s " + MeldeTia.Tools.PathUtils.Quote(targetName), baseCommand.WorkingDirectory, baseCommand.Environment, -1, true);
		string command = lines?.LastOrDefault(l => !string.IsNullOrWhiteSpace(l));
		if (command == null)
			throw new Exception("Ninja reported no command for " + targetName);
		output?.Invoke(command, OutputLineType.Raw);
		return command;
	}

	const string DepsSignature = "# ninjadeps\n";

	/// <summary>
	/// Adds every file that the dependency log names as an input of a built target to the
	/// database (with its time on disk). The log is a signature, a version (3 or 4) and records:
	/// path records (the path, padded to 4 bytes, and its id check) and dependency records (the
	/// output id, its time stamp and the input ids), told apart by the top bit of their size.
	/// </summary>
	public static void IncorporateBinaryNinjaDependencyFileIntoDb(FileDependencyDatabase builder, string depFile)
	{
		var paths = new List<string>();
		var inputs = new HashSet<int>();
		using (var reader = new BinaryReader(File.OpenRead(depFile)))
		{
			var signature = Encoding.ASCII.GetString(reader.ReadBytes(DepsSignature.Length));
			if (signature != DepsSignature)
				throw new Exception(depFile + " is not a Ninja dependency log");
			int version = reader.ReadInt32();
			if (version != 3 && version != 4)
				throw new Exception("Unsupported Ninja dependency log version " + version + " in " + depFile);

			var stream = reader.BaseStream;
			while (stream.Position + 4 <= stream.Length)
			{
				uint header = reader.ReadUInt32();
				bool isDeps = (header & 0x80000000u) != 0;
				int size = (int)(header & 0x7FFFFFFFu);
				if (stream.Position + size > stream.Length)
					break;
				if (isDeps)
				{
					int timestampSize = version >= 4 ? 8 : 4;
					reader.ReadInt32();
					reader.ReadBytes(timestampSize);
					int count = (size - 4 - timestampSize) / 4;
					for (int i = 0; i < count; i++)
						inputs.Add(reader.ReadInt32());
				}
				else
				{
					var bytes = reader.ReadBytes(size - 4);
					reader.ReadInt32();
					int length = bytes.Length;
					while (length > 0 && bytes[length - 1] == 0)
						length--;
					paths.Add(Encoding.UTF8.GetString(bytes, 0, length));
				}
			}
		}

		string baseDirectory = Path.GetDirectoryName(Path.GetFullPath(depFile));
		foreach (int id in inputs.OrderBy(i => i))
		{
			if (id < 0 || id >= paths.Count)
				continue;
			string path = paths[id];
			if (!Path.IsPathRooted(path))
				path = Path.GetFullPath(Path.Combine(baseDirectory, path));
			builder.AddFileRecord(path, true, null);
		}
	}
}
