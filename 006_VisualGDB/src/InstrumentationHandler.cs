/// <summary>
/// Called when the profiler turns the instrumentation of the debugged program on or off.
/// </summary>
public delegate void InstrumentationHandler(object sender, bool enabled);
