using System.Windows.Forms;

internal class ControlParentLookup
{
    /// <summary>
    /// The walk begins at the parent, so the control itself is never returned. Returns null when no
    /// ancestor is a ProjectContextProvider.
    /// </summary>
    public static ProjectContextProvider FindAncestor(Control control)
    {
        for (Control parent = control.Parent; parent != null; parent = parent.Parent)
        {
            ProjectContextProvider provider = parent as ProjectContextProvider;
            if (provider != null)
                return provider;
        }
        return null;
    }
}
