using System;
using System.Globalization;
using System.Linq;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// A reference from one traced item to another one (or to a number), stored as the chain of
	/// partial IDs from the logical root. A reference whose only segment is an integer is a
	/// constant; the default value (no path) is not valid.
	/// </summary>
	public struct TraceableDataItemReference
	{
		public string[] Path;

		public bool IsValid => Path != null && Path.Length > 0 && Path.All(p => !string.IsNullOrEmpty(p));

		public bool IsConstant => TryToConstant().HasValue;

		/// <summary>
		/// The last path segment, that is the name of the referenced item or the constant's text.
		/// </summary>
		public string UserFriendlyShortName => Path == null || Path.Length == 0 ? null : Path[Path.Length - 1];

		/// <summary>
		/// The constant value, or null when the reference is not a single integer segment.
		/// </summary>
		public long? TryToConstant()
		{
			if (Path == null || Path.Length != 1 || Path[0] == null)
				return null;
			string text = Path[0].Trim();
			long value;
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				if (long.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
					return value;
				return null;
			}
			if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				return value;
			return null;
		}

		public long ToConstant()
		{
			long? value = TryToConstant();
			if (!value.HasValue)
				throw new InvalidOperationException("'" + this + "' is not a constant");
			return value.Value;
		}

		/// <summary>
		/// A reference made of the first <paramref name="length"/> segments of this one.
		/// </summary>
		public TraceableDataItemReference MakeShorterReference(int length)
		{
			if (Path == null)
				return default(TraceableDataItemReference);
			if (length < 0 || length > Path.Length)
				throw new ArgumentOutOfRangeException(nameof(length));
			string[] path = new string[length];
			Array.Copy(Path, path, length);
			return new TraceableDataItemReference { Path = path };
		}

		public string AsString(string separator) => Path == null ? "" : string.Join(separator, Path);

		/// <summary>
		/// A reference typed in by the user: one segment holding the trimmed text, or no path for
		/// empty text.
		/// </summary>
		public static TraceableDataItemReference FromSimpleString(string text)
		{
			if (string.IsNullOrWhiteSpace(text))
				return default(TraceableDataItemReference);
			return new TraceableDataItemReference { Path = new[] { text.Trim() } };
		}

		public override string ToString() => AsString(".");
	}
}
