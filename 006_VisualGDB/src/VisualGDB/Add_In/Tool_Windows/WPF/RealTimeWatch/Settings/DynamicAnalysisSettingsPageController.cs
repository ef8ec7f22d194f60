/*
 * A property-page controller that hosts DynamicAnalysisSettingsPage, loads the dynamic analysis
 * part of EmbeddedDebugSubsystemSettings into it, and copies the page's values back on export.
 * TryUpdateProjectContext has to run before ImportSettings, because it stores the project context
 * and target type that the import checks. ImportSettings first checks for a debug method with live
 * memory support and stops if none exists. After that, it fills the RTOS, profiler-framework and
 * stack-usage sections in separate try blocks, so one failing section only sets its own error
 * text. Fix requests from the page become project transforms raised through
 * OneWayTransformRequested.
 */
using BSPEngine;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Forms;
using MeldeTia.Tools;
using VisualGDB.Add_In;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Properties;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	class DynamicAnalysisSettingsPageController : IWpfHost, IPropertyPage, IWindowRequests
	{
		DynamicAnalysisSettingsPage _Page = new DynamicAnalysisSettingsPage();
		/// <summary>
		/// No WinForms control is offered; the host receives the page through WPFControl instead.
		/// </summary>
		public System.Windows.Forms.Control Control { get { return null; } }
		public System.Windows.UIElement WPFControl => _Page;
		public AutoSizeKind AutoSizeMode { get { return AutoSizeKind.GrowAndShrink; } }

		ProjectContext3 _ProjectContext;
		TargetType2 _TargetType;

		public event SettingsChangedHandler SettingsChanged;

		public DynamicAnalysisSettingsPageController()
		{
			_Page.SettingsChanged += _Page_SettingsChanged;
			// FixStackUsage is handed over as the transform body, so it runs with the
			// configuration view and context supplied by the handler.
			_Page.FixStackUsage += (s, e) => OneWayTransformRequested(this, FixStackUsage);
			_Page.FixRelocations += (s, e) => EnableRelocationRecords();
		}

		public event NodeActionHandler OneWayTransformRequested;
		public event ActionHandler RequestCloseWindowAndRunProjectAction;

		/// <summary>
		/// The fix action attached to the missing-framework error. It applies the relocation linker
		/// settings inside a transform, captures the project item there, and then enables the
		/// profiler framework on that item.
		/// </summary>
		void ReferenceProfilerFramework()
		{
			IProjectConfiguration iprj = null;

			ProjectFileUtils.GetPrimaryMapping(_ProjectContext, (IBspSession)_ProjectContext.BuildContext);

			OneWayTransformRequested(this, delegate (IProjectConfigurationView icfg, ProjectContext3 newContext, CompletionFlag fctx)
			{
				iprj = icfg.Item;

				newContext.UpdateRecords(LinkerSettings.RelocationSettings, null);
				newContext.ApplyPendingChanges(icfg.Item, null);

				fctx.MarkCompleted();
			});

			// If the transform delegate has not run by this point, iprj is still null and the
			// framework cannot be enabled.
			if (iprj == null)
				throw new Exception("Could get an IDE Project Object for the current project");
			ProjectFileUtils.EnableFramework(iprj, (IBspSession)_ProjectContext.BuildContext, true);
		}

		/// <summary>
		/// The fix requested by the instrumentation control; it applies the relocation linker
		/// settings and then asks the user to rebuild.
		/// </summary>
		void EnableRelocationRecords()
		{
			OneWayTransformRequested(this, delegate (IProjectConfigurationView icfg, ProjectContext3 newContext, CompletionFlag fctx)
			{
				newContext.UpdateRecords(LinkerSettings.RelocationSettings, null);
				newContext.ApplyPendingChanges(icfg.Item, null);
			});

			MessageDialogs.ShowInfo("Project properties updated. Please build your project and reopen this window.");
		}

		void FixStackUsage(IProjectConfigurationView icfg, ProjectContext3 newContext, CompletionFlag fctx)
		{
			newContext.UpdateRecords(LinkerSettings.StackUsageSettings, null);
			newContext.ApplyPendingChanges(icfg.Item, null);

			MessageDialogs.ShowInfo("Project properties updated. Please build your project and reopen this window.");
		}

		private void _Page_SettingsChanged(object sender, RoutedEventArgs e)
		{
			// Every page edit is reported with ProjectOptionFlags.None.
			SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
		}

		public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
		{
			var settings = TypedCast.Cast<EmbeddedDebugSubsystemSettings>(settingsObject);

			settings.DynamicAnalysisSettings.RealTimeWatch = _Page.RealTimeWatchSettings;
			settings.DynamicAnalysisSettings.StackVerifier = _Page.StackVerifierSettings;
			settings.DynamicAnalysisSettings.InstrumentedFunctions = _Page.InstrumentedFunctionSettings;
			// RTOSFeatures is exported as null when no RTOS was detected or the profile lists no
			// features.
			settings.DynamicAnalysisSettings.RTOSFeatures = _Page.RTOSAnalysisFeatures?.Features?.Select(f => new LanlaLix.Logic.RTOSFeatureSetting { FeatureID = f.ID, Enabled = f.IsEnabled })?.ToArray();
		}

		public void ImportSettings(object settingsObject, object pendingChanges)
		{
			IBspSession embeddedContext = _ProjectContext.BuildContext as IBspSession;

			// Non-ARM targets get only the error text; the method returns before any saved
			// settings reach the page.
			if (_TargetType != TargetType2.ARM)
			{
				_Page.RealTimeAnalysisError = "Dynamic analysis is only supported for ARM targets";
				return;
			}

			if (_ProjectContext == null)
				return;

			if (embeddedContext == null)
				return;

			var settings = TypedCast.Cast<EmbeddedDebugSubsystemSettings>(settingsObject);

			try
			{
				var subsystem = _ProjectContext.TryGetGlobalData<DebugSubsystemHandle>(false);
				if (subsystem == null)
					throw new Exception("Embedded debugger settings can only be used with embedded debug subsystem!");

				var enginemapping = subsystem.TryGetActiveDebugMethod(_ProjectContext, embeddedContext.Target);
				// Either a live memory engine or a controller is enough; only a method with
				// neither counts as unsupported.
				if (enginemapping?.LiveMemoryEngine == null && enginemapping?.Controller == null)
					throw new Exception("Dynamic analysis is only supported for ARM targets and debug methods with Live Variable support");
				// Clears any error left by an earlier import.
				_Page.RealTimeAnalysisError = null;
			}
			catch (Exception ex)
			{
				// Without a usable debug method the remaining sections are skipped; the saved
				// settings are still loaded so that exporting keeps them.
				_Page.RealTimeAnalysisError = ex.Message;
				_Page.InstrumentedFunctionSettings = settings.DynamicAnalysisSettings.InstrumentedFunctions;
				_Page.StackVerifierSettings = settings.DynamicAnalysisSettings.StackVerifier ?? new LanlaLix.Logic.StackVerifierSettings();
				_Page.RealTimeWatchSettings = settings.DynamicAnalysisSettings.RealTimeWatch ?? new LanlaLix.Logic.RealTimeWatchSettings();
				return;
			}

			try
			{
				var elfFile = _ProjectContext.ExecutablePath;
				if (!File.Exists(elfFile))
					throw new Exception(Path.GetFileName(elfFile) + " does not exist. Cannot detect RTOS.");

				using (var elf = new DwarfReader(elfFile, null, null))
				{
					// The RTOS profile is chosen from the set of symbol names in the executable
					// together with its ELF machine type.
					var profile = PluginLoader.FindBestRtosProfile(elf.ReadSymbols(ReadOptions.Default).Select(k => k.Name).ToHashSet(null), elf.Header.Machine);
					if (profile == null)
						throw new Exception("No RTOS detected in " + Path.GetFileName(elfFile));

					// Saved feature choices are keyed by FeatureID, so RTOSFeatureList can apply
					// them over each feature's default.
					_Page.RTOSAnalysisFeatures = new RTOSFeatureList(profile, CollectionUtilities.ToDictionaryByPair(settings.DynamicAnalysisSettings.RTOSFeatures, s => new KeyValuePair<string, bool>(s.FeatureID, s.Enabled)));
				}
				_Page.MissingRTOSError = null;
			}
			catch (Exception ex)
			{
				_Page.MissingRTOSError = ex.Message;
				// Clearing the list hides stale features from an earlier import and makes export
				// write null RTOSFeatures.
				_Page.RTOSAnalysisFeatures = null;
			}

			try
			{
				_Page.InstrumentationError = null;
				// A null Frameworks or IDs collection is treated the same as a project that does
				// not reference the framework.
				if (embeddedContext.Frameworks?.IDs?.FirstOrDefault(id => id == "com.dravidor.embedded.semihosting_and_profiler") == null)
					_Page.InstrumentationError = new Common_GUI.WPF.GUIFixableError("The project does not reference the profiler framework.",
						"Add reference automatically.", ReferenceProfilerFramework);
				else
				{
					// ELFFile and the instrumented-function settings are set only when the
					// framework is referenced; otherwise the page shows the fixable error instead.
					_Page.ELFFile = _ProjectContext.ExecutablePath;
					_Page.InstrumentedFunctionSettings = settings.DynamicAnalysisSettings.InstrumentedFunctions;
				}
			}
			catch (Exception ex)
			{
				_Page.InstrumentationError = new Common_GUI.WPF.GUIFixableError(ex);
			}

			try
			{
				var files = _ProjectContext.CreateStackUsageDatabase();
				Logger.Log3.WriteLine("Stack usage database: " + files.Summary);
				// A search failure is only logged, and StackReportFilesMissing keeps its previous
				// value.
				_Page.StackReportFilesMissing = files.IsEmpty;
			}
			catch (Exception ex)
			{
				Logger.Log3.WriteException(ex, "failed to search for stack usage files");
			}

			// Missing saved sections are replaced with fresh default objects, so both properties
			// are non-null after a successful import.
			_Page.StackVerifierSettings = settings.DynamicAnalysisSettings.StackVerifier ?? new LanlaLix.Logic.StackVerifierSettings();
			_Page.RealTimeWatchSettings = settings.DynamicAnalysisSettings.RealTimeWatch ?? new LanlaLix.Logic.RealTimeWatchSettings();
		}

		public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
		{
			// Non-embedded projects are rejected here, before any state changes.
			if (!(newProjectContext.BuildContext is IBspSession cfg))
				throw new Exception("Embedded debugger can only be used with embedded projects!");
			_ProjectContext = newProjectContext;
			// A missing BSP or toolchain passes null to GetTargetType.
			_TargetType = DebugSubsystemHandle.GetTargetType(cfg.Target.BSP?.Toolchain?.Toolchain);
			return true;
		}

		/// <summary>
		/// The provider that lists this page as "Dynamic Analysis", with SortOrder setting its
		/// position among the other pages. CreatePropertyPage sets the project context right away,
		/// so the controller is ready for ImportSettings.
		/// </summary>
		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 3145738;
			public Image Icon => Resources.chart32;
			public string Title => "Dynamic Analysis";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var ret = new DynamicAnalysisSettingsPageController();
				ret.TryUpdateProjectContext(newProjectContext, ctx2);
				return ret;
			}
		}
	}
}
