/// <summary>
/// Hashes a string by XOR-ing each char into a uint state and then multiplying; null hashes to 0.
/// </summary>
internal sealed class Fnv1Hash
{
	internal static uint ComputeHash(string s)
	{
		const uint p = 16777619;
		uint h = 0;
		if (s != null)
		{
			h = 2166136261;
			for (int i = 0; i < s.Length; i++)
				h = (h ^ s[i]) * p;
		}
		return h;
	}
}
