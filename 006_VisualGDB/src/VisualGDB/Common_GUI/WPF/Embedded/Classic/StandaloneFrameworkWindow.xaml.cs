/*
 * Copies a framework out of a BSP into a standalone folder inside a project. Run finds the
 * framework, has FrameworkScanner expand its file lists into real files, and shows this dialog,
 * whose ControllerImpl holds the user's name, folder and copy-mode choices. Scan clones the
 * framework and rewrites its paths under a framework-root placeholder, so the BSP's own framework
 * stays unchanged. Only after the dialog is confirmed does ScannedFramework.CopyTo copy the chosen
 * files and save an EFP.xml package describing the clone.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	/// <summary>
	/// Interaction logic for StandaloneFrameworkWindow.xaml
	/// </summary>
	partial class StandaloneFrameworkWindow : Window
	{
		private StandaloneFrameworkWindow(ScannedFramework framework, string projectDir, string bspDir)
		{
			// Controller is assigned before InitializeComponent, so it already exists when the
			// markup is loaded.
			Controller = new ControllerImpl(framework, projectDir, bspDir);
			InitializeComponent();
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
		}

		public ControllerImpl Controller
		{
			get;
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
		}

		/// <summary>
		/// A cancelled dialog returns a default summary whose Location is null. Configuration is
		/// never filled in here.
		/// </summary>
		public static CopiedFrameworkSummary Run(BSPEngine.LoadedBSP.ConfiguredMCU mcu, string frameworkID, string projectDir)
		{
			// The framework may be matched by either its ClassID or its ID, but it must be
			// compatible with the MCU. The first such match wins, and no match throws.
			var framework = mcu.BSP.BSP.Frameworks.FirstOrDefault(f => f.IsCompatibleWithMCU(mcu.ExpandedMCU.ID) && (f.ClassID == frameworkID || f.ID == frameworkID)) ?? throw new Exception($"The selected BSP does not contain a '{frameworkID}' framework.");
			var scanner = new FrameworkScanner(mcu, framework);
			var scanned = scanner.Scan();
			var window = new StandaloneFrameworkWindow(scanned, projectDir, mcu.BSP.Directory);
			if (HostHelpers.ShowWindowDialog(window) != true)
				return new CopiedFrameworkSummary();
			// The controller's final values are read only after the dialog closes with a true
			// result.
			scanned.CopyTo(window.Controller.FrameworkDirectory, window.Controller.CopyAllFiles);
			return new CopiedFrameworkSummary
			{
				Location = window.Controller.FrameworkDirectory,
				LibraryName = window.Controller.LibraryName,
				Reference = window.Controller.ReferenceFromStartupTarget,
				Framework = scanned.TranslatedFramework,
			};
		}

		/// <summary>
		/// CommonRoot is an absolute folder, and both file arrays hold paths relative to it without
		/// a leading separator. The two sizes are byte totals of those arrays.
		/// </summary>
		public class ScannedFramework
		{
			public EmbeddedFramework TranslatedFramework;
			public string CommonRoot;
			public string[] AllCopiedFiles;
			public string[] AllFilesUnderCommonRoot;
			public long ExplicitSize;
			public long ImplicitSize;
			public FileCondition[] Conditions;

			/// <summary>
			/// For example, f = "src\a.c" and targetFolder "C:\P\Framework1" give dst
			/// "C:\P\Framework1\src\a.c" and folder "C:\P\Framework1\src". createdPaths skips
			/// repeated CreateDirectory calls for files that share a folder, and existing files are
			/// overwritten.
			/// </summary>
			public void CopyTo(string targetFolder, bool copyAll)
			{
				Directory.CreateDirectory(targetFolder);
				HashSet<string> createdPaths = new HashSet<string>();
				foreach (var f in copyAll ? AllFilesUnderCommonRoot : AllCopiedFiles)
				{
					string src = PathUtils.CombinePaths(CommonRoot, f);
					string dst = PathUtils.CombinePaths(targetFolder, f);
					string folder = PathUtils.GetPathWithoutLastElement(dst);
					if (!createdPaths.Contains(folder))
					{
						Directory.CreateDirectory(folder);
						createdPaths.Add(folder);
					}
					File.Copy(src, dst, true);
				}
				// The package holds only the cloned framework and its remapped conditions, so any
				// renaming done in the dialog is what gets saved.
				var package = new EmbeddedFrameworkPackage
				{
					PackageID = TranslatedFramework.ID,
					PackageDescription = TranslatedFramework.UserFriendlyName,
					IsStandAlone = true,
					Frameworks = new[] { TranslatedFramework },
					FileConditions = Conditions,
				};
				XmlTools.SaveObject(package, PathUtils.CombinePaths(targetFolder, "EFP.xml"));
			}
		}
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public bool ShowCopyMode
			{
				get;
			} = true;

			bool _ReferenceFromStartupTarget = true;
			ScannedFramework _Framework;
			string _ProjectDir;
			/// <summary>
			/// Becomes true once FrameworkDirectory is assigned through its setter. After that,
			/// changing LibraryName no longer moves the folder.
			/// </summary>
			bool _LocationSet;

			public ControllerImpl(ScannedFramework framework, string projectDir, string bspDir)
			{
				OriginalFrameworkName = framework.TranslatedFramework.UserFriendlyName;
				_Framework = framework;
				_ProjectDir = projectDir;
				string root = framework.CommonRoot;
				// The comparison ignores case. For example, bspDir "C:\BSP" and root
				// "C:\BSP\Drivers" give "<BSP_ROOT>\Drivers".
				if (!string.IsNullOrEmpty(bspDir) && root.StartsWith(bspDir, StringComparison.InvariantCultureIgnoreCase))
					root = "<BSP_ROOT>" + root.Substring(bspDir.Length);
				SourceFolderHint = "Original folder: " + root;
				CopyAllHint = $"All files from the original folder ({framework.AllFilesUnderCommonRoot.Length} files, {SizeFormatter.FormatSize(framework.ImplicitSize, true)})";
				CopyExplicitHint = $"Explicitly referenced files ({framework.AllCopiedFiles.Length} files, {SizeFormatter.FormatSize(framework.ExplicitSize, true)})";
				// The copy-mode choice is hidden when both options would copy the same number of
				// files and the same byte count.
				if (framework.ImplicitSize == framework.ExplicitSize && framework.AllFilesUnderCommonRoot.Length == framework.AllCopiedFiles.Length)
					ShowCopyMode = false;

				// Picks the first FrameworkN, with N from 1 to 999, that has no folder in the
				// project. For example, if Framework1 exists, the result is Framework2. The setter
				// also derives the folder because _LocationSet is still false. If all 999 exist,
				// LibraryName stays null and CanProceed is false.
				for (int i = 1; i < 1000; i++)
				{
					string s = "Framework" + i;
					if (!Directory.Exists(PathUtils.CombinePaths(_ProjectDir, s)))
					{
						LibraryName = s;
						break;
					}
				}
			}

			/// <summary>
			/// The list is rebuilt on every read; the CopyAllFiles setter raises its change
			/// notification.
			/// </summary>
			public string CopiedFiles => string.Join("\r\n", (CopyAllFiles ? _Framework.AllFilesUnderCommonRoot : _Framework.AllCopiedFiles).OrderBy(f => f).ToArray());

			public string SourceFolderHint
			{
				get;
			}

			/// <summary>
			/// Both setters it depends on raise its change notification.
			/// </summary>
			public bool CanProceed => !string.IsNullOrEmpty(LibraryName) && !string.IsNullOrEmpty(FrameworkDirectory);

			string _OriginalFrameworkName;
			public string OriginalFrameworkName
			{
				get => _OriginalFrameworkName;
				set
				{
					_OriginalFrameworkName = value;
					OnPropertyChanged(nameof(OriginalFrameworkName));
				}
			}

			/// <summary>
			/// Writes straight into the cloned framework that CopyTo saves and Run returns.
			/// OriginalFrameworkName keeps the name from before any edit.
			/// </summary>
			public string FrameworkName
			{
				get => _Framework.TranslatedFramework.UserFriendlyName;
				set
				{
					_Framework.TranslatedFramework.UserFriendlyName = value;
					OnPropertyChanged(nameof(FrameworkName));
				}
			}

			/// <summary>
			/// Also becomes the saved package's PackageID, because CopyTo reads
			/// TranslatedFramework.ID.
			/// </summary>
			public string FrameworkID
			{
				get => _Framework.TranslatedFramework.ID;
				set
				{
					_Framework.TranslatedFramework.ID = value;
					OnPropertyChanged(nameof(FrameworkID));
				}
			}

			string _FrameworkDirectory;
			public string FrameworkDirectory
			{
				get => _FrameworkDirectory;
				set
				{
					_FrameworkDirectory = value;
					OnPropertyChanged(nameof(FrameworkDirectory));
					OnPropertyChanged(nameof(CanProceed));
					_LocationSet = true;
				}
			}

			string _LibraryName;
			public string LibraryName
			{
				get => _LibraryName;
				set
				{
					_LibraryName = value;
					OnPropertyChanged(nameof(LibraryName));
					OnPropertyChanged(nameof(CanProceed));
					// The field is written directly rather than through FrameworkDirectory,
					// because the property setter would set _LocationSet and stop later automatic
					// updates.
					if (!_LocationSet)
					{
						_FrameworkDirectory = PathUtils.CombinePaths(_ProjectDir, value);
						OnPropertyChanged(nameof(FrameworkDirectory));
					}
				}
			}
			bool _CopyAllFiles;
			public bool CopyAllFiles
			{
				get => _CopyAllFiles;
				set
				{
					_CopyAllFiles = value;
					OnPropertyChanged(nameof(CopyAllFiles));
					OnPropertyChanged(nameof(CopiedFiles));
				}
			}

			string _CopyAllHint;
			public string CopyAllHint
			{
				get => _CopyAllHint;
				set
				{
					_CopyAllHint = value;
					OnPropertyChanged(nameof(CopyAllHint));
				}
			}

			string _CopyExplicitHint;

			public string CopyExplicitHint
			{
				get => _CopyExplicitHint;
				set
				{
					_CopyExplicitHint = value;
					OnPropertyChanged(nameof(CopyExplicitHint));
				}
			}

			public bool ReferenceFromStartupTarget
			{
				get => _ReferenceFromStartupTarget;
				set
				{
					_ReferenceFromStartupTarget = value;
					OnPropertyChanged(nameof(ReferenceFromStartupTarget));
				}
			}
		}

		public struct CopiedFrameworkSummary
		{
			public string Location;
			public string LibraryName;
			public bool Reference;
			public Dictionary<string, string> Configuration;
			public EmbeddedFramework Framework;
		}

		/// <summary>
		/// Expands a framework's templated paths against the MCU's configuration and builds the
		/// relocatable ScannedFramework.
		/// </summary>
		class FrameworkScanner
		{
			readonly EmbeddedFramework _Framework;
			readonly string _Root;
			readonly LoadedBSP.ConfiguredMCU _MCU;

			readonly Dictionary<string, string> _SystemDict;

			/// <summary>
			/// Matches $$NAME$$ and captures NAME in group 1.
			/// </summary>
			Regex rgVariableRef = new System.Text.RegularExpressions.Regex(@"\$\$([^$]+)\$\$");

			/// <summary>
			/// Keys join a property group's UniqueID with the property's UniqueID. Each value lists
			/// the property's internal values, falling back to the user-friendly name and then to
			/// "".
			/// </summary>
			Dictionary<string, string[]> _EnumeratedOptions = new Dictionary<string, string[]>();

			public FrameworkScanner(BSPEngine.LoadedBSP.ConfiguredMCU mcu, EmbeddedFramework framework)
			{
				_MCU = mcu;
				_SystemDict = mcu.BuildSystemDictionary(HostHelpers.BspManager.Directories);
				_Framework = framework;
				_Root = mcu.BSP.Directory;
				// Framework properties are read first and MCU properties second, so for a
				// duplicate key the MCU's options win.
				foreach (var pList in new[] { framework?.ConfigurableProperties, mcu?.ExpandedMCU?.ConfigurableProperties })
					if (pList?.PropertyGroups != null)
						foreach (var g in pList.PropertyGroups)
							if (g.Properties != null)
								foreach (var p in g.Properties.OfType<PropertyEntry.Enumerated>())
									_EnumeratedOptions[g.UniqueID + p.UniqueID] = p.SuggestionList.EnsureNotNull().ArraySelect(e => e.InternalValue ?? e.UserFriendlyName ?? "");
			}

			/// <summary>
			/// Enumerated variables yield all their options. Otherwise the current configuration
			/// value is used, or a single empty string, so the path still expands to one candidate.
			/// </summary>
			class MatchContext
			{
				public readonly Match Match;
				public string[] Options;
				public string VariableName;

				public override string ToString() => VariableName;

				public MatchContext(Match m, Dictionary<string, string[]> enumeratedOptions, Dictionary<string, string> currentConfiguration)
				{
					Match = m;
					VariableName = m.Groups[1].Value;
					if (!enumeratedOptions.TryGetValue(VariableName, out Options))
					{
						string s;
						if (currentConfiguration.TryGetValue(VariableName, out s))
							Options = new[] { s };
						else
							Options = new[] { "" };
					}
				}

				/// <summary>
				/// Reuses the indices of the original match. This stays correct only because
				/// matches are applied from last to first, so earlier text never shifts.
				/// </summary>
				public string Substitute(string line, string option)
				{
					return line.Substring(0, Match.Index) + option + line.Substring(Match.Index + Match.Length);
				}
			}

			/// <summary>
			/// Produces every combination of option values. For example, one variable with 2
			/// options and another with 3 yield 6 paths. Paths that do not exist are dropped later
			/// by Scan.
			/// </summary>
			IEnumerable<string> GetAllPossiblePaths(string encodedPath)
			{
				string normalized = encodedPath.Replace("$$SYS:BSP_ROOT$$", _Root);
				if (!normalized.Contains("$"))
					return new[] { normalized };
				// The descending index order is required by Substitute.
				MatchContext[] matches = rgVariableRef.Matches(normalized).OfType<Match>().OrderByDescending(m => m.Index).Select(m => new MatchContext(m, _EnumeratedOptions, _SystemDict)).ToArray();
				// Text containing "$" that is not a full $$...$$ reference is returned unchanged.
				if (matches.Length == 0)
					return new[] { normalized };

				var results = new List<string> { normalized };
				foreach (var m in matches)
				{
					var newResults = new List<string>();
					foreach (var path in results)
					{
						foreach (var option in m.Options)
						{
							newResults.Add(m.Substitute(path, option));
						}
					}
					results = newResults;
				}
				return results.ToArray();
			}

			void LocateAllPossibleFiles(string[] files, List<string> result)
			{
				result.AddRange(files.EnsureNotNull().SelectMany(f => GetAllPossiblePaths(f)));
			}

			/// <summary>
			/// Rewrites the array in place and throws for any entry outside commonRoot. For
			/// example, with _Root "C:\BSP", commonRoot "C:\BSP\HAL" and the value
			/// "$$SYS:BSP_ROOT$$/HAL/a.c", the expanded text "C:\BSP/HAL/a.c" passes the
			/// slash-normalised check. Substring(10) then gives "$$SYS:FRAMEWORK_ROOT$$/a.c",
			/// keeping the original separators.
			/// </summary>
			void SubstituteCommonRoot(string[] values, string commonRoot)
			{
				if (values == null)
					return;
				for (int i = 0; i < values.Length; i++)
				{
					string normalized = values[i].Replace("$$SYS:BSP_ROOT$$", _Root);
					if (!normalized.Replace('/', '\\').Equals(commonRoot, StringComparison.InvariantCultureIgnoreCase) && !normalized.Replace('/', '\\').StartsWith(commonRoot + "\\", StringComparison.InvariantCultureIgnoreCase))
						throw new Exception(normalized + " does not start with " + commonRoot);
					string newVal = "$$SYS:FRAMEWORK_ROOT$$" + normalized.Substring(commonRoot.Length);
					// Records the original-to-rewritten mapping that Scan later uses to carry file
					// conditions over.
					_PathMapping[values[i]] = newVal;
					values[i] = newVal;
				}
			}

			Dictionary<string, string> _PathMapping = new Dictionary<string, string>();

			/// <summary>
			/// The lists are expanded before SubstituteCommonRoot rewrites them, because the
			/// rewrite overwrites the same arrays.
			/// </summary>
			public ScannedFramework Scan()
			{
				var allFiles = new List<string>();
				var allDirs = new List<string>();
				var scanned = new ScannedFramework
				{
					TranslatedFramework = _Framework.Clone(),
				};

				foreach (var l in new[] { scanned.TranslatedFramework.AdditionalSourceFiles, scanned.TranslatedFramework.AdditionalHeaderFiles, scanned.TranslatedFramework.AdditionalLibraries, scanned.TranslatedFramework.AdditionalForcedIncludes })
					LocateAllPossibleFiles(l, allFiles);
				LocateAllPossibleFiles(scanned.TranslatedFramework.AdditionalIncludeDirs, allDirs);

				// Only candidates that exist on disk survive expansion.
				allFiles = allFiles.Where(File.Exists).Select(PathUtils.NormalizePath).ToList();
				allDirs = allDirs.Where(Directory.Exists).Select(PathUtils.NormalizePath).ToList();

				// The root is computed from the listed files and folders only. Folder contents are
				// added afterwards and already lie beneath it.
				scanned.CommonRoot = PathUtils.FindMaximumCommonPathPrefix(allFiles.Concat(allDirs)) ?? throw new Exception("Failed to compute the common path prefix.");

				allFiles.AddRange(allDirs.SelectMany(f => Directory.GetFiles(f, "*", SearchOption.AllDirectories)));
				allFiles = allFiles.Distinct().ToList();

				for (int i = 0; i < allFiles.Count; i++)
				{
					if (!allFiles[i].StartsWith(scanned.CommonRoot + "\\", StringComparison.InvariantCultureIgnoreCase))
						throw new Exception(allFiles[i] + " does not start with " + scanned.CommonRoot);
					// Strips the root and its separator, so "C:\BSP\HAL\src\a.c" becomes
					// "src\a.c".
					allFiles[i] = allFiles[i].Substring(scanned.CommonRoot.Length + 1);
				}

				scanned.AllCopiedFiles = allFiles.ToArray();

				scanned.ExplicitSize = scanned.AllCopiedFiles.Sum(f => new System.IO.FileInfo(PathUtils.CombinePaths(scanned.CommonRoot, f)).Length);

				// Enumerates everything under the root recursively, including files the framework
				// never lists.
				scanned.AllFilesUnderCommonRoot = Directory.GetFiles(scanned.CommonRoot, "*", SearchOption.AllDirectories).Select(f => f.Substring(scanned.CommonRoot.Length + 1)).ToArray();
				scanned.ImplicitSize = scanned.AllFilesUnderCommonRoot.Sum(f => new System.IO.FileInfo(PathUtils.CombinePaths(scanned.CommonRoot, f)).Length);

				SubstituteCommonRoot(scanned.TranslatedFramework.AdditionalSourceFiles, scanned.CommonRoot);
				SubstituteCommonRoot(scanned.TranslatedFramework.AdditionalHeaderFiles, scanned.CommonRoot);
				SubstituteCommonRoot(scanned.TranslatedFramework.AdditionalLibraries, scanned.CommonRoot);
				SubstituteCommonRoot(scanned.TranslatedFramework.AdditionalForcedIncludes, scanned.CommonRoot);
				SubstituteCommonRoot(scanned.TranslatedFramework.AdditionalIncludeDirs, scanned.CommonRoot);

				var fileConditions = new List<FileCondition>();
				// A condition is kept only when its FilePath exactly equals a rewritten entry,
				// since the dictionary uses the default case-sensitive comparer. Its path is
				// replaced by the framework-relative form.
				foreach (var c in _MCU.BSP.BSP.FileConditions)
				{
					string mapped;
					if (_PathMapping.TryGetValue(c.FilePath, out mapped))
						fileConditions.Add(new FileCondition { FilePath = mapped, ConditionToInclude = c.ConditionToInclude });
				}
				scanned.Conditions = fileConditions.ToArray();

				return scanned;
			}
		}
	}
}
