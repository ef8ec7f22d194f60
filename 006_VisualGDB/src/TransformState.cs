/// <summary>
/// What a transformer of tool output found in a line besides its text: a progress value (0 to 1)
/// when HasProgress is set, and whether the line was consumed, so that it is not shown.
/// </summary>
internal struct TransformState
{
	public bool HasProgress;
	public double Progress;
	public bool Consumed;
}
