/*
 * Provides Visual Studio menu commands. A combo pair sets and lists known IntelliSense folders, an
 * extra command reparses the solution, and a dynamic menu item expands into one entry per item of
 * an ItemSource. Static helpers classify projects from their settings. The command sets take their
 * enabled and visible states from their host and refresh them on its change events.
 * ProjectTypeDetector combines the file extension, the solution platform and the loaded settings
 * subsystem to pick an AndroidProjectKind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using MeldeTia.Tools;
using VisualGDB;

class MenuCommandSet
{
	private readonly ToolWindowHost _Manager;
	/// <summary>
	/// The primary command exchanges the current folder value; the secondary one supplies the list
	/// of choices.
	/// </summary>
	protected OleMenuCommand primaryCommand, secondaryCommand;
	/// <summary>
	/// Maps each display name in the list back to the object it came from, so a picked entry stores
	/// the original value rather than its text.
	/// </summary>
	Dictionary<string, object> _DisplayNameToOriginalValue = new Dictionary<string, object>();

	public MenuCommandSet(ToolWindowHost manager, CommandSetId addKnownFolderCmdID, CommandSetId autodetectSourceFoldersCmdID)
	{
		_Manager = manager;
		primaryCommand = new OleMenuCommand(_AddKnownFolder, new CommandID(typeof(CommandSetId).GUID, (int)addKnownFolderCmdID)) { ParametersDescription = "$" };
		secondaryCommand = new OleMenuCommand(_OnQueryAddSourceFolders, new CommandID(typeof(CommandSetId).GUID, (int)autodetectSourceFoldersCmdID));

		_UpdateStatus();

		_Manager.IntellisenseSourceFoldersChanged += _OnIntellisenseSourceFoldersChanged;
	}

	private void _UpdateStatus()
	{
		var mode = _Manager.Intellisense_Mode;

		// Example: Hidden leaves the command invisible and disabled; any other state that is not
		// Enabled leaves it visible but disabled.
		primaryCommand.Enabled = mode == CommandState.Enabled;
		primaryCommand.Visible = mode != CommandState.Hidden;
	}

	void _AddKnownFolder(object sender, EventArgs e)
	{
		var args = (e as OleMenuCmdEventArgs);

		if (args != null)
		{
			// A non-null InValue is a value to store. Otherwise a non-zero OutValue asks for the
			// current value, which is written as a native VARIANT string.
			if (args.InValue != null)
			{
				object original = _DisplayNameToOriginalValue.GetOrDefault(args.InValue.ToString());

				// Text not found in the map, such as typed input, is stored as given.
				_Manager.IntellisenseKnownFolder = original ?? args.InValue;
			}
			else if (args.OutValue != IntPtr.Zero)
			{
				object folder = _Manager.IntellisenseKnownFolder;

				if (folder != null)
					Marshal.GetNativeVariantForObject(folder.ToString(), args.OutValue);
			}
		}
	}

	private string[] PopulateKnownIntellisenseFolders()
	{
		var values = _Manager.IntellisenseKnownFolders ?? new object[0];

		// Rebuilt on each list query, so names from earlier lists are forgotten.
		_DisplayNameToOriginalValue.Clear();

		var names = new string[values.Length];
		for (int i = 0; i < values.Length; i++)
		{
			names[i] = values[i].ToString();
			// Duplicate display names get a numeric suffix starting at 2: three folders shown as
			// "src" become "src", "src (#2)" and "src (#3)".
			if (_DisplayNameToOriginalValue.ContainsKey(names[i]))
			{
				for (int j = 2; j < 1000; j++)
				{
					string nameWithIndex = string.Format("{0} (#{1})", names[i], j);
					if (!_DisplayNameToOriginalValue.ContainsKey(nameWithIndex))
					{
						names[i] = nameWithIndex;
						break;
					}
				}
			}

			_DisplayNameToOriginalValue[names[i]] = values[i];
		}

		return names;
	}

	void _OnQueryAddSourceFolders(object sender, EventArgs e)
	{
		var args = (e as OleMenuCmdEventArgs);

		if (args != null && args.OutValue != IntPtr.Zero)
		{
			var folders = PopulateKnownIntellisenseFolders();

			Marshal.GetNativeVariantForObject(folders, args.OutValue);
		}
	}

	public virtual MenuCommand[] Commands => new MenuCommand[] { primaryCommand, secondaryCommand };

	private void _OnIntellisenseSourceFoldersChanged(object sender, EventArgs e)
	{
		_UpdateStatus();
	}
}

class ActionMenuCommandSet : MenuCommandSet
{
	private readonly MenuCommand _ReparseCommand;
	private readonly CommandAction _CppPackage;

	public ActionMenuCommandSet(CommandAction vgdbCppPackage, CommandSetId addKnownFolderCmdID, CommandSetId autodetectSourceFoldersCmdID, CommandSetId reparseCommandId) : base(vgdbCppPackage, addKnownFolderCmdID, autodetectSourceFoldersCmdID)
	{
		_CppPackage = vgdbCppPackage;
		_ReparseCommand = new MenuCommand(_OnReparse, new CommandID(typeof(CommandSetId).GUID, (int)reparseCommandId));
		// The base constructor runs only its own private _UpdateStatus, before _ReparseCommand
		// exists. This class therefore updates the reparse command separately once it is created.
		_UpdateStatus();

		_CppPackage.IsReparsingChanged += _OnReparseChanged;
	}

	private void _UpdateStatus()
	{
		var mode = _CppPackage.ReparseMode;

		_ReparseCommand.Enabled = mode == CommandState.Enabled;
		_ReparseCommand.Visible = mode != CommandState.Hidden;
	}

	private void _OnReparse(object sender, EventArgs e)
	{
		try
		{
			// Errors from reparsing are shown to the user instead of escaping the command handler.
			_CppPackage.ReparseSolution();
		}
		catch (Exception ex)
		{
			ErrorReporter2.ShowError(ex);
		}
	}

	/// <summary>
	/// Appends the reparse command to the base pair, giving three commands.
	/// </summary>
	public override MenuCommand[] Commands => base.Commands.AppendSlow(_ReparseCommand).ToArray();

	private void _OnReparseChanged(object sender, EventArgs e)
	{
		_UpdateStatus();
	}
}

class DynamicMenuItem : OleMenuCommand
{
	private readonly ItemSource _Source;
	/// <summary>
	/// _First is the lowest command id and _Count the size of its enum range, so ids _First through
	/// _First + _Count - 1 belong to this item.
	/// </summary>
	private readonly int _First, _Count;

	private MenuItemModel[] _PreviousPackages;
	DateTime _LastPackageCheck;

	public override string Text { get => base.Text; set { base.Text = value; } }

	/// <summary>
	/// The invoke handler reaches the instance through sender, because the lambda cannot use this
	/// inside the base constructor call.
	/// </summary>
	public DynamicMenuItem(ItemSource source, CommandGroupId minCommand) : base((sender, e) => (sender as DynamicMenuItem)?._OnInvokeInternal(e), new CommandID(typeof(CommandGroupId).GUID, (int)minCommand))
	{
		_Source = source;
		_First = (int)minCommand;
		_Count = EnumHelpers.GetRangeSize(minCommand).GetValueOrDefault();
	}

	private void _OnInvokeInternal(EventArgs e)
	{
		try
		{
			// Runs the item for the matched id, or for the first id when none is matched, then
			// clears the match.
			GetItem(CurrentCommandID)?.Execute();

			_Reset();
		}
		catch (Exception ex)
		{
			ErrorReporter2.ShowError(ex);
		}
	}

	private void _Reset()
	{
		MatchedCommandId = 0;
	}

	private MenuItemModel GetItem(int commandID)
	{
		// Example: with _First 100 and _Count 5, ids 100 to 104 map to indexes 0 to 4, and id 105
		// returns null.
		if (commandID < _First || commandID >= _First + _Count)
			return null;

		// The item list is re-read only when more than 250 ms have passed since the previous
		// GetItem call. Since each call moves the timestamp, a rapid series of queries shares one
		// snapshot.
		if ((DateTime.Now - _LastPackageCheck).TotalMilliseconds > 250)
			_PreviousPackages = _Source.Items;

		_LastPackageCheck = DateTime.Now;

		return _PreviousPackages?.TryGet(commandID - _First);
	}

	/// <summary>
	/// Zero means no dynamic id was matched, so the first slot is used.
	/// </summary>
	int CurrentCommandID => MatchedCommandId == 0 ? _First : MatchedCommandId;

	public override int OleStatus
	{
		get
		{
			// Slots without an item are hidden, disabled and given placeholder text; the match is
			// cleared after each status query.
			var currentItem = GetItem(CurrentCommandID);
			Enabled = Visible = currentItem != null;
			Text = currentItem?.ToString() ?? "(inactive VisualKernel command)";
			_Reset();
			return base.OleStatus;
		}
	}

	public override bool DynamicItemMatch(int cmdId)
	{
		// Records the matched id so the following status query or invoke addresses that entry.
		if (GetItem(cmdId) != null)
		{
			MatchedCommandId = cmdId;
			return true;
		}
		else
		{
			MatchedCommandId = 0;
			return false;
		}
	}
}

static class ProjectTypeDetector
{
	public static bool TryDetectAndroid(EnvDTE.Project project, out AndroidProjectKind projectTypeIfExists)
	{
		try
		{
			// A .androidproj extension, compared case-insensitively, marks a packaging project.
			// Errors reading the project name fall through to the platform check.
			if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetExtension(project.FullName), ".androidproj") == 0)
			{
				projectTypeIfExists = AndroidProjectKind.AndroidPackagingProject;
				return true;
			}
		}
		catch { }

		EnvDTE.SolutionContext ctx = ProjectSettingsLocator.FindSolutionContext(project.DTE.Solution.SolutionBuild.ActiveConfiguration, project);

		// Otherwise, a project whose active solution context platform is Android is a JNI library.
		if (ctx?.PlatformName == "Android")
		{
			projectTypeIfExists = AndroidProjectKind.AndroidJniLib;
			return true;
		}

		projectTypeIfExists = AndroidProjectKind.Undefined;

		return false;
	}

	public static bool IsEmbeddedProject(VisualGDBProjectSettings2 settings)
	{
		if (settings?.Project is VisualGDB.Backend.Subsystems.Project.EmbeddedProjectSubsystemSettings)
			return true;

		if (settings?.Project is VisualGDB.ExternalProjectSubsystems.Embedded.ExternalEmbeddedProjectSubsystemSettings)
			return true;

		return false;
	}

	public static bool IsArduinoProject(VisualGDBProjectSettings2 settings)
	{
		return settings?.Project is VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoProjectSubsystemSettings;
	}

	public static bool IsEspIdfProject(VisualGDBProjectSettings2 settings)
	{
		return settings?.Project is VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.ESPIDFProjectSubsystemSettings;
	}

	public static bool IsLinuxProject(VisualGDBProjectSettings2 settings)
	{
		// Embedded projects count as Linux projects too.
		if (IsEmbeddedProject(settings))
			return true;

		if (settings?.Project is VisualGDB.Backend.Subsystems.Project.LinuxProjectSubsystemSettings)
			return true;

		return false;
	}

	internal static bool IsCMakeProject(VisualGDBProjectSettings2 settings)
	{
		// True only when the build subsystem is CMake and has project mode settings.
		return (settings?.Build as VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings)?.ProjectModeSettings != null;
	}

	public static AndroidProjectKind GetProjectKind(EnvDTE.DTE dte, EnvDTE.Project project, out VisualGDBProjectSettings2 readSettings)
	{
		readSettings = null;

		try
		{
			if (project == null)
				return AndroidProjectKind.Undefined;

			var info = LaunchSettings.GetSettingsFileInfo(ProjectSettingsLocator.GetLaunchSettings(project, false, null));

			// Without a settings file, only the Android detection can classify the project, and
			// any error there gives Undefined.
			if (!info.SettingsFileExists)
			{
				try
				{
					var ctx = ProjectSettingsLocator.GetActiveSolutionContext(project.DTE, project);

					if (TryDetectAndroid(project, out var prType))
						return prType;
				}
				catch
				{
				}

				return AndroidProjectKind.Undefined;
			}

			readSettings = ProjectSettingsLoader.Load(info);

			if (readSettings == null)
				return AndroidProjectKind.Undefined;

			// Loaded settings with an Android project subsystem give AndroidApp; any other
			// subsystem gives WindowsNative.
			var prj = readSettings.Project as VisualGDB.Backend.Subsystems.Project.AndroidProjectSubsystemSettings;

			if (prj == null)
				return AndroidProjectKind.WindowsNative;

			return AndroidProjectKind.AndroidApp;
		}
		catch
		{
			// Any exception yields Undefined.
			return AndroidProjectKind.Undefined;
		}
	}
}
