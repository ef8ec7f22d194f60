/// <summary>
/// Visual Kernel debugger session.
/// </summary>
public partial class DebuggerSession : GdbSessionBase
{
    /// <summary>
    /// Execution state flags.
    /// </summary>
    public struct ExecutionState
    {
        /// <summary>
        /// Flags are independent; both default to false.
        /// </summary>
        public bool IsActive;
        public bool IsLocked;
    }


    /// <summary>
    /// Source location information
    /// </summary>
    public struct SourceLocation
    {
        public string File;
        /// <summary>
        /// Defaults to zero and File to null in an unset location.
        /// </summary>
        public int Line;
    };
}
