/// <summary>
/// XORs each char in, then multiplies, wrapping at 32 bits; null gives 0, and an empty string gives
/// the seed.
/// </summary>
internal sealed class Fnv1aHash
{
    internal static uint ComputeHash(string text)
    {
        uint hash = 0;
        if (text != null)
        {
            hash = 2166136261u;
            for (int i = 0; i < text.Length; i++)
                hash = (text[i] ^ hash) * 16777619u;
        }
        return hash;
    }
}
