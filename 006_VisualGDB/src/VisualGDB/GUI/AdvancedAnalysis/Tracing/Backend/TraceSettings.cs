using System.Linq;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// The saved trace configuration of one top-level traced item of a tracepoint: the item's
	/// unique ID, how deep it is traced, the view chosen for it and the references that view
	/// needs. Stored with the tracepoint and in trace files.
	/// </summary>
	public class TraceSettings
	{
		public string ID;
		public VariableTraceMode Mode;
		public string ViewID;
		public TraceableDataItemReference[] References;

		/// <summary>
		/// Strings go through the shared string table; a missing string is stored as -1.
		/// </summary>
		internal void Serialize(BinaryDataWriter writer, ResourceLookups.LookupSource strings)
		{
			writer.WriteInt32(IndexOf(strings, ID));
			writer.WriteInt32((int)Mode);
			writer.WriteInt32(IndexOf(strings, ViewID));
			writer.WriteInt32(References?.Length ?? -1);
			foreach (var reference in References ?? new TraceableDataItemReference[0])
			{
				writer.WriteInt32(reference.Path?.Length ?? -1);
				foreach (var segment in reference.Path ?? new string[0])
					writer.WriteInt32(IndexOf(strings, segment));
			}
		}

		/// <summary>
		/// Reads a count followed by that many settings, as TracepointState writes them.
		/// </summary>
		internal static TraceSettings[] Deserialize(ref ArchiveSource source, ResourceLookups.ByteTextReader strings)
		{
			int count = source.ReadInt();
			var result = new TraceSettings[count];
			for (int i = 0; i < count; i++)
			{
				var settings = new TraceSettings();
				settings.ID = Lookup(strings, source.ReadInt());
				settings.Mode = (VariableTraceMode)source.ReadInt();
				settings.ViewID = Lookup(strings, source.ReadInt());
				int referenceCount = source.ReadInt();
				if (referenceCount >= 0)
				{
					settings.References = new TraceableDataItemReference[referenceCount];
					for (int j = 0; j < referenceCount; j++)
					{
						int segmentCount = source.ReadInt();
						if (segmentCount < 0)
							continue;
						var path = new string[segmentCount];
						for (int k = 0; k < segmentCount; k++)
							path[k] = Lookup(strings, source.ReadInt());
						settings.References[j] = new TraceableDataItemReference { Path = path };
					}
				}
				result[i] = settings;
			}
			return result;
		}

		public bool Equals(TraceSettings other)
		{
			if (other == null)
				return false;
			if (ID != other.ID || Mode != other.Mode || ViewID != other.ViewID)
				return false;
			if ((References == null) != (other.References == null))
				return false;
			if (References == null)
				return true;
			if (References.Length != other.References.Length)
				return false;
			for (int i = 0; i < References.Length; i++)
			{
				string[] left = References[i].Path, right = other.References[i].Path;
				if ((left == null) != (right == null))
					return false;
				if (left != null && !left.SequenceEqual(right))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Two configurations are equal when they hold equal settings in the same order; two null
		/// arrays are equal, a null and an empty one are not.
		/// </summary>
		public static bool AreEqual(TraceSettings[] left, TraceSettings[] right)
		{
			if (left == null || right == null)
				return left == right;
			if (left.Length != right.Length)
				return false;
			for (int i = 0; i < left.Length; i++)
			{
				if (left[i] == null ? right[i] != null : !left[i].Equals(right[i]))
					return false;
			}
			return true;
		}

		static int IndexOf(ResourceLookups.LookupSource strings, string text) => text == null ? -1 : strings.IndexOf(text);

		static string Lookup(ResourceLookups.ByteTextReader strings, int index) => index < 0 ? null : strings.LookupName(index);

		public override string ToString() => ID + ": " + Mode;
	}
}
