/// <summary>
/// Bytes read from the target's memory and the address the first of them was read at.
/// </summary>
public class RegisterSet
{
    public readonly ulong Address;
    public readonly byte[] Data;

    public RegisterSet(ulong address, byte[] data)
    {
        Address = address;
        Data = data;
    }
}
