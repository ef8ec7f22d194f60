/// <summary>
/// Pairs a name with a 64-bit address, and ToString shows the two together.
/// </summary>
public struct NamedAddress {
    public readonly string Name;
    public readonly ulong Address;
    public NamedAddress(string name, ulong address) {
        this.Name = name;
        this.Address = address;
    }

    public override string ToString() {
        // The address prints as lowercase hex of at least eight digits, e.g. "main @0x00401000".
        return string.Format("{0} @0x{1:x8}", this.Name, this.Address);
    }
}
