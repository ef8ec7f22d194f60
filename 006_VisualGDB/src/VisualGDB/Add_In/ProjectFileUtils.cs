using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using GalleRio;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// Changes to an embedded project's framework references made from outside the framework
	/// pages: the profiler framework (semihosting and profiler) that dynamic analysis needs is
	/// looked up for the project's device and referenced in (or removed from) its embedded profile.
	/// </summary>
	internal static class ProjectFileUtils
	{
		/// <summary>
		/// The ID the dynamic analysis page looks for among the project's framework references.
		/// </summary>
		public const string ProfilerFrameworkID = "com.dravidor.embedded.semihosting_and_profiler";

		/// <summary>
		/// The profiler framework as it maps onto the project's device (the BSP's own copy first,
		/// then the shared ones for its toolchain); throws when the device has none, so nothing is
		/// changed for a project that could not use it.
		/// </summary>
		public static EmbeddedFramework GetPrimaryMapping(ProjectContext3 context, IBspSession session)
		{
			if (context == null)
				throw new ArgumentNullException(nameof(context));
			if (session == null)
				throw new Exception("The project is not an embedded project");
			return FindProfilerFramework(session, out _);
		}

		static EmbeddedFramework FindProfilerFramework(IBspSession session, out List<EmbeddedFramework> known)
		{
			var mcu = session.Target ?? throw new Exception("Failed to load the device of the project");
			known = ManageFrameworkReferencesWindow.CollectFrameworks(mcu);
			return known.FirstOrDefault(fw => string.Equals(fw.ID, ProfilerFrameworkID, StringComparison.InvariantCultureIgnoreCase))
				?? known.FirstOrDefault(fw => string.Equals(fw.ClassID, ProfilerFrameworkID, StringComparison.InvariantCultureIgnoreCase))
				?? throw new Exception("The profiler framework (" + ProfilerFrameworkID + ") is not available for " + (mcu.ExpandedMCU?.ID ?? "the device of the project"));
		}

		/// <summary>
		/// References the profiler framework (with the frameworks it requires) in the project's
		/// embedded profile, or with enable=false removes its reference; the session writes the new
		/// list into the profile under an edit lock on the given IDE project.
		/// </summary>
		public static void EnableFramework(IProjectConfiguration project, IBspSession session, bool enable)
		{
			if (project == null)
				throw new ArgumentNullException(nameof(project));
			if (session == null)
				throw new Exception("The project is not an embedded project");

			var framework = FindProfilerFramework(session, out var known);
			var model = session.GetState() as ConfigurationModel ?? new ConfigurationModel();
			var old = model.Frameworks ?? session.Frameworks ?? new ConfiguredFrameworkSet();
			var ids = new List<string>(old.IDs ?? new string[0]);
			var comparer = StringComparer.InvariantCultureIgnoreCase;

			if (enable)
			{
				// The framework itself goes in under its ID, which is what the page checks for.
				var added = ManageFrameworkReferencesWindow.WithRequiredFrameworks(new[] { framework }, known)
					.Select(id => comparer.Equals(id, framework.IDForReferenceList) ? framework.ID : id);
				foreach (var id in added)
					if (id != null && !ids.Contains(id, comparer))
						ids.Add(id);
			}
			else
				ids.RemoveAll(id => comparer.Equals(id, framework.ID) || (framework.ClassID != null && comparer.Equals(id, framework.ClassID)));

			if (new HashSet<string>(ids, comparer).SetEquals(old.IDs ?? new string[0]))
				return;

			model.Frameworks = new ConfiguredFrameworkSet { IDs = ids.ToArray(), Config = old.Config };
			using (var editContext = project.GetEditContext(null))
				session.SetState(new FrameworkEditContext(project, editContext), model);
		}

		/// <summary>
		/// The IDE project the framework list is written for; no project context is at hand here,
		/// and the embedded session reads only the model it is given.
		/// </summary>
		class FrameworkEditContext : IBuildContext
		{
			public FrameworkEditContext(IProjectConfiguration configuration, IProjectEditContext editContext)
			{
				Configuration = configuration;
				EditContext = editContext;
			}

			public ProjectContext4 Project => null;
			public IProjectEditContext EditContext { get; }
			public IProjectConfiguration Configuration { get; }

			/// <summary>A framework change picks no toolchain, so a descriptor is refused.</summary>
			public void UpdateToolchainDescriptor(ToolchainDescriptor descriptor)
			{
				if (descriptor != null)
					throw new InvalidOperationException("A framework reference change cannot set the toolchain");
			}
		}
	}
}
