/// <summary>
/// Holds the selected grid node, which callers can both read and set.
/// </summary>
public interface ISelectionHost {
    GridNode SelectedNode {
        get;
        set;
    }
}
