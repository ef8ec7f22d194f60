/// <summary>
/// Callback taking a GdbSession and a StopRecord.
/// </summary>
public delegate void PipeDataHandler(GdbSession session, StopRecord record);
