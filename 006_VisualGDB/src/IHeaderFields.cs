/// <summary>
/// Exposes header fields as settable properties of 16, 32 and 64 bits, plus the read-only IsValid
/// and IsReadOnly.
/// </summary>
[TypeMap(typeof(ElfHeader32), typeof(ElfHeader64))]
public interface IHeaderFields
{
    ushort Flags { get; set; }
    ushort SectionCount { get; set; }
    uint Offset { get; set; }
    /// <summary>
    /// Size, Address and Length are ulong. Assigning a wider value to a ushort or uint field needs
    /// an explicit cast, and an unchecked cast drops the high bits.
    /// </summary>
    ulong Size { get; set; }
    ulong Address { get; set; }
    ulong Length { get; set; }
    uint Checksum { get; set; }
    ushort Major { get; set; }
    ushort Minor { get; set; }
    ushort Build { get; set; }
    ushort Revision { get; set; }
    ushort Type { get; set; }
    ushort Machine { get; set; }
    /// <summary>
    /// IsValid and IsReadOnly have getters only, so they cannot be set through this interface.
    /// </summary>
    bool IsValid { get; }
    bool IsReadOnly { get; }
}
