using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GalleRio;
using MeldeTia.Tools;
using VisualGDB.TestEngine;

/// <summary>
/// Copies the files of a sample into a new project: $$NAME$$ references in file names and text
/// files are expanded (the sample's parameters win over the build variables), C files become
/// C++ files unless that is turned off, and every copied file is added to the project (headers
/// to the header folder). With a test platform, its include and initialization lines are then
/// put into the sample's main file.
/// </summary>
internal class SampleFileCopier
{
	readonly Dictionary<string, string> _Variables;
	readonly Dictionary<string, string> _Parameters;
	readonly Dictionary<string, bool> _BinaryFiles;
	readonly Dictionary<string, bool> _IgnoredFiles;
	readonly string _SourceDirectory;
	readonly string _ProjectDirectory;
	readonly List<string> _CopiedSources = new List<string>();

	static readonly Regex MainFunction = new Regex(@"\b(?:int|void)\s+main\s*\([^)]*\)\s*\{");

	/// <summary>C files keep their extension.</summary>
	public bool KeepCExtension;
	/// <summary>The sample asks for its C files to stay C files.</summary>
	public bool DoNotUpgradeCToCpp;
	/// <summary>Files are copied as they are: no renaming, no expansion.</summary>
	public bool CopyAllFilesAsIs;
	/// <summary>The test platform whose lines InjectIntoMainFile puts into the main file; null for none.</summary>
	public TestFrameworkDefinition.TestPlatform Platform;

	/// <summary>
	/// binaryFiles and ignoredFiles are keyed by full path in the sample directory; binary files
	/// are copied without expansion, ignored ones not at all.
	/// </summary>
	public SampleFileCopier(Dictionary<string, string> variables, Dictionary<string, string> parameters, Dictionary<string, bool> binaryFiles, Dictionary<string, bool> ignoredFiles, string sourceDirectory, string projectDirectory)
	{
		_Variables = variables ?? new Dictionary<string, string>();
		_Parameters = parameters;
		_BinaryFiles = binaryFiles ?? new Dictionary<string, bool>();
		_IgnoredFiles = ignoredFiles ?? new Dictionary<string, bool>();
		_SourceDirectory = sourceDirectory;
		_ProjectDirectory = projectDirectory;
	}

	string Expand(string text) => CopyAllFilesAsIs ? text : VariableHelper.ExpandVariables(text, _Variables, _Parameters);

	/// <summary>
	/// Copies the files of relativeDirectory (relative to the sample and to the project; "" for
	/// the top) and of its subdirectories, which become subfolders of the given folders.
	/// </summary>
	public void CopyFiles(SourceAndHeaderFolders folders, string relativeDirectory)
	{
		string source = Path.Combine(_SourceDirectory, relativeDirectory ?? "");
		string target = Path.Combine(_ProjectDirectory, relativeDirectory ?? "");
		if (!Directory.Exists(source))
			throw new DirectoryNotFoundException("Missing sample directory: " + source);
		Directory.CreateDirectory(target);

		foreach (var file in Directory.GetFiles(source).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
		{
			if (_IgnoredFiles.ContainsKey(file))
				continue;

			string name = Expand(Path.GetFileName(file));
			bool isC = string.Equals(Path.GetExtension(name), ".c", StringComparison.OrdinalIgnoreCase);
			if (isC && !KeepCExtension && !DoNotUpgradeCToCpp && !CopyAllFilesAsIs)
				name = Path.ChangeExtension(name, ".cpp");

			string targetFile = Path.Combine(target, name);
			if (CopyAllFilesAsIs || _BinaryFiles.ContainsKey(file))
				File.Copy(file, targetFile, true);
			else
				File.WriteAllText(targetFile, Expand(File.ReadAllText(file)));

			string relativePath = PathUtils.GetRelativePath(_ProjectDirectory, targetFile, false);
			if (ProjectBase.IsHeaderFile(targetFile))
				folders.Headers.AddFile(relativePath, null, false);
			else
			{
				folders.Sources.AddFile(relativePath, null, false);
				if (ProjectBase.IsSourceFile(targetFile))
					_CopiedSources.Add(targetFile);
			}
		}

		foreach (var dir in Directory.GetDirectories(source).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
		{
			if (_IgnoredFiles.ContainsKey(dir))
				continue;
			string name = Path.GetFileName(dir);
			CopyFiles(folders.MakeSubfolders(name), Path.Combine(relativeDirectory ?? "", name));
		}
	}

	/// <summary>
	/// Puts the test platform's include lines at the top of the copied file that defines main()
	/// and its initialization lines at the start of main(). Throws when no copied file defines
	/// main().
	/// </summary>
	public void InjectIntoMainFile()
	{
		if (Platform == null)
			return;
		foreach (var file in _CopiedSources)
		{
			string text = File.ReadAllText(file);
			var match = MainFunction.Match(text);
			if (!match.Success)
				continue;

			string newLine = text.Contains("\r\n") ? "\r\n" : "\n";
			string init = string.Concat((Platform.InitializationLines ?? new string[0]).Select(l => newLine + "\t" + Expand(l)));
			text = text.Insert(match.Index + match.Length, init);
			string includes = string.Concat((Platform.IncludeLines ?? new string[0]).Select(l => Expand(l) + newLine));
			File.WriteAllText(file, includes + text);
			return;
		}
		throw new Exception("None of the sample files defines main(), so the test framework cannot be initialized");
	}
}
