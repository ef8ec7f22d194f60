/*
 * Enumerations that the BSP engine's interfaces pass around, such as debug start modes,
 * debug-method capability bits, output line kinds, toolchain path styles and GDB async modes.
 */
namespace BSPEngine
{
    public enum AddressWidth
    {
        Address32Bits = 0,
    }

    public enum ArgumentEscapingMode
    {
        Normal = 0,
        Advanced = 1,
    }

    public enum ClassifiedLineKind
    {
        Normal = 0,
        Info = 1,
        Warning = 2,
        Error = 3,
    }

    public enum CommandLineOptionType
    {
        NoArgument = 0,
        ArgumentFollows = 1,
    }

    /// <summary>
    /// The values 1, 2, 4, 8 and 16 each use their own bit, so LiveMemory | VirtualStops gives 5
    /// and both stay readable; None (0) means no bits are set.
    /// </summary>
    public enum DebugMethodControllerCapabilities
    {
        None = 0,
        LiveMemory = 1,
        InstructionTracing = 2,
        VirtualStops = 4,
        RemoteHosting = 8,
        Tracing = 16,
    }

    public enum DebugSessionExitReason
    {
        TerminateAll = 0,
        DetachAll = 1,
    }

    /// <summary>
    /// This is the value IDebugStartService.Mode reports to a debug method as it starts.
    /// </summary>
    public enum EmbeddedDebugMode
    {
        Normal = 0,
        ProgramWithoutDebugging = 1,
        Attach = 2,
        ConnectionTest = 3,
    }

    public enum EmbeddedToolchainPathStyle
    {
        Auto = 0,
        CygwinCygdrive = 1,
        MinGWSingleLetterFolder = 2,
    }

    public enum GDBAsyncMode
    {
        Sync = 0,
        Async = 1,
        AsyncWithTemporaryBreaks = 2,
    }
}
