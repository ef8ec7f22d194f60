/// <summary>
/// The register values of one stack frame together with the register layout they were read in.
/// The default value (no registers) stands for a frame whose registers could not be read.
/// </summary>
public struct ChildrenResult
{
    public readonly MiSession.RegisterLayout arch;
    public readonly ChildEntry[] registers;

    public ChildrenResult(MiSession.RegisterLayout arch, ChildEntry[] registers)
    {
        this.arch = arch;
        this.registers = registers;
    }

    /// <summary>
    /// One register: its name and its value as the debugger printed it.
    /// </summary>
    public struct ChildEntry
    {
        public readonly string Name;
        public readonly string Value;

        public ChildEntry(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
