/*
 * Nested helper types for ProjectContext4. Several small private classes hold an Owner and extra
 * state so that their instance methods can be handed out as callbacks, and they read the owner's
 * CommandTransformer, Toolchain2, BuildKey and directory mapping when called. The adapter forwards
 * extensibility calls to the owner's settings, output, hosts and variable transformer. The
 * remaining types are plain records, path locations, a lazily built instance holder, a scope
 * release and a throttled upload progress reporter.
 */
using System;
using System.Reflection;
using System.Threading;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using GalleRio;
using MeldeTia.Tools;

partial class ProjectContext4 : ProjectInfo2
{
	/// <summary>
	/// ToString returns only Name, so a string conversion of an item shows its name and not its
	/// Description.
	/// </summary>
	public struct SelectionItem
	{
		public string Name;

		public string Description;

		public override string ToString()
		{
			return Name;
		}
	}

	public struct ParsedOption
	{
		public bool IsEnabled;

		public int Priority;
	}

	/// <summary>
	/// The composite values are bit unions: AddedOrRemoved is Added|Removed (1|4 = 5) and All is
	/// Added|Modified|Removed (7).
	/// </summary>
	[Flags]
	public enum ConstructionFlags : int
	{
		None = 0,

		Added = 1,

		Modified = 2,

		Removed = 4,

		AddedOrRemoved = 5,

		All = 7
	}

	public abstract partial class DirectoryLocation
	{
		/// <summary>
		/// The value is returned verbatim as the relative path, and FullPath is always null, so a
		/// caller that needs an absolute path gets nothing from this kind.
		/// </summary>
		public class FixedLocation : ProjectContext4.DirectoryLocation
		{
			public readonly string Value;

			public FixedLocation(string value)
			{
				this.Value = value;
			}

			public override string RelativePath
			{
				get
				{
					return this.Value;
				}
			}

			public override string FullPath
			{
				get
				{
					return null;
				}
			}
		}

		/// <summary>
		/// With Root "C:\src" and Leaf "inc/sub", RelativePath is "/inc/sub" and FullPath is
		/// "C:\src\inc\sub"; the slash replacement covers the whole joined string, including Root.
		/// </summary>
		public class ComposedLocation : ProjectContext4.DirectoryLocation
		{
			public readonly string Leaf;

			public readonly string Root;

			public ComposedLocation(string root, string leaf)
			{
				this.Root = root;
				this.Leaf = leaf;
			}

			public override string RelativePath
			{
				get
				{
					return "/" + this.Leaf;
				}
			}

			public override string FullPath
			{
				get
				{
					return (this.Root + "\\" + this.Leaf).Replace('/', '\\');
				}
			}
		}

		public abstract string RelativePath
		{
			get;
		}

		public abstract string FullPath
		{
			get;
		}
	}

	public class IncludePathEntry2
	{
		public readonly ProjectContext4.DirectoryLocation Location;

		public readonly string Source;

		public readonly string Destination;

		public IncludePathEntry2(ProjectContext4.DirectoryLocation location, string source, string destination)
		{
			this.Location = location;
			this.Source = source;
			this.Destination = destination;
		}

		/// <summary>
		/// Yields "source =&gt; destination", for example "a =&gt; b".
		/// </summary>
		public override string ToString()
		{
			return this.Source + " => " + this.Destination;
		}
	}

	/// <summary>
	/// Owner and Source must be set before any method runs. The resolver methods ignore their
	/// context argument and read only these fields.
	/// </summary>
	private sealed class VariableContext
	{
		public ProjectContext4 Owner;

		public IEventSource2 Source;

		internal string ConvertLocalPath(string path)
		{
			return this.Owner.DirectoryMapping.LocalSourcePathToGDBSourcePath(path, this.Owner.CommandTransformer, false);
		}

		internal string GetSourceLocation(BuildVariableResolver.ResolveContext context)
		{
			// A null caption becomes an empty string rather than null.
			return this.Source.Caption ?? "";
		}

		internal string GetMountedPath(BuildVariableResolver.ResolveContext context)
		{
			// Takes the directory part of the caption; a null result becomes "".
			return PathUtils.GetDirectoryName(this.Source.Caption) ?? "";
		}

