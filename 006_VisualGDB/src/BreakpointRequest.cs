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

        /// <summary>
        /// The file path as the IDE gave it, before it was mapped to the debugger's path.
        /// </summary>
        public string UnresolvedPath;

        public BySourceLocation()
        {
        }

        public BySourceLocation(RawSourceLocation location, string unresolvedPath)
        {
            Location = location;
            UnresolvedPath = unresolvedPath;
        }
    }

    public class ByFunction : BreakpointRequest
    {
        public string Function;

        /// <summary>
        /// The distance in lines from the start of the function.
        /// </summary>
        public int Line;

        public ByFunction()
        {
        }

        public ByFunction(string function, int line)
        {
            Function = function;
            Line = line;
        }
    }

    public class ByAddress : BreakpointRequest
    {
        public ulong Address;

        /// <summary>
        /// The breakpoint is the target of a step rather than one the user set.
        /// </summary>
        public bool IsStepTarget;

        public ByAddress()
        {
        }

        public ByAddress(ulong address, bool isStepTarget)
        {
            Address = address;
            IsStepTarget = isStepTarget;
        }
    }

    public class ByExpression : BreakpointRequest
    {
        public string Expression;

        public ByExpression()
        {
        }

        public ByExpression(string expression)
        {
            Expression = expression;
        }
    }

    public class ByVariable : BreakpointRequest
    {
        public string Name;

        public ByVariable()
        {
        }

        public ByVariable(string name)
        {
            Name = name;
        }
    }
}
