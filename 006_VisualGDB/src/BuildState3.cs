/// <summary>
/// Build states stored as an int. Unknown is zero, so default(BuildState3) is Unknown.
/// </summary>
public enum BuildState3 : int
{
    Unknown = 0,
    Ready = 1,
    Building = 2,
    Failed = 3,
}
