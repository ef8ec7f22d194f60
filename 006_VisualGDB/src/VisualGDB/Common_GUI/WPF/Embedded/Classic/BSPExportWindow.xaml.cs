/*
 * Gathers the exportable parts of a BSP target and asks the user which ones to export and under
 * what package identity. Run scans every build target owned by the BSP target. Standalone
 * configurations with an existing directory become CopiedFramework entries loaded from their
 * EFP.xml, and file configurations with an existing source directory become CopiedSample entries.
 * Run then seeds ControllerImpl from the previous Parameters and shows the modal dialog. After OK
 * it reads the controller back and keeps only the checked items; the controller's arrays hold the
 * same objects as the local lists, so ticks made in the dialog carry into the result.
 */
using BSPEngine;
using Dravidor;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	partial class BSPExportWindow
	{
		private BSPExportWindow()
		{
			Controller = new ControllerImpl();
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// A default lastParameters has every field null, so the ?? fallbacks below keep the
		/// controller's built-in defaults. Cancelling throws OperationCanceledException rather than
		/// returning a value.
		/// </summary>
		public static Parameters Run(LoadedBSP.ConfiguredMCU mcu, ProjectModel.BuildTarget bspTarget, ProjectModel.BuildTarget[] allTargets, Parameters lastParameters = default(Parameters))
		{
			List<CopiedFramework> frameworks = new List<CopiedFramework>();
			List<CopiedSample> samples = new List<CopiedSample>();

			foreach (var target in allTargets)
			{
				var standaloneConfig = target.Host as ProjectConfigurations.StandaloneConfiguration;
				// The cast to object forces a reference comparison, so only configurations owned
				// by this exact BSP target instance match, whatever == overloads exist.
				if (standaloneConfig != null && (object)standaloneConfig.ConfigOwner == bspTarget)
				{
					if (!string.IsNullOrEmpty(standaloneConfig.StandaloneName) && Directory.Exists(standaloneConfig.StandaloneName))
					{
						var pkg = XmlTools.LoadObject<EmbeddedFrameworkPackage>(PathUtils.Combine(new string[] { standaloneConfig.StandaloneName, "EFP.xml" }), new Type[0]);
						frameworks.Add(new CopiedFramework(pkg, standaloneConfig.StandaloneName, target.Info.name));
					}
				}
				else
				{
					var fileConfig = target.Host as ProjectConfigurations.FileConfiguration2;
					if (fileConfig != null && (object)fileConfig.ConfigOwner == bspTarget && !string.IsNullOrEmpty(target.SourceDirectory) && Directory.Exists(target.SourceDirectory))
					{
						// Absolute sources and sources whose relative path starts with ".." are
						// only counted, for example "..\common\x.c" adds 1 and is not exported.
						// In-directory sources whose file is gone are dropped without being
						// counted.
						int outOfDirSources = 0;
						List<ChildItemNode> sources = new List<ChildItemNode>();
						HashSet<string> references = new HashSet<string>();

						foreach (ChildItemNode src in target.SourcePaths)
						{
							string relPath = src.RelativePath;
							if (PathUtils.IsAbsolutePath(relPath) || relPath.StartsWith(".."))
								outOfDirSources++;
							else if (File.Exists(src.FullPath))
								sources.Add(src);
						}

						// Only references to standalone configurations that have a framework
						// definition contribute an ID, and the HashSet keeps each ID once.
						foreach (var reference in target.References.links.EnsureNotNull())
						{
							var referencedConfig = reference.To.Host as ProjectConfigurations.StandaloneConfiguration;
							if (referencedConfig != null && referencedConfig.FrameworkDefinition != null)
								references.Add(referencedConfig.FrameworkDefinition.IDForReferenceList);
						}

						samples.Add(new CopiedSample(target.Info.name, sources, outOfDirSources, references));
					}
				}
			}

			BSPExportWindow wnd = new BSPExportWindow();
			wnd.Controller.PackageID = lastParameters.ID ?? wnd.Controller.PackageID;
			wnd.Controller.PackageName = lastParameters.Name ?? wnd.Controller.PackageName;
			wnd.Controller.PackageVersion = lastParameters.Version ?? wnd.Controller.PackageVersion;
			// Unlike the other fields, DeviceName falls back to the MCU's ID rather than to a
			// controller default.
			wnd.Controller.DeviceName = lastParameters.DeviceName ?? mcu.ExpandedMCU.ID;
			// There is no fallback here, so on a first run TargetDirectory is null and CanProceed
			// stays false until the user picks one.
			wnd.Controller.TargetDirectory = lastParameters.TargetDirectory;
			wnd.Controller.Frameworks = frameworks.ToArray();
			wnd.Controller.Samples = samples.ToArray();

			// A null dialog result counts as cancelled, the same as false.
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				throw new OperationCanceledException();

			return new Parameters
			{
				TargetDirectory = wnd.Controller.TargetDirectory,
				ID = wnd.Controller.PackageID,
				Name = wnd.Controller.PackageName,
				Version = wnd.Controller.PackageVersion,
				DeviceName = wnd.Controller.DeviceName,
				Frameworks = frameworks.ArrayWhere(f => f.IsChecked),
				Samples = samples.ArrayWhere(f => f.IsChecked),
			};
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
		}

		public struct Parameters
		{
			public string TargetDirectory;
			public string ID, Name, DeviceName, Version;
			public CopiedFramework[] Frameworks;
			public CopiedSample[] Samples;
		}

		/// <summary>
		/// Wraps only the first framework of the loaded package; LINQ First throws if the package
		/// lists none.
		/// </summary>
		public class CopiedFramework : NotifyPropertyChangedImpl
		{
			public readonly EmbeddedFramework Framework;
			public readonly EmbeddedFrameworkPackage Package;
			public readonly string Directory;
			public readonly string ShortName;

			public override string ToString() => Framework.UserFriendlyName;

			public CopiedFramework(EmbeddedFrameworkPackage pkg, string location, string shortName)
			{
				Package = pkg;
				Framework = pkg.Frameworks.First();
				Directory = location;
				ShortName = shortName;
			}

			/// <summary>
			/// Items start checked, so everything is exported unless the user unticks it.
			/// </summary>
			bool _IsChecked = true;
			public bool IsChecked { get => _IsChecked; set { _IsChecked = value; OnPropertyChanged(nameof(IsChecked)); } }
		}

		public class CopiedSample : NotifyPropertyChangedImpl
		{
			public string ShortName;
			public string BaseDirectory;
			public string[] Frameworks;
			public ChildItemNode[] AllFiles;

			/// <summary>
			/// Stays null when no sources were skipped; two outside sources give "Will skip 2
			/// source(s) outside the main directory.".
			/// </summary>
			public string Warning { get; }
			public override string ToString() => ShortName;

			public CopiedSample(string name, List<ChildItemNode> sources, int outOfDirSources, HashSet<string> references)
			{
				ShortName = name;
				AllFiles = sources.ToArray();
				Frameworks = references.ToArray();
				if (outOfDirSources > 0)
					Warning = string.Format("Will skip {0} source(s) outside the main directory.", outOfDirSources);
			}

			bool _IsChecked = true;
			public bool IsChecked { get => _IsChecked; set { _IsChecked = value; OnPropertyChanged(nameof(IsChecked)); } }
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string PackageID      { get => _PackageID;      set { _PackageID      = value; OnChanged(); } }
			public string PackageName    { get => _PackageName;    set { _PackageName    = value; OnChanged(); } }
			public string PackageVersion { get => _PackageVersion; set { _PackageVersion = value; OnChanged(); } }
			public string DeviceName { get => _DeviceName; set { _DeviceName = value; OnChanged(); } }
			string _PackageID = "com.mycompany.sample_bsp", _PackageName = "Exported BSP", _PackageVersion = "1.0", _DeviceName;
			public string TargetDirectory { get => _TargetDirectory; set { _TargetDirectory = value; OnChanged(); } }
			string _TargetDirectory;

			public CopiedFramework[] Frameworks { get => _Frameworks; set { _Frameworks = value; OnPropertyChanged(nameof(Frameworks)); } }
			CopiedFramework[] _Frameworks;

			public CopiedSample[] Samples { get => _Samples; set { _Samples = value; OnPropertyChanged(nameof(Samples)); } }
			CopiedSample[] _Samples;

			/// <summary>
			/// All five text fields must be non-empty; any one that is null or "" blocks
			/// proceeding.
			/// </summary>
			public bool CanProceed => !string.IsNullOrEmpty(TargetDirectory) && !string.IsNullOrEmpty(PackageID) && !string.IsNullOrEmpty(PackageVersion) && !string.IsNullOrEmpty(DeviceName) && !string.IsNullOrEmpty(PackageName);

			/// <summary>
			/// CallerMemberName supplies the calling property's name, and CanProceed is raised
			/// afterwards so anything bound to it re-evaluates. Frameworks and Samples bypass this
			/// because they do not affect CanProceed.
			/// </summary>
			void OnChanged([CallerMemberName] string propertyName = null)
			{
				OnPropertyChanged(propertyName);
				OnPropertyChanged(nameof(CanProceed));
			}
		}
	}
}
