/// <summary>
/// Hashes a string by XORing each char into a 32-bit state and multiplying by a fixed constant;
/// null gives 0.
/// </summary>
internal sealed class FnvHash
{
    internal static uint Fnv1a(string a)
    {
        uint c = default;
        if (a != null)
        {
            c = 2166136261u;
            for (int i = 0; i < a.Length; i++)
                c = (a[i] ^ c) * 16777619u;
        }
        return c;
    }
}
