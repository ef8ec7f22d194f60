/// <summary>
/// Settable numeric fields that TypeMap ties to the Symbol32 and Symbol64 types.
/// </summary>
[TypeMap(typeof(Symbol32), typeof(Symbol64))]
public interface IRegisterValues
{
    uint Offset { get; set; }
    byte Width { get; set; }
    byte Shift { get; set; }
    ushort Id { get; set; }
    ulong Mask { get; set; }
    ulong Value { get; set; }
}
