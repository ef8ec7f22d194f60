/*
 * Wraps a Visual C++ project-engine configuration behind the GalleRio configuration interface.
 * Names, the output directory, platform directories, macro evaluation and rule-based custom
 * properties all go straight to the wrapped object. The conversion methods change the
 * configuration type and return the makefile or MSBuild subclass. Design-time builds reach
 * non-public members by reflection, run the requested targets with a fresh session ID while a
 * modal progress dialog waits, and expose target outputs through nested wrappers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.ProjectSystem.Properties;
using System.Runtime.InteropServices;
using System.Reflection;

using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.ProjectSystem.Build;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

class VCConfigurationWrapper: GalleRio.IVCConfiguration
{
	private Microsoft.VisualStudio.VCProjectEngine.VCConfiguration _impl;

	protected VCConfigurationWrapper(Microsoft.VisualStudio.VCProjectEngine.VCConfiguration cfg) { _impl = cfg; }
	/// <summary>
	/// Removes the wrapped configuration from its owning project and then clears the reference held
	/// here.
	/// </summary>
	public void Remove()
	{
		var prj = _impl.project as Microsoft.VisualStudio.VCProjectEngine.VCProject;
		prj.RemoveConfiguration(_impl);
		_impl = null;
	}

	public string Name { get { return _impl.ConfigurationName; } set { if (value == null) value = ""; _impl.ConfigurationName = value; } }
	public string NameIncludingPlatform { get { return _impl.Name; } set { if (value == null) value = ""; _impl.Name = value; } }
	/// <summary>
	/// A configuration counts as makefile-based when its type is typeUnknown, which is the same
	/// value ConvertToMakefileConfiguration writes.
	/// </summary>
	public bool IsMakefileConfiguration { get { return _impl.ConfigurationType == Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes.typeUnknown; } }
	public string OutputDirectoryName {get{return _impl.OutputDirectory;} set{ _impl.OutputDirectory = value; }}
	/// <summary>
	/// The type is changed before the new wrapper is built; subclasses override this to return
	/// themselves.
	/// </summary>
	public virtual GalleRio.IMakeConfiguration ConvertToMakefileConfiguration()
	{
		_impl.ConfigurationType = Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes.typeUnknown;
		return new MakefileConfiguration(_impl);
	}
	public virtual GalleRio.IMSBuildConfiguration ConvertToMSBuildConfiguration()
	{
		_impl.ConfigurationType = Microsoft.VisualStudio.VCProjectEngine.ConfigurationTypes.typeApplication;
		return new MSBuildConfiguration(_impl);
	}
	public void DisableDefaultIncludeDirs()
	{
		Microsoft.VisualStudio.VCProjectEngine.VCPlatform plt = (Microsoft.VisualStudio.VCProjectEngine.VCPlatform)_impl.Platform;
		plt.IncludeDirectories = "";
		plt.ReferenceDirectories = "";
		plt.LibraryDirectories = "";
	}

	public string PlatformName { get { return ((Microsoft.VisualStudio.VCProjectEngine.VCPlatform)_impl.Platform).Name; } }

	public string ExpandMacros(string str) { return _impl.Evaluate(str); }
	/// <summary>
	/// The rule is looked up by name and must expose rule property storage, or ArgumentException
	/// names the rule. doEvaluate chooses between the evaluated value and the raw stored one.
	/// </summary>
	public string GetCustomPropertyValue(string ruleName, string propertyName, bool doEvaluate)
	{
		Microsoft.VisualStudio.VCProjectEngine.IVCRulePropertyStorage st = _impl.Rules.Item(ruleName) as Microsoft.VisualStudio.VCProjectEngine.IVCRulePropertyStorage;
		if (st == null)
			throw new ArgumentException("Invalid ruleset name: " + ruleName);
		if (!doEvaluate)
			return st.GetUnevaluatedPropertyValue(propertyName);
		return st.GetEvaluatedPropertyValue(propertyName);
	}
	public void SetCustomPropertyValue(string ruleName, string propertyName, string value)
	{
		Microsoft.VisualStudio.VCProjectEngine.IVCRulePropertyStorage st = _impl.Rules.Item(ruleName) as Microsoft.VisualStudio.VCProjectEngine.IVCRulePropertyStorage;
		if (st == null)
			throw new ArgumentException("Invalid ruleset name: " + ruleName);
		st.SetPropertyValue(propertyName, value);
	}

	/// <summary>
	/// GetDesignTimeBuildPropertiesAsync is found by name and called with no arguments or with the
	/// token, depending on how many parameters it declares; any other count throws. Its task must
	/// yield an immutable string dictionary.
	/// </summary>
	public async Task<IBuildResult> RunDesignTimeBuildAsync(string[] targets, IBuildProject buildProject, CancellationToken cancellationToken)
	{
		var method0 = buildProject.GetType().GetMethod("GetDesignTimeBuildPropertiesAsync");
		if (method0 == null)
			throw new Exception("No method GetDesignTimeBuildPropertiesAsync");

		Task t;
		if (method0.GetParameters().Length == 0)
			t = method0.Invoke(buildProject, new object[0]) as Task;
		else if (method0.GetParameters().Length == 1)
			t = method0.Invoke(buildProject, new object[] { cancellationToken }) as Task;
		else 
			throw new Exception("Unexpected arguments to GetDesignTimeBuildPropertiesAsync");

		var dictTask = t as Task<IImmutableDictionary<string, string>>;
		if (dictTask == null)			
			throw new Exception("Failed to get a task object for GetDesignTimeBuildPropertiesAsync");
					
		var dt = await dictTask;
		// Add returns a new dictionary, so the result is reassigned; a new GUID is generated on
		// every call.
		dt = dt.Add("DravidorSessionID", Guid.NewGuid().ToString());
		var r = await buildProject.BuildAsync(
				requestedTargets: (System.Collections.Generic.IEnumerable<string>)targets,
				cancellationToken: cancellationToken,
				onlyTargetsAfterMe:  true, additionalData: dt);

		return r;
	}

	/// <summary>
	/// The build project is read from a non-public property. A cancel press or an unfinished task
	/// both end in OperationCanceledException, and a faulted task rethrows through Result as
	/// AggregateException.
	/// </summary>
	public GalleRio.IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets)
	{
		var bp1 = _impl.GetType().GetProperty("BuildProject", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_impl, new object[] { } ) as IBuildProject;
		var tcs = new CancellationTokenSource();
		var task = RunDesignTimeBuildAsync(targets,  bp1, tcs.Token);
		var wf = new Progress(task, "Querying IntelliSense settings...", tcs);
		wf.ShowDialog();
		if (wf.cancelPressed)
			throw new OperationCanceledException();
		if (!task.IsCompleted)
			throw new OperationCanceledException();
		return new BuildResultWrapper(task.Result);
	}

	/// <summary>
	/// Any failure in the reflection lookup or the cast is caught and reported as false; on success
	/// each property-changed event is forwarded to the handler.
	/// </summary>
	public bool TryRegisterPropertyChangeHandler(EventHandler handler)
	{
		try
		{
			var pp = _impl.GetType().GetProperty("ProjectPropertiesProvider", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_impl, new object[] { }) as IProjectPropertiesProvider;
			pp.ProjectPropertyChanged += async (s, a) =>
			{
				handler(s, a);
			};
			return true;
		}
		catch
		{
			return false;
		}
	}

	private class BuildResultWrapper : GalleRio.IMSBuildResultWrapper
	{
		IBuildResult result;
		public BuildResultWrapper(IBuildResult r) { result = r; }
		/// <summary>
		/// ResultsByTarget is indexed directly, so a name missing from the build result throws
		/// KeyNotFoundException.
		/// </summary>
		public GalleRio.IMSBuildTargetOutput GetTargetOutput(string name)
		{
			return new TargetOutput(result.MSBuildResult.ResultsByTarget[name]);
		}

		class TargetItem : GalleRio.IMSBuildTargetItem
		{
			Microsoft.Build.Framework.ITaskItem _impl;
			public TargetItem(Microsoft.Build.Framework.ITaskItem it) { _impl = it;}
			public string RelativePath { get { return _impl.ItemSpec; } }
			public string GetMetadata(string name) { return _impl.GetMetadata(name); }
		}

		class TargetOutput : GalleRio.IMSBuildTargetOutput
		{
			Microsoft.Build.Execution.TargetResult _impl;
			public TargetOutput(Microsoft.Build.Execution.TargetResult tr) { _impl = tr; }
			public IEnumerable<GalleRio.IMSBuildTargetItem> Items
			{
				get
				{
					// The projection is lazy, so each enumeration builds fresh TargetItem
					// wrappers.
					return _impl.Items.Select(it => new TargetItem(it));
				}
			}
		}
	}
}
