/*
 * Reorders a references list so that BSP references come first, then framework references, then
 * test frameworks, then the rest. Framework references are dropped entirely once any BSP reference
 * exists.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;

class ReferenceGroupingFilter : ReferencesNode
{
	public ReferenceGroupingFilter(ProjectBase defaults, ProjectModel.ReferenceList2 references) : base(defaults, references)
	{
	}

	protected override void FilterChildren(ref IEnumerable<BuildRequest3> items)
	{
		base.FilterChildren(ref items);
		List<BuildRequest3> bsp = new List<BuildRequest3>();
		List<BuildRequest3> frameworks = new List<BuildRequest3>();
		List<BuildRequest3> testFrameworks = new List<BuildRequest3>();
		List<BuildRequest3> others = new List<BuildRequest3>();
		foreach (var item in items)
		{
			if (item is ProjectModel.TargetReference reference)
			{
				var target = reference.To;
				if (target != null)
				{
					switch (target.Host)
					{
						case ProjectConfigurations.LoadedConfiguration _:
							bsp.Add(item);
							continue;
						case ProjectConfigurations.TestConfiguration _:
							testFrameworks.Add(item);
							continue;
						// Case order matters: a StandaloneConfiguration host is matched before the
						// EmbeddedConfiguration case, so it ends up among the others.
						case ProjectConfigurations.StandaloneConfiguration _:
							break;
						case ProjectConfigurations.EmbeddedConfiguration _:
							frameworks.Add(item);
							continue;
					}
				}
			}

			others.Add(item);
		}

		if (bsp.Count > 0)
		{
			frameworks.Clear();
		}

		// With no BSP or test-framework reference the base order is kept. Otherwise, for example,
		// [F, B, X] becomes [B, X].
		if (bsp.Count > 0 || testFrameworks.Count > 0)
		{
			items = bsp.Concat(frameworks).Concat(testFrameworks).Concat(others);
		}
	}
}
