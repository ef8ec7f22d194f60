using System;

namespace MeldeTia.Tools
{
	/// <summary>
	/// Turns the text of a setting or a file entry into a member of the enum T. Only the names of
	/// the enum's members are accepted, case-sensitively; numbers and unknown names give null.
	/// </summary>
	public class EnumConverter<T> where T : struct
	{
		/// <summary>The shared instance, for callers that take the converter as an object.</summary>
		public static readonly EnumConverter<T> Default = new EnumConverter<T>();

		/// <summary>The member named <paramref name="text"/>; null for null, numbers or unknown names.</summary>
		public static T? TryParse(string text)
		{
			if (string.IsNullOrEmpty(text) || !Enum.IsDefined(typeof(T), text))
				return null;
			return (T)Enum.Parse(typeof(T), text, false);
		}

		/// <summary>The same as TryParse: null when <paramref name="text"/> names no member.</summary>
		public static T? Parse(string text) => TryParse(text);
		public static T? a(string text) => TryParse(text);

		public T? ParseOrNull(string text) => TryParse(text);
	}
}
