
/// <summary>
/// Display titles for the navigation views. Each is built once, when the class is first used, and
/// the fields are never reassigned.
/// </summary>
public static class NavigationLabels
{
    public static readonly tb2 JumpsTitle = new tb2(LogCategory.Console, "CodeJumps");
    public static readonly tb2 NavigationTitle = new tb2(LogCategory.Console, "CodeJumps Navigation");
    public static readonly tb2 GoToTitle = new tb2(LogCategory.Console, "Go to");
    public static readonly tb2 CodeMapTitle = new tb2(LogCategory.Console, "Code Map");
    public static readonly tb2 TreeExplorerTitle = new tb2(LogCategory.Console, "Tree Explorer");
    public static readonly tb2 RefactoringTitle = new tb2(LogCategory.Console, "Refactoring");
}
