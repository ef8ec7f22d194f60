using System;

/// <summary>
/// The number the trace target gives a tracepoint it has set; events and requests name the
/// tracepoint by it.
/// </summary>
public struct TracepointHandle : IEquatable<TracepointHandle>
{
	public readonly ulong Value;

	public TracepointHandle(ulong value)
	{
		Value = value;
	}

	public bool Equals(TracepointHandle other) => Value == other.Value;

	public override bool Equals(object obj) => obj is TracepointHandle other && Equals(other);

	public override int GetHashCode() => Value.GetHashCode();

	public override string ToString() => "tracepoint #" + Value;
}
