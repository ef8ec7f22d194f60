using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// Where a tracepoint is set, in the text form the location resolver builds (source file, line
	/// and the text of the line), so that it can be stored in settings and trace files and found
	/// again after the file changes. The default value (no text) is not a valid location.
	/// </summary>
	public struct PersistentTracepointLocation : IEquatable<PersistentTracepointLocation>
	{
		public string Value;

		public PersistentTracepointLocation(string value)
		{
			Value = value;
		}

		public bool IsValid => !string.IsNullOrEmpty(Value);

		public bool Equals(PersistentTracepointLocation other) => string.Equals(Value, other.Value, StringComparison.Ordinal);

		public override bool Equals(object obj) => obj is PersistentTracepointLocation other && Equals(other);

		public override int GetHashCode() => Value == null ? 0 : StringComparer.Ordinal.GetHashCode(Value);

		public static bool operator ==(PersistentTracepointLocation left, PersistentTracepointLocation right) => left.Equals(right);

		public static bool operator !=(PersistentTracepointLocation left, PersistentTracepointLocation right) => !left.Equals(right);

		public override string ToString() => Value ?? "";

		/// <summary>
		/// The text is stored as its index in the shared string table, -1 for an invalid location.
		/// </summary>
		internal void Serialize(BinaryDataWriter writer, ResourceLookups.LookupSource strings)
		{
			writer.WriteInt32(IsValid ? strings.IndexOf(Value) : -1);
		}

		internal static PersistentTracepointLocation Deserialize(ref ArchiveSource source, ResourceLookups.ByteTextReader strings)
		{
			int index = source.ReadInt();
			return index < 0 ? default(PersistentTracepointLocation) : new PersistentTracepointLocation(strings.LookupName(index));
		}
	}
}
