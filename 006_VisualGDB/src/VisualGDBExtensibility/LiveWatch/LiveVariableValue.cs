using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// The bytes of a live variable as read at one time. Generation is the number of the polling
	/// pass that read them (-1 for a direct read). The default value holds no bytes and is invalid.
	/// </summary>
	public struct LiveVariableValue
	{
		public readonly DateTime Timestamp;
		public readonly int Generation;
		public readonly byte[] Value;

		public LiveVariableValue(DateTime timestamp, int generation, byte[] value)
		{
			Timestamp = timestamp;
			Generation = generation;
			Value = value;
		}

		public bool IsValid => Value != null;

		/// <summary>
		/// The first (up to) 8 bytes as a little-endian unsigned number; 0 for an invalid value.
		/// </summary>
		public ulong ToUlong()
		{
			ulong result = 0;
			if (Value == null)
				return result;
			int count = Math.Min(Value.Length, 8);
			for (int i = count - 1; i >= 0; i--)
				result = (result << 8) | Value[i];
			return result;
		}

		public override string ToString() => IsValid ? BitConverter.ToString(Value) : "(no value)";
	}
}
