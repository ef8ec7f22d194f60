/*
 * Adapts a Visual C++ project-engine configuration to the GalleRio configuration interface. Simple
 * properties pass straight through to the wrapped VCConfiguration, while rule-based custom
 * properties are reached through its named rule sets. The two conversion methods switch the
 * configuration type and return a wrapper specialised for makefile or MSBuild settings.
 * Design-time builds and property-change notification reach non-public members of the
 * configuration by reflection. Progress and cancellation of a design-time build go through a modal
 * wait dialog.
 */
using System;
using Microsoft.VisualStudio.VCProjectEngine;
using Microsoft.VisualStudio.Project.Build;
using GalleRio;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Project.Immutables;
using Microsoft.VisualStudio.Project.Properties;
using System.Collections.Generic;

class ConfigurationAdapter : GalleRio.IVCConfiguration
{
	/// <summary>
	/// Set to null by Remove, so any member used after Remove throws NullReferenceException.
	/// </summary>
	VCConfiguration c;

	protected ConfigurationAdapter(VCConfiguration c) { this.c = c; }
	public void Remove() { (c.project as VCProject).RemoveConfiguration(c); c = null; }

	/// <summary>
	/// A null name is stored as an empty string; the same holds for NameIncludingPlatform.
	/// </summary>
	public string Name { get { return c.ConfigurationName; } set { if (value == null) value = ""; c.ConfigurationName = value; } }
	public string NameIncludingPlatform { get { return c.Name; } set { if (value == null) value = ""; c.Name = value; } }
	/// <summary>
	/// A configuration counts as a makefile one exactly when its type is typeUnknown, the value
	/// ConvertToMakefileConfiguration writes.
	/// </summary>
	public bool IsMakefileConfiguration { get { return c.ConfigurationType == ConfigurationTypes.typeUnknown; } }
	public string OutputDirectoryName { get { return c.OutputDirectory; } set { c.OutputDirectory = value; } }

	/// <summary>
	/// Changes the underlying configuration type before wrapping it; MakefileConfiguration
	/// overrides this to return itself without changing anything.
	/// </summary>
	public virtual IMakeConfiguration ConvertToMakefileConfiguration()
	{
		c.ConfigurationType = ConfigurationTypes.typeUnknown;
		return new MakefileConfiguration(c);
	}

	public virtual GalleRio.IMSBuildConfiguration ConvertToMSBuildConfiguration()
	{
		c.ConfigurationType = ConfigurationTypes.typeApplication;
		return new MSBuildConfiguration(c);
	}

	/// <summary>
	/// Blanks the include, reference and library directories on the configuration's platform
	/// object, not on this configuration alone.
	/// </summary>
	public void DisableDefaultIncludeDirs() { VCPlatform ws = (VCPlatform)c.Platform; ws.IncludeDirectories = ""; ws.ReferenceDirectories = ""; ws.LibraryDirectories = ""; }

	public string PlatformName { get { return ((VCPlatform)c.Platform).Name; } }

	public string ExpandMacros(string expression) { return c.Evaluate(expression); }

	/// <summary>
	/// The rule set is looked up by name, and a name that yields no IVCRulePropertyStorage raises
	/// ArgumentException; expanded chooses the evaluated value over the raw stored text.
	/// </summary>
	public string GetCustomPropertyValue(string ruleSetName, string key, bool expanded)
	{
		IVCRulePropertyStorage set = c.Rules.Item(ruleSetName) as IVCRulePropertyStorage;
		if (set == null) throw new ArgumentException("Invalid ruleset name: " + ruleSetName);
		if (!expanded) return set.GetUnevaluatedPropertyValue(key);
		return set.GetEvaluatedPropertyValue(key);
	}

	public void SetCustomPropertyValue(string ruleSetName, string key, string value)
	{
		IVCRulePropertyStorage set = c.Rules.Item(ruleSetName) as IVCRulePropertyStorage;
		if (set == null) throw new ArgumentException("Invalid ruleset name: " + ruleSetName);
		set.SetPropertyValue(key, value);
	}

