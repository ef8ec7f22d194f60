/*
 * Registers a project-system debug launcher that starts debugging through a custom engine.
 * CanLaunchAsync always returns true. QueryDebugTargetsAsync reads the project's full path and its
 * Platform dimension, then asks AddInController for an options string plus engine and port
 * supplier GUIDs. It returns those in one settings object with a Custom launch operation, and
 * every other setting is a fixed constant.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.ProjectSystem.Debuggers;
using Microsoft.VisualStudio.ProjectSystem.Utilities.DebuggerProviders;
using Microsoft.VisualStudio.ProjectSystem.VS.Debuggers;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.ProjectSystem;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace VisualGDBDebugService
{
	[ExportDebugger("VisualGDBDebugger")]
	public class VisualGDBDebugLauncher : DebugLaunchProviderBase
	{
		public override async Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions)
		{
			return true;
		}

		public override async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
		{
			string projectDir = ConfiguredProject.UnconfiguredProject.FullPath;
			// The dimensions indexer throws if the configuration has no Platform dimension.
			string platform = ConfiguredProject.ProjectConfiguration.Dimensions["Platform"];

			Guid engineGUID,portGUID;
			// The engine and port supplier GUIDs come back as out parameters alongside the options
			// string passed to the engine.
			string engineOptions=AddInController.GetProjectLaunchXml(projectDir, platform, out engineGUID, out portGUID);

			// Always exactly one launch target.
			return new IDebugLaunchSettings[] {new DebugLaunchSettings(engineGUID,portGUID,engineOptions,launchOptions)};
		}

		/// <summary>
		/// Only the engine GUID, port supplier GUID, engine options and launch options vary between
		/// instances; every other member returns a constant.
		/// </summary>
		class DebugLaunchSettings : IDebugLaunchSettings
		{
			private Guid debugEngineGuid;
			private string engineOptions;
			private Guid portSupplierGuid;
			private DebugLaunchOptions _LaunchOptions;

			public DebugLaunchSettings(Guid debugEngineGuid, Guid portSupplierGuid, string engineOptions, DebugLaunchOptions launchOptions)
			{
				this.debugEngineGuid = debugEngineGuid;
				this.portSupplierGuid = portSupplierGuid;
				this.engineOptions = engineOptions;
				_LaunchOptions = launchOptions;
			}

			public IList<Guid> AdditionalDebugEngines => null;

			public string Arguments => "";

			public string CurrentDirectory => "";

			public IDictionary<string, string> Environment => null;

			public string Executable => "unused.exe";

			public Guid LaunchDebugEngineGuid => debugEngineGuid;

			public DebugLaunchOperation LaunchOperation => DebugLaunchOperation.Custom;

			public DebugLaunchOptions LaunchOptions => _LaunchOptions;

			public string Options => engineOptions;

			public string PortName => "$default";

			public Guid PortSupplierGuid => portSupplierGuid;

			public int ProcessId => 0;

			public Guid ProcessLanguageGuid => Guid.Empty;

			public string RemoteMachine => null;

			public bool SendToOutputWindow => false;

			public IntPtr StandardErrorHandle => IntPtr.Zero;

			public IntPtr StandardInputHandle => IntPtr.Zero;

			public IntPtr StandardOutputHandle => IntPtr.Zero;

			public object Unknown => null;

			/// <summary>
			/// Each read returns a new default instance.
			/// </summary>
			public VsAppPackageLaunchInfo AppPackageLaunchInfo => new VsAppPackageLaunchInfo();

			public IVsHierarchy Project => null;
		}

	}
}
