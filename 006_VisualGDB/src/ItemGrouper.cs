/*
 * Reorders the children that the base grouping produced, by the configuration type behind each
 * TargetReference. Loaded BSP configurations come first, then other embedded configurations that
 * are not FrameworkReference, then test configurations, then everything else. When any loaded BSP
 * is present, the other embedded entries are dropped. If there is neither a loaded nor a test
 * entry, the original sequence is left untouched.
 */
using System.Collections.Generic;
using System.Linq;

class ItemGrouper : ItemGroupingBase
{
    public ItemGrouper(ProjectBase owner, ProjectModel.ProjectNode2 header)
        : base(owner, header)
    {
    }

    protected override void GroupItems(ref IEnumerable<BuildRequest3> akx)
    {
        base.GroupItems(ref akx);

        var allItems = new List<BuildRequest3>();
        var nonBSPEntries = new List<BuildRequest3>();
        var frameworkEntries = new List<BuildRequest3>();
        var restEntries = new List<BuildRequest3>();
        foreach (var item in akx)
        {
            // Items that are not a TargetReference, or that have a null c, give null here and go
            // to restEntries.
            TargetHost data = (item as ProjectModel.TargetReference)?.c?.h1;
            if (data is ProjectConfigurations.LoadedConfiguration)
                allItems.Add(item);
            else if (data is ProjectConfigurations.TestConfiguration)
                frameworkEntries.Add(item);
            else if (data is ProjectConfigurations.EmbeddedConfiguration && !(data is ProjectConfigurations.FrameworkReference))
                nonBSPEntries.Add(item);
            else
                restEntries.Add(item);
        }
        // Example: [Test, Loaded, Embedded, Other] becomes [Loaded, Test, Other], because Embedded
        // is removed once a Loaded entry exists.
        if (allItems.Count > 0)
            nonBSPEntries.Clear();
        if (allItems.Count > 0 || frameworkEntries.Count > 0)
            akx = allItems.Concat(nonBSPEntries).Concat(frameworkEntries).Concat(restEntries);
    }
}
