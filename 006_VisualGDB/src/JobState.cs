/// <summary>
/// Four states with fixed numbers; None is zero, so an unset JobState field reads as None.
/// </summary>
internal enum JobState
{
    None = 0,
    Pending = 1,
    Running = 2,
    Completed = 3,
}
