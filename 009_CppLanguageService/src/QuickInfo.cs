using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The tooltip the language service shows for the code under the mouse.
/// </summary>
public static class QuickInfo
{
	/// <summary>
	/// The text of a tooltip: an optional title line and the lines of the description.
	/// </summary>
	[Serializable]
	public class Content
	{
		public string Title;
		public List<string> Lines = new List<string>();

		public static Content FromDescription(string description)
		{
			var content = new Content();
			if (description != null)
				content.Lines.AddRange(description.Replace("\r\n", "\n").Split('\n'));
			return content;
		}

		/// <summary>
		/// Cuts the description to at most maxLines lines, ending with "..." when lines were
		/// dropped; 0 or less means no limit.
		/// </summary>
		public void TrimToLines(int maxLines)
		{
			if (maxLines <= 0 || Lines.Count <= maxLines)
				return;
			Lines.RemoveRange(maxLines, Lines.Count - maxLines);
			Lines.Add("...");
		}

		public override string ToString()
		{
			var all = Title == null ? Lines : new[] { Title }.Concat(Lines);
			return string.Join(Environment.NewLine, all);
		}
	}
}
