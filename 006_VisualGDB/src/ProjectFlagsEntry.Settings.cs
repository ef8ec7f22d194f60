internal partial class ProjectFlagsEntry
{
    /// <summary>
    /// What a new flags statement would be made from. The flags come from the board definition
    /// and the statement is read-only, so no statement is ever made from it: it only completes
    /// the statement builder's type pair.
    /// </summary>
    public class Settings
    {
    }
}
