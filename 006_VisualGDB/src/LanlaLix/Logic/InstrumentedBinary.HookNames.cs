/// <summary>
/// The hook functions the instrumented binary calls; they are never instrumented themselves.
/// </summary>
public partial class InstrumentedBinary
{
	public const string InstrumentingProfilerHookName = "DravidorInstrumentingProfilerHook";
	public const string TimingRecorderHookName = "DravidorTimingRecorderHook";
	public const string StackVerifierHookName = "DravidorStackVerifierHook";
	public const string TimingRecorderAndStackVerifierHookName = "DravidorTimingRecorderAndStackVerifierHook";
}
