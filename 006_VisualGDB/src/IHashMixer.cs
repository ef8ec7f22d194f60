/// <summary>
/// Folds one byte into a 64-bit hash and returns the new hash.
/// </summary>
public interface IHashMixer
{
    ulong Combine(ulong hash, byte value);
}
