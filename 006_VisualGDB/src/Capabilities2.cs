/// <summary>
/// Three capability values, each a distinct power of two.
/// </summary>
public enum Capabilities2
{
    Flag1 = 1,
    Flag2 = 2,
    Flag4 = 4,
}
