using System.Linq;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// The compiler flags of one file as a list of shared chunks; AllFlags joins them in order.
	/// Two flag lists are equal when their chunks are.
	/// </summary>
	public class CompilerFlagsForJalsaVio
	{
		public readonly CompilerFlagChunkForJalsaVio[] Sets;

		public CompilerFlagsForJalsaVio(CompilerFlagChunkForJalsaVio[] sets)
		{
			Sets = (sets ?? new CompilerFlagChunkForJalsaVio[0]).Where(s => s != null).ToArray();
		}

		public static implicit operator CompilerFlagsForJalsaVio(CompilerFlagChunkForJalsaVio chunk) => chunk?.ToFlagCollection();

		public string[] AllFlags => Sets.SelectMany(s => s.Flags).ToArray();

		public bool IsEmpty => Sets.All(s => s.IsEmpty);

		/// <summary>
		/// A new list with chunk appended; this one is left unchanged.
		/// </summary>
		/// <summary>All the flags of the sets, in order, as one set.</summary>
		public CompilerFlagChunkForJalsaVio MergeToSingleSet() => new CompilerFlagChunkForJalsaVio(AllFlags);

		public CompilerFlagsForJalsaVio Concat(CompilerFlagChunkForJalsaVio chunk) => new CompilerFlagsForJalsaVio(Sets.Concat(new[] { chunk }).ToArray());

		public override bool Equals(object obj) => obj is CompilerFlagsForJalsaVio other && Sets.SequenceEqual(other.Sets);

		public override int GetHashCode()
		{
			int hash = Sets.Length;
			foreach (var s in Sets)
				hash = hash * 31 + s.GetHashCode();
			return hash;
		}
	}
}
