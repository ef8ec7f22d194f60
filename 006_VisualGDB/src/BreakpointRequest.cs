using VisualGDBExtensibility;

/// <summary>
/// What a new breakpoint should stop at: a source line, a function, an address, an expression the
/// debugger resolves, or a variable to watch.
/// </summary>
public abstract class BreakpointRequest
{
    public class BySourceLocation : BreakpointRequest
    {
        public RawSourceLocation Location;

        /// <summary>
        /// Null for a breakpoint that always stops.
        /// </summary>
        public string Condition;
    }

    public class ByFunction : BreakpointRequest
    {
        public string Function;

        /// <summary>
        /// The distance in lines from the start of the function.
        /// </summary>
        public int Line;
    }

    public class ByAddress : BreakpointRequest
    {
        public ulong Address;

        /// <summary>
        /// The breakpoint is the target of a step rather than one the user set.
        /// </summary>
        public bool IsStepTarget;
    }

    public class ByExpression : BreakpointRequest
    {
        public string Expression;
    }

    public class ByVariable : BreakpointRequest
    {
        public string Name;
    }
}
