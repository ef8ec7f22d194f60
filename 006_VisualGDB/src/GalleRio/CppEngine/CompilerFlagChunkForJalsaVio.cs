using System.Collections.Generic;
using System.Linq;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// A run of compiler flags that many files share. Chunks compare by their flags, so equal
	/// chunks can share one cache entry.
	/// </summary>
	public class CompilerFlagChunkForJalsaVio
	{
		public readonly string[] Flags;

		/// <summary>
		/// The given flags come first, followed by those of inheritedFlags, if any.
		/// </summary>
		public CompilerFlagChunkForJalsaVio(IEnumerable<string> flags, CompilerFlagChunkForJalsaVio inheritedFlags = null)
		{
			var own = flags ?? Enumerable.Empty<string>();
			Flags = (inheritedFlags == null ? own : own.Concat(inheritedFlags.Flags)).ToArray();
		}

		public bool IsEmpty => Flags.Length == 0;

		public CompilerFlagsForJalsaVio ToFlagCollection() => new CompilerFlagsForJalsaVio(new[] { this });

		public override bool Equals(object obj) => obj is CompilerFlagChunkForJalsaVio other && Flags.SequenceEqual(other.Flags);

		public override int GetHashCode()
		{
			int hash = Flags.Length;
			foreach (var f in Flags)
				hash = hash * 31 + (f?.GetHashCode() ?? 0);
			return hash;
		}
	}
}
