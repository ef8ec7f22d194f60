/*
 * Data for grouping comment blocks: a rule has an ID, display text, a minimum line count and regex
 * variants, each with a name format.
 */
using CppEngine.Outlining;
using System.Xml.Serialization;
using MeldeTia;
using System.Text.RegularExpressions;

namespace CppEngine.Outlining
{
	public struct CommentVariant
	{
		public SerializableRegex Regex;
		public string NameFormat;
	}

	public struct CommentGroupingRule
	{
		public string ID;
		public string DisplayText;
		public int MinLines;
		public CommentVariant[] Variants;
	}
}
