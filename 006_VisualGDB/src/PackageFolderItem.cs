/*
 * A configurable target node that, for a read-only FileConfiguration2 with an owner, also lists
 * the owning target among its extra items.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;

class PackageFolderItem : ConfigurableItemBase, IBootItem
{
	public PackageFolderItem(ProjectBase defaults, ProjectModel.BuildTarget target, bool isGroup = false) : base(defaults, target, isGroup) { }

	protected override void AddExtraItems(ref System.Collections.Generic.IEnumerable<BuildRequest3> items)
	{
		base.AddExtraItems(ref items);

		if (this.Target2.Host is ProjectConfigurations.FileConfiguration2 fileConfig && fileConfig.IsReadOnly && (fileConfig as ProjectConfigurations.ConfigurationBase)?.ConfigOwner != null)
		{
			var list = items.ToList();
			// The owner is inserted right after the first ReferenceList2, so [R, X] becomes [R,
			// owner, X]. When there is no reference list it goes to the front.
			int insertIndex = 0;
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i] is ProjectModel.ReferenceList2)
				{
					insertIndex = i + 1;
					break;
				}
			}
			list.Insert(insertIndex, (fileConfig as ProjectConfigurations.ConfigurationBase).ConfigOwner);
			items = list;
		}
	}
}
