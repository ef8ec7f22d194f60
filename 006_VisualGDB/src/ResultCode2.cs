/// <summary>
/// Result code with a single value, Default, equal to zero.
/// </summary>
public enum ResultCode2 : int
{
    Default = 0,
}
