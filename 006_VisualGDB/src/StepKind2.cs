/// <summary>
/// Step states numbered zero to eight, with Idle as the default zero.
/// </summary>
public enum StepKind2 : int {
    Idle = 0,
    Start = 1,
    Pause = 2,
    Resume = 3,
    Stop = 4,
    Skip = 5,
    Retry = 6,
    Finish = 7,
    Abort = 8,
}
