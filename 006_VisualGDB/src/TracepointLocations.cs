/*
 * Defines two resolved tracepoint location kinds with value equality. One is identified by a name
 * and line, the other by a handle and a pending flag, so equal locations match and hash alike in
 * collections; ToString shows only the name or handle.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;

public static class TracepointLocations
{
	public class NamedTracepointLocation : BSPEngine.Tracing.ResolvedTracepointLocation
	{
		public readonly string Name;
		public readonly int Line;

		public NamedTracepointLocation(string name, int line)
		{
			Name = name;
			Line = line;
		}

		public override bool Equals(object obj)
		{
			var other = obj as NamedTracepointLocation;
			// The as-cast makes any object of another type unequal, including the other location
			// kind.
			if (other != null)
				return Name == other.Name && Line == other.Line;
			else
				return false;
		}

		public override int GetHashCode()
		{
			int hashCode = -2130344453;
			// Field hashes are folded in with a fixed multiplier, and EqualityComparer hashes a
			// null Name as zero.
			hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Name);
			hashCode = hashCode * -1521134295 + Line.GetHashCode();
			return hashCode;
		}

		public override string ToString()
		{
			return Name;
		}
	}

	public class HandleTracepointLocation : BSPEngine.Tracing.ResolvedTracepointLocation
	{
		public readonly TracepointHandle Handle;
		/// <summary>
		/// This flag takes part in equality, so the same handle counts as two locations when
		/// pending and when not.
		/// </summary>
		public readonly bool IsPending;

		public HandleTracepointLocation(TracepointHandle handle, bool isPending)
		{
			Handle = handle;
			IsPending = isPending;
		}

		public override bool Equals(object obj)
		{
			var other = obj as HandleTracepointLocation;
			if (other != null)
				return Handle.Equals(other.Handle) && IsPending == other.IsPending;
			else
				return false;
		}

		public override int GetHashCode()
		{
			int hashCode = 1950319193;
			hashCode = hashCode * -1521134295 + Handle.GetHashCode();
			hashCode = hashCode * -1521134295 + IsPending.GetHashCode();
			return hashCode;
		}

		public override string ToString()
		{
			return Handle.ToString();
		}
	}
}
