/*
 * Finds the start of a lint run in build output and opens a LintScopeParser context, which
 * LintMessageParser requires before it parses lint lines. The context records the source file
 * named on the start line.
 */
using ZalmeZa.Commands;
using static VisualGDB.Backend.RegularExpressionCollection;

internal class LintScopeFactory : BuildMessageParserBase, ISymbolResolver
{
	public LintScopeFactory(BuildMessageRegexes regexes)
		: base(regexes)
	{
	}

	public int Priority => 2000;

	public BuildContext Resolve(string line, ref WrappedString text)
	{
		if (BuildPatterns.Lint.StartOfScope.IsMatch(line))
			return new LintScopeParser(this);
		return null;
	}

	public class LintScopeParser : BuildContext
	{
		private LintScopeFactory _Owner;
		private BuildRequest _Request;
		private bool _Started;

		public LintScopeParser(LintScopeFactory owner)
		{
			_Owner = owner;
		}

		BuildRequest BuildContext.Request => _Request;

		/// <summary>
		/// Returns Disabled for the start line and for every line up to, but not including, a line
		/// matching the end pattern; the end line, and any line seen before the start, return
		/// Enabled.
		/// </summary>
		public LoadMode ParseLine(string line, out CommandLineAction action)
		{
			action = null;

			if (!_Started)
			{
				RegexMatch match = _Owner.BuildPatterns.Lint.StartOfScope.Match(line);
				if (match.Success)
				{
					_Started = true;
					_Request.SourceFile = match.Groups[1].Value;
					return LoadMode.Disabled;
				}
				return LoadMode.Enabled;
			}

			if (_Owner.BuildPatterns.Lint.EndOfScope.Match(line).Success)
				return LoadMode.Enabled;

			return LoadMode.Disabled;
		}
	}
}
