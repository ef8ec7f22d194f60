/*
 * Runs the add-new-item command for a project location. It shows a template dialog and turns the
 * chosen location back into a project path. It then creates a target, or hands off to a callback,
 * depending on the type of the selected item's tag. GetUniqueItemName keeps a cached set of
 * existing target names for numbering suffixes. The explicit CommandHandlerBase members forward to
 * the virtual AddNewItem and QueryCanAdd, so subclasses can change which commands are handled.
 */
using System;
using System.Collections.Generic;
using System.IO;

using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;

class AddItemHandler : ProjectItemCallbacks<ProjectBase>, CommandHandlerBase, Decoration
{
	readonly FilePath _Location;
	/// <summary>
	/// Built lazily on the first GetUniqueItemName call and kept for the handler's lifetime, so
	/// targets added later are not seen by this instance.
	/// </summary>
	HashSet<string> _ExistingNames;

	public AddItemHandler(ProjectBase project, FilePath location) : base(project)
	{
		_Location = location;
	}

	public virtual object ExtraData
	{
		get
		{
			return null;
		}
	}

	public virtual void AddNewItem(CommandContext context, object command)
	{
		if (command is ResultCode code && code == ResultCode.AddNewItem)
		{
			// A null location path falls back to the project's CMake root.
			string location = _Location.Path ?? project.CMakeProjectRoot.Path;
			// Local projects show the display form of the path in the dialog; the ParseDisplayPath
			// call after the dialog converts the edited text back.
			if (project.RemoteHost == null)
				location = project.GetFilePath(location).DisplayPath;

			AddNewProjectItemWindow.RunResult result = AddNewProjectItemWindow.Run(project.GetNewItemTemplates(), location, this);
			string targetLocation = result.Location;
			if (project.RemoteHost == null)
				targetLocation = project.ParseDisplayPath(targetLocation);

			// A plain project template becomes a new target with a single source named
			// $$TARGETNAME$$.cpp, whose content comes from the template's file.
			if (result.Item.Tag is ProjectTemplateInfo template)
			{
				project.EditManager.AddLinkDependencies(project.GetFilePath(targetLocation), result.FinalName, template.Name,
					new CMakeEditManager.SourceArgument[] { new CMakeEditManager.SourceArgument { NameTemplate = "$$TARGETNAME$$.cpp", ContentTemplate = template.Path } },
					null, CMakeEditManager.RefreshOptions.Default);
				return;
			}

			CMakeTargetTemplate cmakeTemplate = result.Item.Tag as CMakeTargetTemplate;
			if (cmakeTemplate != null)
			{
				// Each template file is read from the template directory when the selection is
				// made, so a missing file throws here.
				Func<string, CMakeEditManager.SourceArgument> loadFile = name => new CMakeEditManager.SourceArgument
				{
					NameTemplate = name,
					ContentTemplate = File.ReadAllText(Path.Combine(cmakeTemplate.Directory, name))
				};

				project.EditManager.AddLinkDependencies(project.GetFilePath(targetLocation), result.FinalName, cmakeTemplate.CMakeStatementTemplate,
					cmakeTemplate.SourceFileTemplates?.ArraySelect(loadFile),
					cmakeTemplate.ExtraFileTemplates?.ArraySelect(loadFile),
					CMakeEditManager.RefreshOptions.Default);
				return;
			}

			// Any other kind of entry handles the whole result itself through its callback.
			if (result.Item.Tag is RunResultHandler handler)
			{
				handler.Callback(result);
				return;
			}

			throw new Exception("Invalid template selected");
		}
	}

	public override string GetUniqueItemName(string location, string baseName)
	{
		if (_ExistingNames == null)
		{
			// Target names are compared without regard to case.
			_ExistingNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (CMakeTargetItem target in project.Targets)
			{
				string name = PathHelper.NormalizeName(target.Label);
				_ExistingNames.Add(name);
				// A target called libfoo also reserves foo, so a new target cannot clash with the
				// library name CMake would derive.
				if (name.StartsWith("lib"))
					_ExistingNames.Add(name.Substring(3));
			}
		}

		if (!_ExistingNames.Contains(PathHelper.NormalizeName(baseName)))
			return baseName;

		// Tries baseName2 to baseName9999. For example, if foo and foo2 exist, this returns foo3.
		for (int i = 2; i < 10000; i++)
		{
			string candidate = baseName + i.ToString();
			if (!_ExistingNames.Contains(PathHelper.NormalizeName(candidate)))
				return candidate;
		}

		throw new Exception("Failed to compute a unique target name");
	}

	void CommandHandlerBase.HandleCommand(CommandContext context, object command) => AddNewItem(context, command);

	bool? CommandHandlerBase.QueryCommandState(object command) => QueryCanAdd(command);

	public virtual bool? QueryCanAdd(object command)
	{
		if (command is ResultCode code && code == ResultCode.AddNewItem)
			return true;
		// Null leaves the command to other handlers, whereas false would report it as disabled.
		return null;
	}
}
