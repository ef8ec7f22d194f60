/*
 * Handles the "add new item" command for a project folder: it opens the add-item dialog and then
 * turns the chosen template into CMake edits, or passes the dialog result to a handler callback.
 * When BSPUserInterface is null, paths are resolved to full paths for the dialog and turned back
 * into project-relative paths afterwards. It also produces unique target names by checking a
 * lazily built, case-insensitive set of the names of known libraries and executables.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;

internal class AddProjectItemBase : PackageItem<ProjectBase>, CommandHandlerBase, IProvidesCommandsForProjectItem
{
	public AddProjectItemBase(ProjectBase manager, FilePath targetFolder) : base(manager)
	{
		m_Folder = targetFolder;
	}

	public virtual object DefaultTag => null;

	/// <summary>
	/// Acts only on ContextCommand.AddNewItem; any other source item returns without doing
	/// anything.
	/// </summary>
	public virtual void ExecuteAction(CommandContext pipe, object sourceItem)
	{
		if (sourceItem is ContextCommand)
		{
			var cmd = (ContextCommand)sourceItem;
			if (cmd == ContextCommand.AddNewItem)
			{
				// A folder without a local path falls back to the project root, so the dialog
				// always gets a starting location.
				var targetFolder = m_Folder.LocalPath ?? engine.ProjectRoot.LocalPath;
				if (engine.BSPUserInterface == null)
					targetFolder = ((IPathResolver)engine).ResolvePath(targetFolder).FullPath;
				var result = AddNewProjectItemWindow.Run(engine.MainWindow(), targetFolder, this);
				var confirmedLocation = result.Location;
				// Mirrors the resolution done before the dialog, so the edit manager receives a
				// project-relative location.
				if (engine.BSPUserInterface == null)
					confirmedLocation = engine.GetRelativeProjectPath(confirmedLocation);
				var tag = result.Item.Tag;
				// A simple target template has one source file; its "$$TARGETNAME$$.cpp"
				// placeholder in the statement template is replaced with the template's source
				// text.
				if (tag is SimpleTargetTemplate b3)
				{
					engine.EditManager.AddTargetDependency(((IPathResolver)engine).ResolvePath(confirmedLocation), result.FinalName, b3.StatementTemplate,
						new CMakeEditManager.TemplateSubstitution[] {new CMakeEditManager.TemplateSubstitution()
							{
								OldString = "$$TARGETNAME$$.cpp",
								NewString = b3.SourceText
							} }, null, CMakeEditManager.TemplateExpansionMode.Default);

					return;
				}

				if (tag is CMakeTargetTemplate cmakeTargetTemplate)
				{
					// Maps a template file name to a substitution whose old string is that name
					// and whose new string is the file's contents, read from the template
					// directory.
					Func<string, CMakeEditManager.TemplateSubstitution> loadTemplate =
						a => new CMakeEditManager.TemplateSubstitution() { OldString = a, NewString = System.IO.File.ReadAllText(System.IO.Path.Combine(cmakeTargetTemplate.Directory, a)) };
					// The files are read here, before any edit, so a missing template file throws
					// before the project is changed; a null list stays null.
					var sources = cmakeTargetTemplate.SourceFileTemplates == null ? null : DataExtensions.ArraySelect(cmakeTargetTemplate.SourceFileTemplates, loadTemplate);
					var extraFiles = cmakeTargetTemplate.ExtraFileTemplates == null ? null : DataExtensions.ArraySelect(cmakeTargetTemplate.ExtraFileTemplates, loadTemplate);
					engine.EditManager.AddTargetDependency(((IPathResolver)engine).ResolvePath(confirmedLocation), result.FinalName, cmakeTargetTemplate.CMakeStatementTemplate, sources, extraFiles, CMakeEditManager.TemplateExpansionMode.Default);
					return;
				}

				if (tag is TemplateAction action)
				{
					action.Handler(result);
					return;
				}

				// A tag of any other type is treated as an error.
				throw new Exception("Invalid template selected");
			}
		}
	}

	/// <summary>
	/// Returns true only for AddNewItem and null for everything else; subclasses override this to
	/// add their own commands.
	/// </summary>
	public virtual bool? GetCheckedState(object sourceItem)
	{
		if (sourceItem is ContextCommand)
		{
			var cmd = (ContextCommand)sourceItem;
			if (cmd == ContextCommand.AddNewItem)
				return true;
		}

		return null;
	}

	public override string GetUniqueItemName(string requestedFolder, string requestedName)
	{
		// The name set is built on the first call only and then reused, so targets added later are
		// not seen by this instance.
		if (m_KnownTargetNames == null)
		{
			m_KnownTargetNames = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			foreach (ProjectItem target in engine.KnownLibrariesAndExecutables)
			{
				var EffectiveLib = PathNames.GetOutputFileNameWithoutExtension(target.Name);
				m_KnownTargetNames.Add(EffectiveLib);
				// Prefixed names are stored both ways, e.g. "libfoo" adds "libfoo" and "foo", so
				// requesting "foo" counts as taken.
				if (EffectiveLib.StartsWith("lib"))
					m_KnownTargetNames.Add(EffectiveLib.Substring(3));
			}
		}

		if (!m_KnownTargetNames.Contains(PathNames.GetOutputFileNameWithoutExtension(requestedName)))
			return requestedName;

		// Numbers are appended starting at 2, e.g. with "app" taken it tries "app2", "app3" and so
		// on up to "app9999" before giving up.
		for (int i = 2; i < 10000; i++)
		{
			var result = requestedName + i.ToString();
			if (!m_KnownTargetNames.Contains(PathNames.GetOutputFileNameWithoutExtension(result)))
				return result;
		}

		throw new Exception("Failed to compute a unique target name");
	}

	private readonly FilePath m_Folder;
	private HashSet<string> m_KnownTargetNames;
}
