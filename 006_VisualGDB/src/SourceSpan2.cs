/// <summary>
/// Pairs a span kind with start and end offsets; Describe prints them colon-separated.
/// </summary>
public struct SourceSpan2
{
  public BuildStage2 Kind;
  public int Start;
  public int End;

  public string Describe() => string.Format("{0}:{1}:{2}", (int) this.Kind, this.Start, this.End);
}