	/// <summary>
	/// Builds with the project's design-time properties plus a DravidorSessionID entry set to a new
	/// GUID, so no two calls pass the same value; every call asks for a clean rebuild.
	/// </summary>
	public async Task<IBuildResult> BuildTargetsAsync(string[] targets, IBuildProject project, CancellationToken cancellationToken)
	{
		Microsoft.VisualStudio.Project.Immutables.IImmutableMap<string, string> ws = project.DesignTimeBuildProperties;
		ws = ws.Add("DravidorSessionID", Guid.NewGuid().ToString());
		var res = await project.BuildAsync(targets, cancellationToken, cleanRebuild: true, globalProperties: ws);
		return res;
	}


	/// <summary>
	/// Exposes per-target MSBuild outputs through the GalleRio interfaces, wrapping each target
	/// result and item as it is read.
	/// </summary>
	class BuildResultWrapper : GalleRio.IMSBuildResultWrapper
	{
		IBuildResult res;

		public BuildResultWrapper(IBuildResult inner) { res = inner; }
		/// <summary>
		/// Indexes the results by target name, so a target that was not among the built results
		/// throws instead of returning null.
		/// </summary>
		public IMSBuildTargetOutput GetTargetOutput(string targetName) { return new TargetOutput(res.MSBuildResult.ResultsByTarget[targetName]); }

		class TargetItem : IMSBuildTargetItem
		{
			Microsoft.Build.Framework.ITaskItem itm;
			public TargetItem(Microsoft.Build.Framework.ITaskItem itm) { this.itm = itm; }
			public string RelativePath { get { return itm.ItemSpec; } }
			public string GetMetadata(string name) { return itm.GetMetadata(name); }
		}

		class TargetOutput : IMSBuildTargetOutput
		{
			Microsoft.Build.Execution.TargetResult res;
			public TargetOutput(Microsoft.Build.Execution.TargetResult res) { this.res = res; }
			/// <summary>
			/// The projection is lazy, so every enumeration creates fresh TargetItem wrappers.
			/// </summary>
			public IEnumerable<IMSBuildTargetItem> Items { get { return res.Items.Select(t => new TargetItem(t)); } }
		}


	}


	/// <summary>
	/// Reads the non-public BuildProject property by reflection, starts the build and blocks in a
	/// modal wait dialog until it returns.
	/// </summary>
	public GalleRio.IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets)
	{
		var x = c.GetType().GetProperty("BuildProject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c);
		var prj = x as IBuildProject;
		CancellationTokenSource src = new CancellationTokenSource();
		var task = BuildTargetsAsync(targets, prj, src.Token);
		var progDlg = new WaitDlg(task, "Querying IntelliSense settings...", src);
		progDlg.ShowDialog();
		// Both a cancel from the dialog and a task still unfinished when the dialog closes surface
		// as OperationCanceledException, so task.Result is read only once the build is done.
		if (progDlg.fCanceled) throw new OperationCanceledException();
		if (!task.IsCompleted) throw new OperationCanceledException();
		return new BuildResultWrapper(task.Result);
	}

	/// <summary>
	/// Returns false instead of throwing when the non-public ProjectPropertiesProvider property
	/// cannot be read or subscribed to.
	/// </summary>
	public bool TryRegisterPropertyChangeHandler(EventHandler OnPropertyChanged)
	{
		try
		{
			var prv = (Microsoft.VisualStudio.Project.Properties.IProjectPropertiesProvider)c.GetType().GetProperty("ProjectPropertiesProvider", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(c);
			prv.ProjectPropertyChanged += async (sender, e) => OnPropertyChanged.Invoke(sender, e);
			return true;
		}
		catch
		{
			return false;
		}
	}
}