		internal string GetNormalizedPath(BuildVariableResolver.ResolveContext context)
		{
			return PathUtils.GetFileName(this.Source.Caption) ?? "";
		}

		internal string GetLocation(BuildVariableResolver.ResolveContext context)
		{
			return this.Owner.Toolchain2?.Location ?? "";
		}

		internal string GetMakeProgram(BuildVariableResolver.ResolveContext context)
		{
			// If Toolchain2 or ComputedToolchain is null the whole result is null, with no
			// fallback to MakeCommand. MakeCommand is used only when the computed toolchain exists
			// but its Make is null.
			return this.Owner.Toolchain2?.ComputedToolchain?.ConvertPathForExecution(this.Owner.Toolchain2?.ComputedToolchain.Make ?? this.Owner.MakeCommand);
		}

		internal string GetCMakeProgram(BuildVariableResolver.ResolveContext context)
		{
			// Same shape as the make lookup, except that a null CMake falls back to plain "cmake".
			return this.Owner.Toolchain2?.ComputedToolchain?.ConvertPathForExecution(this.Owner.Toolchain2?.ComputedToolchain.CMake ?? "cmake");
		}

		internal string GetBuildDirectory(BuildVariableResolver.ResolveContext context)
		{
			return this.Owner.GetNinjaPath();
		}

		internal string GetToolchainId(BuildVariableResolver.ResolveContext context)
		{
			return this.Owner.BuildKey.ID;
		}

		internal string GetToolchainVersion(BuildVariableResolver.ResolveContext context)
		{
			BSPEngine.ToolchainKey toolchainKey = this.Owner.BuildKey;
			return toolchainKey.Version.ToString();
		}
	}

	private sealed class ConfigurationMatcher
	{
		public string ConfigName;

		/// <summary>
		/// Uses string ==, an ordinal and case-sensitive match against the name that includes the
		/// platform.
		/// </summary>
		internal bool MatchesConfiguration(IVCConfiguration configuration)
		{
			return configuration.NameIncludingPlatform == this.ConfigName;
		}
	}

	private sealed class RemoteCacheContext
	{
		public BuildHelpers.CacheEntry Target;
	}

	private sealed class IncludeSearchState
	{
		public string BaseFolder;

		public string SubFolder;

		public ProjectContext4.RemoteCacheContext Holder;

		/// <summary>
		/// The key is ignored; the location comes from Holder.Target and the two folders, so Holder
		/// must be set first.
		/// </summary>
		internal ProjectContext4.DirectoryLocation.MappedPathInfo CreateLocation(string key)
		{
			return new ProjectContext4.DirectoryLocation.MappedPathInfo(this.Holder.Target, this.BaseFolder, this.SubFolder);
		}
	}

	private sealed class SyncDirectoryFilter
	{
		public ProjectContext4 Owner;

		public DirectorySyncTriggers Triggers;

		internal bool MatchesTrigger(SynchronizedDirectory directory)
		{
			return directory.HasTrigger(this.Triggers);
		}

		internal SynchronizedDirectory ExpandDirectory(SynchronizedDirectory directory)
		{
			return directory.Expand(this.Owner.CommandTransformer);
		}
	}

	protected class ProjectContextAdapter : IVisualGDBProjectContext, IVisualGDBVariables, IVisualGDBOutput
	{
		public ProjectContextAdapter(ProjectContext4 owner)
		{
			this.owner = owner;
		}

		public string ProjectSettingsFile
		{
			get
			{
				return this.owner.ProjectSettings2.SavedFileName;
			}
		}

		public void OutputLine(string message)
		{
			this.owner.WriteLine(message, OutputLineType.Raw);
		}

		/// <summary>
		/// The text goes through string.Format, so a format string with unbalanced braces throws
		/// FormatException.
		/// </summary>
		public void OutputLine(string format, params object[] args)
		{
			this.owner.WriteLine(string.Format(format, args), OutputLineType.Raw);
		}

		public bool VerboseMode
		{
			get
			{
				return DebugOutputFlags.IsVerbose;
			}
		}

		public IVisualGDBTarget LocalTarget
		{
			get
			{
				// Created on first access and cached, so later calls return the same controller.
				if (this.localTarget == null)
				{
					this.localTarget = TargetController.Create();
				}
				return this.localTarget;
			}
		}

