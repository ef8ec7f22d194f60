/// <summary>
/// Chooses sequential execution (0, the default) or parallel execution.
/// </summary>
public enum ExecutionMode : int {
    Sequential = 0,
    Parallel = 1,
}
