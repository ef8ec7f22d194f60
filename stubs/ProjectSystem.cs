// Stand-in for the IDE's project system (the Common Project System assemblies that come with the
// IDE; no package registry serves them). Only the members the add-in's debug launcher and MSBuild
// configuration wrapper call are here; the IDE supplies the real types at run time.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell.Interop;

namespace Microsoft.VisualStudio.ProjectSystem
{
	/// <summary>A project as loaded by the project system, before a configuration is chosen.</summary>
	public interface UnconfiguredProject
	{
		string FullPath { get; }
	}

	/// <summary>A configuration of a project: its dimensions ("Configuration", "Platform", ...).</summary>
	public interface ProjectConfiguration
	{
		string Name { get; }
		IImmutableDictionary<string, string> Dimensions { get; }
	}

	/// <summary>A project in one of its configurations.</summary>
	public interface ConfiguredProject
	{
		UnconfiguredProject UnconfiguredProject { get; }
		ProjectConfiguration ProjectConfiguration { get; }
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.Build
{
	public enum BuildRequestPriority
	{
		Low = 0,
		Normal = 10,
		High = 20,
	}

	/// <summary>The result of a build the project system ran.</summary>
	public interface IBuildResult
	{
		Microsoft.Build.Execution.BuildResult MSBuildResult { get; }
	}

	/// <summary>Runs builds of a configured project.</summary>
	public interface IBuildProject
	{
		Task<IImmutableDictionary<string, string>> GetDesignTimeBuildPropertiesAsync();

		Task<IBuildResult> BuildAsync(IEnumerable<string> targets, CancellationToken cancellationToken, bool includeDesignTimeBuildProperties, IImmutableDictionary<string, string> globalProperties, IEnumerable<Microsoft.Build.Framework.ILogger> loggers, BuildRequestPriority priority, object buildRequestData, object hostServices);
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.Properties
{
	/// <summary>An event handler that runs asynchronously.</summary>
	public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs args) where TEventArgs : EventArgs;

	public class ProjectPropertyChangedEventArgs : EventArgs
	{
		public string PropertyName { get; set; }
	}

	/// <summary>Gives access to a project's properties and tells when they change.</summary>
	public interface IProjectPropertiesProvider
	{
		event AsyncEventHandler<ProjectPropertyChangedEventArgs> ProjectPropertyChanged;
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.Debuggers
{
	/// <summary>How a debug session is launched (F5, Ctrl+F5, profiling...).</summary>
	[Flags]
	public enum DebugLaunchOptions
	{
		None = 0,
		NoDebug = 1,
		Profiling = 4,
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.VS.Debuggers
{
	using Microsoft.VisualStudio.ProjectSystem.Debuggers;

	/// <summary>How the debugger starts the target.</summary>
	public enum DebugLaunchOperation
	{
		CreateProcess = 0,
		AlreadyRunning = 1,
		Custom = 2,
	}

	/// <summary>One target for the debugger to launch, as a launch provider describes it.</summary>
	public interface IDebugLaunchSettings
	{
		IList<Guid> AdditionalDebugEngines { get; }
		string Arguments { get; }
		string CurrentDirectory { get; }
		IDictionary<string, string> Environment { get; }
		string Executable { get; }
		Guid LaunchDebugEngineGuid { get; }
		DebugLaunchOperation LaunchOperation { get; }
		DebugLaunchOptions LaunchOptions { get; }
		string Options { get; }
		string PortName { get; }
		Guid PortSupplierGuid { get; }
		int ProcessId { get; }
		Guid ProcessLanguageGuid { get; }
		string RemoteMachine { get; }
		bool SendToOutputWindow { get; }
		IntPtr StandardErrorHandle { get; }
		IntPtr StandardInputHandle { get; }
		IntPtr StandardOutputHandle { get; }
		object Unknown { get; }
		VsAppPackageLaunchInfo AppPackageLaunchInfo { get; }
		IVsHierarchy Project { get; }
	}

	/// <summary>Base of a debug launch provider of a project type; the project system sets ConfiguredProject.</summary>
	public abstract class DebugLaunchProviderBase
	{
		[Import]
		public ConfiguredProject ConfiguredProject { get; set; }

		public abstract Task<bool> CanLaunchAsync(DebugLaunchOptions launchOptions);

		public abstract Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions);
	}
}

namespace Microsoft.VisualStudio.ProjectSystem.Utilities.DebuggerProviders
{
	/// <summary>Exports a launch provider as the debugger with the given rule name.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public sealed class ExportDebuggerAttribute : ExportAttribute
	{
		public ExportDebuggerAttribute(string ruleName)
			: base(typeof(Microsoft.VisualStudio.ProjectSystem.VS.Debuggers.DebugLaunchProviderBase))
		{
			RuleName = ruleName;
		}

		public string RuleName { get; }
	}
}
