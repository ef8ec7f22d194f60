/// <summary>
/// Returns true only for the StepKind2 values Finish and Abort.
/// </summary>
public static class RangeExtensions{public static bool IsOverlapping(this StepKind2 kind){return kind == StepKind2.Finish || kind == StepKind2.Abort;}}
