/*
 * Adjusts the child list of a BSP node for board configurations. When the configuration is a
 * FileConfiguration2 with its b flag set and a non-null b entry, that entry is inserted into the
 * children the base class produced. It goes right after the first ProjectNode2 child, or at the
 * front if there is none.
 */
using System.Collections.Generic;
using System.Linq;

class BoardBspNode : BspNodeBase, IBootItem
{
    public BoardBspNode(ProjectBase owner, ProjectModel.BuildTarget header, bool isLocked = false)
        : base(owner, header, isLocked)
    {
    }

    protected override void AddChildren(ref IEnumerable<BuildRequest3> akx)
    {
        base.AddChildren(ref akx);

        if (h.h1 is ProjectConfigurations.FileConfiguration2 l && l.b && ((ProjectConfigurations.ConfigurationBase)l).b != null)
        {
            var items = akx.ToList();
            int insertPos = 0;
            // Example: children [X, ProjectNode2, Y] give insertPos 2, so the entry lands between
            // ProjectNode2 and Y. With no ProjectNode2, insertPos stays 0.
            for (int i = 0; i < items.Count; i++)
                if (items[i] is ProjectModel.ProjectNode2)
                {
                    insertPos = i + 1;
                    break;
                }
            items.Insert(insertPos, (BuildRequest3)((ProjectConfigurations.ConfigurationBase)l).b);
            akx = items;
        }
    }
}
