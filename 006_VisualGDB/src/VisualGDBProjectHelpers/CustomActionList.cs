/*
 * Holds the list type for custom actions and the serializable action classes it can contain.
 * XmlInclude attributes on CustomActionList let XmlSerializer read and write each listed derived
 * action as a list element. SourceTransferAction keeps both flat legacy fields and an optional
 * Extension of advanced settings. ProvideExtension reconciles the two, and ToQuickSyncRequest
 * turns them into a DeploymentPlan, adds global exclusions from application settings for uploads,
 * then validates the plan and throws on bad directories. SetVariableFromCommandAction.ParseOutput
 * pulls one value out of command output lines.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using ManagedLibSSH2.QuickSync;
using System.Text.RegularExpressions;
using System;
using VisualGDBProjectHelpers.ImportHelpers;
using System.Linq;
using MeldeTia.Tools;

namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// XmlSerializer cannot write or read a derived action type as an element of this list unless
	/// the type is named in these attributes.
	/// </summary>
	[XmlInclude(typeof(CommandLineAction))]
	[XmlInclude(typeof(SourceTransferAction))]
	[XmlInclude(typeof(CreateTarballAction))]
	[XmlInclude(typeof(FileTransferAction))]
	[XmlInclude(typeof(DirectoryTransferAction))]

	[XmlInclude(typeof(SetVariableFromFileAction))]
	[XmlInclude(typeof(SetVariableFromCommandAction))]
	[XmlInclude(typeof(SetVariableFromExpression))]

	[XmlInclude(typeof(AndroidCommandLineAction))]
	[XmlInclude(typeof(AndroidSourceTransferAction))]
	[XmlInclude(typeof(AndroidFileTransferAction))]
	[XmlInclude(typeof(AndroidDirectoryTransferAction))]

	[XmlInclude(typeof(ExternalActionListReference))]
	[XmlInclude(typeof(DelayAction))]
	[XmlInclude(typeof(ScriptAction))]
	public class CustomActionList : List<CustomActionBase>
	{
		public override string ToString()
		{
			if (Count == 0)
				return "(empty)";
			if (Count == 1)
				return $"(1 action)";
			return $"({Count} actions)";
		}

		/// <summary>
		/// When one argument is null the other is returned as the same instance, and two nulls give
		/// null. A new list, with left's actions first and then right's, is built only when both
		/// are non-null.
		/// </summary>
		public static CustomActionList Merge(CustomActionList left, CustomActionList right)
		{
			if (left == null)
				return right;
			if (right == null)
				return left;
			CustomActionList result = new CustomActionList();
			result.AddRange(left);
			result.AddRange(right);
			return result;
		}
	}

	public class ReusableCustomActionList
	{
		public CustomActionList Actions;
	}

	public class NamedCustomActionList
	{
		public string Name;
		public CustomActionList List = new CustomActionList();
		public bool RunInBackground;

		/// <summary>
		/// A null or empty Name falls back to a count description of List.
		/// </summary>
		public string GetName()
		{
			if (!string.IsNullOrEmpty(Name))
				return Name;

			return CustomActionListToString(List);
		}

		/// <summary>
		/// A null list is accepted here and reported as "(empty)", the same as a list with no
		/// items.
		/// </summary>
		public static string CustomActionListToString(List<CustomActionBase> list)
		{
			if (list == null || list.Count == 0)
				return "(empty)";
			if (list.Count == 1)
				return "(1 custom action)";
			return $"({list.Count} custom actions)";
		}
	}

	public class SourceTransferAction : CustomActionWithSingleHost
	{
		public List<string> FileMasks;
		public List<string> SelectedDirectories;

		public bool DeleteDisappearedFiles;
		public AdvancedDirectoryTransferSettings Extension;

		/// <summary>
		/// When present, these settings take precedence over the flat fields in ToQuickSyncRequest
		/// and UsesLocalCache.
		/// </summary>
		public class AdvancedDirectoryTransferSettings
		{
			public AdvancedDirectoryTransferDirection Direction;
			public SavedQuickSyncFilter[] FileNameRules;
			public SavedQuickSyncFilter[] PathRules;
			public bool SkipMountPoints;
			public QuickSyncOverwriteTrigger OverwriteTrigger;
		}

		public const string DefaultRemoteDirectoryPrefix = "/tmp/VisualGDB/";
		/// <summary>
		/// The macro is stored unexpanded in the default remote directory.
		/// </summary>
		public const string DefaultRemoteDirectory = DefaultRemoteDirectoryPrefix + @"$(ProjectDirUnixStyle)";

		public string LocalDirectory = "$(ProjectDir)", RemoteDirectory = DefaultRemoteDirectory;
		public bool TransferNewFilesOnly = true, IncludeSubdirectories = true;
		public bool ApplyGlobalExclusionList = true;

		/// <summary>
		/// Only TransferNewFilesOnly is derived: any trigger except Always sets it to true.
		/// </summary>
		public void SetBackwardCompatibilityFields(AdvancedDirectoryTransferSettings ext)
		{
			TransferNewFilesOnly = ext.OverwriteTrigger != QuickSyncOverwriteTrigger.Always;
		}

		/// <summary>
		/// With an Extension, this is true only for an Outgoing direction combined with the
		/// LocalCache trigger. Without one, TransferNewFilesOnly decides on its own.
		/// </summary>
		public bool UsesLocalCache => Extension != null ? (Extension.Direction == AdvancedDirectoryTransferDirection.Outgoing && Extension.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache) : TransferNewFilesOnly;

		public override string ToString()
		{
			// Any direction other than Outgoing, including a missing Extension, describes the
			// remote directory as the source.
			if (Extension?.Direction == AdvancedDirectoryTransferDirection.Outgoing)
				return string.Format("Transfer files from {0} to {1} on {2}", LocalDirectory, RemoteDirectory, UserFriendlyComputerName);
			else
				return string.Format("Transfer files from {1} on {2} to {0}", LocalDirectory, RemoteDirectory, UserFriendlyComputerName);
		}

		public override int IconIndex { get { return 3; } }
		/// <summary>
		/// Returns the stored Extension when there is one. Otherwise it builds a fresh object that
		/// is not assigned back to Extension, maps TransferNewFilesOnly true to LocalCache and
		/// false to Always, and leaves every other field at its default.
		/// </summary>
		public AdvancedDirectoryTransferSettings ProvideExtension()
		{
			var ext = Extension;
			if (ext == null)
			{
				ext = new AdvancedDirectoryTransferSettings();
				ext.OverwriteTrigger = TransferNewFilesOnly ? QuickSyncOverwriteTrigger.LocalCache : QuickSyncOverwriteTrigger.Always;
			}
			return ext;
		}

		/// <summary>
		/// This will throw an exception if the action cannot be converted due to invalid info.
		/// </summary>
		public DeploymentPlan ToQuickSyncRequest(string projectNameForErrors = null)
		{
			var ext = ProvideExtension();

			// An Outgoing direction becomes Upload, and every other direction becomes Download.
			// Target takes the local directory and Destination the remote one.
			DeploymentPlan rq = new DeploymentPlan { Target = LocalDirectory, Destination = RemoteDirectory, Source = ext.Direction != AdvancedDirectoryTransferDirection.Outgoing ? SyncDirection.Download : SyncDirection.Upload, OverwriteTrigger = ext.OverwriteTrigger };
			// Filters ignore case only for uploads. Downloads match names case-sensitively.
			bool ignoreCase = rq.Source == SyncDirection.Upload;

			// Explicit FileNameRules replace the legacy FileMasks. Rules whose converted filter
			// has a null Pattern are dropped.
			if (ext.FileNameRules != null)
				rq.Excludes = ext.FileNameRules.Select(r => r.ToFilter(ignoreCase)).Where(f => f.Pattern != null).ToArray();
			else
				rq.Excludes = PathMask.FromRules(FileMasks, ignoreCase);

			// Precedence runs from PathRules, to SelectedDirectories when subdirectories are
			// included, to a single mask matching only "." when they are not, which keeps the
			// transfer to the top directory. With subdirectories on and no selection, Includes
			// stays unset.
			if (ext.PathRules != null)
				rq.Includes = ext.PathRules.Select(r => r.ToFilter(ignoreCase)).Where(f => f.Pattern != null).ToArray();
			else if (IncludeSubdirectories && !SelectedDirectories.IsNullOrEmpty())
				rq.Includes = PathMask.CreateIncludeMasks(SelectedDirectories, ignoreCase);
			else if (!IncludeSubdirectories)
				rq.Includes = new[] { new PathMask(new Regex("^\\.$"), QuickSyncAction.Include) };

			// Global exclusions apply only to uploads. Each rule is put first in its array, and
			// PathMask.DefaultMasks fills in when the existing array is null. The file pattern
			// goes into Excludes, and the directory pattern, built with true as the last argument,
			// goes into Includes.
			if (ApplyGlobalExclusionList && rq.Source == SyncDirection.Upload)
			{
				if (!string.IsNullOrEmpty(HostHelpers.AppServices.AppSettings.Common.Files.NonUploadableFiles))
				{
					var rule = new PathMask(GlobPattern.ToGlobRegex(HostHelpers.AppServices.AppSettings.Common.Files.NonUploadableFiles, ignoreCase, false), QuickSyncAction.Exclude);
					rq.Excludes = new[] { rule }.Concat(rq.Excludes ?? PathMask.DefaultMasks).ToArray();
				}
				if (!string.IsNullOrEmpty(HostHelpers.AppServices.AppSettings.Common.Files.NonUploadableDirectories))
				{
					var rule = new PathMask(GlobPattern.ToGlobRegex(HostHelpers.AppServices.AppSettings.Common.Files.NonUploadableDirectories, ignoreCase, true), QuickSyncAction.Exclude);
					rq.Includes = new[] { rule }.Concat(rq.Includes ?? PathMask.DefaultMasks).ToArray();
				}
			}

			// The options flags accumulate with OR, so both can be set at once.
			if (DeleteDisappearedFiles)
				rq.Options |= OverwriteMode.DeleteMissingFiles;
			if (ext.SkipMountPoints)
				rq.Options |= OverwriteMode.SkipMountPoints;

			// Validation runs only after every field of the plan has been filled in.
			ValidateRequest(rq, projectNameForErrors);

			return rq;
		}

		private void ValidateRequest(DeploymentPlan rq, string projectNameForErrors)
		{
			// Checks run in order and only the first failure is reported. Only the local Target is
			// tested for being an absolute path.
			string error = null;
			if (string.IsNullOrEmpty(rq.Target))
				error = "Local directory for a folder transfer is not specified";
			else if (string.IsNullOrEmpty(rq.Destination))
				error = "Remote directory for a folder transfer is not specified";
			else if (!PathUtils.IsAbsolutePath(rq.Target))
				error = "Local directory for a folder transfer (" + rq.Target + ") is not an absolute path. Please use the $(ProjectDir)\\... syntax to make it absolute.";

			if (error == null)
				return;

			// For example, a missing remote directory in project "App" produces "Remote directory
			// for a folder transfer is not specified. Project name = App.".
			if (!string.IsNullOrEmpty(projectNameForErrors))
				error += ". Project name = " + projectNameForErrors + ".";

			throw new Exception(error);
		}

		public static SourceTransferAction CreateDefault()
		{
			var result = new SourceTransferAction();
			// Masks come from a semicolon-separated setting. A null setting becomes "", and
			// splitting that yields a list holding one empty string.
			result.FileMasks = ((HostHelpers.AppServices.AppSettings.Common.Files.SourceTransferDefaultFileMasks ?? "").Split(new[] { ';' }).ToList());
			return result;
		}
	}

	public class CreateTarballAction : CustomActionWithSingleHost
	{
		public string RemoteDirectory, LocalFile;
		public override int IconIndex { get { return 4; } }

		public override string ToString()
		{
			// This text is used when no RemoteHost is set.
			string host = "build computer";
			if (RemoteHost != null)
				host = RemoteHost.ToString();
			return string.Format("Pack {0} on {1} and save to {2}", RemoteDirectory, host, LocalFile);
		}
	}

	public class FileTransferAction : CustomActionBase
	{
		public RemoteHostSettings SourceHost, DestinationHost;
		public string SourceFilePath, DestinationFilePath;
		public QuickSyncOverwriteTrigger OverwriteTrigger;

		public override string ToString()
		{
			return string.Format("Copy file {0} on {1} to {2} on {3}", SourceFilePath, RemoteHostSettings.GetUserFriendlyComputerName(SourceHost), 
				DestinationFilePath, RemoteHostSettings.GetUserFriendlyComputerName(DestinationHost)
			);
		}

		public override int IconIndex
		{
			get
			{
				// Returns 6 when both hosts are valid or both are not, 2 when only the destination
				// is valid, and 4 when only the source is valid.
				bool srcValid = SourceHost != null && SourceHost.Valid;
				bool dstValid = DestinationHost != null && DestinationHost.Valid;

				if (srcValid == dstValid)
					return 6;
				return dstValid ? 2 : 4;
			}
		}
	}

	public class DirectoryTransferAction : CustomActionBase
	{
		public RemoteHostSettings SourceHost;
		public string SourceDirectoryPath, DestinationDirectoryPath;

		public override string ToString()
		{
			// Only the source host can be configured. The destination is always described through
			// the parameterless computer-name call.
			return string.Format("Copy directory {0} on {1} to {2} on {3}", SourceDirectoryPath, RemoteHostSettings.GetUserFriendlyComputerName(SourceHost),
				DestinationDirectoryPath, RemoteHostSettings.GetUserFriendlyComputerName());
		}

		public override int IconIndex { get { return 5; } }
	}

	public class SetVariableFromFileAction : CustomActionWithSingleHost
	{
		public string FilePath, VariableName;

		public override string ToString()
		{
			return string.Format("Set $({0}) from the contents of {1}", VariableName, FilePath);
		}

		public override int IconIndex { get { return 8; } }
	}
	

	public class SetVariableFromExpression : CustomActionBase
	{
		public string Expression, VariableName;

		public override string ToString()
		{
			return string.Format("Set $({0}) to {1}", VariableName, Expression);
		}

		public override int IconIndex { get { return 8; } }
	}

	public class SetVariableFromCommandAction : CommandLineAction
	{
		public string VariableName, RegularExpression;
		public override string ToString()
		{
			return string.Format("Set $({0}) from parsing the output of {1}", VariableName, base.ToString());
		}

		public override int IconIndex { get { return 8; } }

		/// <summary>
		/// The pattern is compiled before output is checked, and a null or empty pattern means
		/// "first non-blank trimmed line". Otherwise the result is group 1 of the first trimmed
		/// line that matches. For example, pattern "version (\d+)" over lines "", "version 12"
		/// returns "12". A pattern without a first group returns an empty string on a match. No
		/// match, or null output, returns null.
		/// </summary>
		public static string ParseOutput(string regex, string[] output)
		{
			var re = string.IsNullOrEmpty(regex) ? null : new Regex(regex);
			if (output == null)
				return null;
			foreach (var line in output)
			{
				var txt = line.Trim();
				if (!string.IsNullOrEmpty(txt))
				{
					if (re == null)
						return txt;
					var match = re.Match(txt);
					if (match.Success)
						return match.Groups[1].ToString();
				}
			}
			return null;
		}
	}

	public class DelayAction : CustomActionBase
	{
		/// <summary>
		/// The delay defaults to one second.
		/// </summary>
		public int DelayTimeInMilliseconds = 1000;
		public string Label;

		public override string ToString()
		{
			return string.Format("Wait for {0} milliseconds", DelayTimeInMilliseconds);
		}
	}

	public class ScriptAction : CustomActionBase
	{
		public RemoteHostSettings RemoteHost;
		public string ScriptFileContents;
		public string ExplicitPath;
		public override string ToString()
		{
			// A null RemoteHost is described as this computer.
			return "Run a temporary script file on " + (RemoteHost?.ToString() ?? "this computer");
		}
	}
}
