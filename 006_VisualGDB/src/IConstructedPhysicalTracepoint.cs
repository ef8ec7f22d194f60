/// <summary>
/// A tracepoint set in the debugged program whose events are being recorded into a trace store.
/// </summary>
public interface IConstructedPhysicalTracepoint
{
}