		public IVisualGDBTarget BuildTarget
		{
			get
			{
				return this.owner.DefaultHostContext;
			}
		}

		public IVisualGDBTarget DeploymentTarget
		{
			get
			{
				return this.owner.AlternateHostContext;
			}
		}

		/// <summary>
		/// Always connects over SSH; only the host name and user name come from the caller.
		/// </summary>
		public IVisualGDBTarget ConnectToTarget(string Hostname, string Username)
		{
			return this.owner.GetRemoteHost(new RemoteHostSettings
			{
				HostName = Hostname,
				UserName = Username,
				Transport = TransportType.SSH
			}, false);
		}

		public string ExpandVariables(string text)
		{
			return this.owner.CommandTransformer.Transform(text);
		}

		public string GetVariableValue(string Name)
		{
			// Wraps the name as a variable reference, so "X" is transformed as "$(X)".
			return this.owner.CommandTransformer.Transform("$(" + Name + ")");
		}

		public void AddVariable(string Name, string Value)
		{
			this.owner.CommandTransformer.SetValue(Name, Value);
		}

		public object ProjectSettingsObject
		{
			get
			{
				return this.owner.ProjectSettings2;
			}
		}

		private ProjectContext4 owner;

		private TargetController localTarget;
	}

	public class LazyInstance
	{
		private object instance;

		private bool created;

		private Type instanceType;

		public bool Created
		{
			get
			{
				return this.created;
			}
		}

		public LazyInstance(object initialObject, Type useTypeForInstantiation)
		{
			this.instance = initialObject;
			this.instanceType = useTypeForInstantiation;
		}

		/// <summary>
		/// Sets the flag without building anything, for example when an object was supplied to the
		/// constructor.
		/// </summary>
		public void MarkCreated()
		{
			this.created = true;
		}

		public object GetOrCreate(bool create = true)
		{
			// Construction happens only when no instance exists, a type was given and create is
			// true. With create false the current value, possibly null, is returned as is.
			if (this.instance == null && this.instanceType != null && create)
			{
				// Looks up a public parameterless constructor; if none exists the instance stays
				// null and Created is left unchanged.
				ConstructorInfo constructor = this.instanceType.GetConstructor(new Type[0]);
				if (constructor != null)
				{
					this.instance = constructor.Invoke(new object[0]);
				}
				if (this.instance != null)
				{
					this.created = true;
				}
			}
			return this.instance;
		}
	}

	private partial class OwnerScope : IDisposable
	{
		public void Dispose()
		{
			// Clears the owner's activeScope only if it still refers to this scope, so disposing
			// an older scope never clears a newer one.
			Interlocked.CompareExchange<ProjectContext4.OwnerScope>(ref this.owner.activeScope, null, this);
		}
	}

	private class ProgressReporter
	{
		public ProgressReporter(OutputLineHandler2 host)
		{
			this.host = host;
		}

		public void ReportProgress(int uploadedFiles, int totalFiles, long uploadedBytes, long totalBytes)
		{
			// Reports at most once per two seconds and silently drops calls inside that window.
			// lastReport starts at construction time, so nothing is reported during the first two
			// seconds.
			if (this.host != null && (DateTime.Now - this.lastReport).TotalSeconds > 2.0)
			{
				this.lastReport = DateTime.Now;
				// Zero totals switch to a counts-only message, which also avoids dividing by zero
				// in the percentage.
				bool flag = totalBytes == 0L || totalFiles == 0;
				string text;
				if (flag)
				{
					text = string.Format("Uploaded {0} files ({1}B)", uploadedFiles, SizeFormatter.FormatSize(uploadedBytes, false));
				}
				else
				{
					// The percentage uses integer division: 512 of 2048 bytes gives 51200 / 2048 =
					// 25.
					text = string.Format("[{0}%] Uploaded {1}/{2} files ({3}B/{4}B)", new object[]
					{
						uploadedBytes * 100L / totalBytes,
						uploadedFiles,
						totalFiles,
						SizeFormatter.FormatSize(uploadedBytes, false),
						SizeFormatter.FormatSize(totalBytes, false)
					});
				}
				this.host.Invoke(text, OutputLineType.Info);
			}
		}

		private readonly OutputLineHandler2 host;

		private DateTime lastReport = DateTime.Now;
	}
}
