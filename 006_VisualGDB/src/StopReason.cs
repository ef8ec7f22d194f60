/// <summary>
/// Why the debugged program stopped, one subclass per kind of stop, each with the thread that
/// stopped.
/// </summary>
public abstract class StopReason
{
    public readonly int ThreadId;

    protected StopReason(int threadId)
    {
        ThreadId = threadId;
    }

    public class Stopped : StopReason
    {
        public Stopped(int threadId) : base(threadId) { }
    }

    public class ProcessExited : StopReason
    {
        public ProcessExited(int threadId) : base(threadId) { }
    }

    public class EntryPointReached : StopReason
    {
        public EntryPointReached(int threadId) : base(threadId) { }
    }

    public class StepComplete : StopReason
    {
        public StepComplete(int threadId) : base(threadId) { }
    }

    public class BreakpointHit : StopReason
    {
        public readonly BreakpointKind Kind;

        /// <summary>
        /// The debugger's breakpoint number; -1 when the stop names no breakpoint.
        /// </summary>
        public readonly int Number;
        public readonly object UserData;

        /// <summary>
        /// The address that triggered a data breakpoint, when the debugger reports one.
        /// </summary>
        public readonly ulong? Address;

        public BreakpointHit(int threadId, BreakpointKind kind, int number, object userData, ulong? address) : base(threadId)
        {
            Kind = kind;
            Number = number;
            UserData = userData;
            Address = address;
        }
    }

    public class ExceptionRaised : StopReason
    {
        public readonly ExceptionKind Kind;

        /// <summary>
        /// The faulting address as the debugger printed it; null when it gave none.
        /// </summary>
        public readonly string FaultAddress;

        public ExceptionRaised(int threadId, ExceptionKind kind, string faultAddress) : base(threadId)
        {
            Kind = kind;
            FaultAddress = faultAddress;
        }
    }
}
