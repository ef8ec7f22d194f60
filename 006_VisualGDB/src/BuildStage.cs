/// <summary>
/// Integer build stages from Idle (0) through Completed (4), numbered in that order.
/// </summary>
public enum BuildStage : int {
    Idle = 0,
    Preparing = 1,
    Compiling = 2,
    Linking = 3,
    Completed = 4,
}
