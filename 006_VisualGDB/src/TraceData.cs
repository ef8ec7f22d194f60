/// <summary>
/// The bytes a trace event recorded for one traced field; IsChecked tells whether the event
/// recorded the field at all.
/// </summary>
public struct TraceData
{
	public readonly byte[] Bytes;

	public TraceData(byte[] bytes)
	{
		Bytes = bytes;
	}

	public bool IsChecked => Bytes != null;
}
