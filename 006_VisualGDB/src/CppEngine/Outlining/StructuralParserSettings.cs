using MeldeTia;

namespace CppEngine.Outlining
{
	public struct StructuralParserSettings
	{
		public int IncludeGroupingThreshold;
		public int DefineGroupingThreshold;
		public CommentGroupingRule[] CommentGroupingRules;
		public string[] TODOKeywords;
	}
}
