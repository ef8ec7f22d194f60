using System.Windows.Forms;

internal class ControlParentLookup
{
    /// <summary>
    /// The walk begins at the parent, so the control itself is never returned. Returns null when no
    /// ancestor is an IProjectContextSource.
    /// </summary>
    public static IProjectContextSource FindAncestor(Control control)
    {
        for (Control parent = control.Parent; parent != null; parent = parent.Parent)
        {
            IProjectContextSource provider = parent as IProjectContextSource;
            if (provider != null)
                return provider;
        }
        return null;
    }
}
