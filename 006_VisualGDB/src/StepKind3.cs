/// <summary>
/// Stepping actions stored as an int. Default is zero, followed by Over, Into, Out, Continue and
/// Stop.
/// </summary>
public enum StepKind3 : int
{
    Default = 0,
    Over = 1,
    Into = 2,
    Out = 3,
    Continue = 4,
    Stop = 5,
}
