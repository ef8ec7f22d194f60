/// <summary>
/// Settable register values, 32-bit Eax and Ebx and 64-bit R registers, plus Clone; TypeMap links
/// it to two program header types.
/// </summary>
[TypeMap(typeof(ProgramHeader32), typeof(ProgramHeader64))]
public interface IRegisterSet {
    uint Eax { get; set; }
    uint Ebx { get; set; }
    ulong Rax { get; set; }
    ulong Rbx { get; set; }
    ulong Rcx { get; set; }
    ulong Rdx { get; set; }
    ulong Rsi { get; set; }
    ulong Rdi { get; set; }
    IRegisterSet Clone();
}
