
/// <summary>
/// Holds static readonly OperationTitle instances that pair the console log category with fixed
/// labels for code jumps, navigation, go-to, code map, tree explorer and refactoring; each is built
/// once when the type initializes and shared by all callers.
/// </summary>
public static class NavigationLabels
{
    public static readonly OperationTitle JumpsTitle = new OperationTitle(LogCategory.Console, "CodeJumps");
    public static readonly OperationTitle NavigationTitle = new OperationTitle(LogCategory.Console, "CodeJumps Navigation");
    public static readonly OperationTitle GoToTitle = new OperationTitle(LogCategory.Console, "Go to");
    public static readonly OperationTitle CodeMapTitle = new OperationTitle(LogCategory.Console, "Code Map");
    public static readonly OperationTitle TreeExplorerTitle = new OperationTitle(LogCategory.Console, "Tree Explorer");
    public static readonly OperationTitle RefactoringTitle = new OperationTitle(LogCategory.Console, "Refactoring");
}
