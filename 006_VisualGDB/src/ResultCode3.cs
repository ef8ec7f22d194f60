/// <summary>
/// Integer result code with a single named value, Failed, equal to -2.
/// </summary>
public enum ResultCode3 : int
{
    Failed = -2
}
