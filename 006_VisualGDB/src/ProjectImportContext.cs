using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using BSPEngine;
using Registry = Microsoft.Win32.Registry;

/// <summary>
/// What a third-party project importer gets from the add-in while it imports or reconfigures a
/// project: message boxes, the log, Makefile-style variable expansion, temporary files and the
/// locations of the outside tools it runs.
/// </summary>
internal class ProjectImportContext : IProjectImportService
{
	/// <summary>Where the located reconfiguration tools are remembered, one value per tool ID.</summary>
	public const string ToolLocationsKey = "SOFTWARE\\Dravidor\\VisualGDB\\ProjectImporters\\Tools";

	public ProjectImportContext(ProjectImporterInvocationContext context, IBasicLoggingService logger)
	{
		Context = context;
		// Without a logger of its own the importer writes to the add-in's log.
		Logger = logger ?? new RemoteContext.LogService();
	}

	public IBasicGUIService GUI { get; } = new RemoteContext.DialogService();

	public IBasicLoggingService Logger { get; }

	public ProjectImporterInvocationContext Context { get; }

	public IVariableExpander CreateVariableExpander(Dictionary<string, string> dictionary, VariableExpansionSyntax syntax)
	{
		return new MakefileVariableExpander(dictionary);
	}

	public string GetTemporaryFileName() => Path.GetTempFileName();

	/// <summary>
	/// The remembered location of the tool when it still exists; otherwise the user is asked to
	/// locate it, and the answer is remembered. Null when the user cancels.
	/// </summary>
	public string LocateTool(ProjectReconfigurationTool tool)
	{
		if (string.IsNullOrEmpty(tool.ID))
			throw new ArgumentException("The tool has no ID");

		using (var key = Registry.CurrentUser.CreateSubKey(ToolLocationsKey))
		{
			string known = key?.GetValue(tool.ID) as string;
			if (!string.IsNullOrEmpty(known) && File.Exists(known))
				return known;

			string path = HostHelpers.InvokeWithResult(() =>
			{
				using (var dlg = new OpenFileDialog { Title = "Locate " + (tool.UserFriendlyName ?? tool.ID), Filter = "Executable files|*.exe;*.bat;*.cmd|All files|*.*" })
					return dlg.ShowDialog() == DialogResult.OK ? dlg.FileName : null;
			});

			if (path != null)
				key?.SetValue(tool.ID, path);
			return path;
		}
	}

	/// <summary>
	/// Replaces $(NAME) references with the dictionary's values; names it does not hold are left as
	/// they are.
	/// </summary>
	class MakefileVariableExpander : IVariableExpander
	{
		static readonly Regex VariableReference = new Regex(@"\$\(([^)]+)\)");
		readonly Dictionary<string, string> _Variables;

		public MakefileVariableExpander(Dictionary<string, string> variables)
		{
			_Variables = variables ?? new Dictionary<string, string>();
		}

		public string ExpandVariables(string str)
		{
			if (str == null)
				return null;
			return VariableReference.Replace(str, m => _Variables.TryGetValue(m.Groups[1].Value, out var value) && value != null ? value : m.Value);
		}
	}
}
