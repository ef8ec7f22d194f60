using System.Collections.Generic;
using System.Linq;
using Dravidor.PropertyEngine;
using MeldeTia.Tools;

/// <summary>
/// Ties the targets of a CMake code model to the statements that define them in the CMakeLists
/// files: for each target, the property rule that describes its defining statement and where
/// that statement is, so that the target's properties can be read and edited in place.
/// </summary>
internal static class CMakeStatement
{
	/// <summary>
	/// Gives every target of the model its defining statement (ProjectModel.BuildTarget.Session).
	/// The best matching rule of <paramref name="rules"/> picks the statement from the target's
	/// backtrace; a target no rule matches is anchored at the first frame of its backtrace, and a
	/// target without a backtrace gets no statement (null). A statement that defines more than one
	/// target is marked as shared, so it is not edited on behalf of one of them.
	/// </summary>
	public static void AssignRules(ProjectModel model, PropertyRuleSet rules)
	{
		var byLocation = new Dictionary<string, List<CMakeCommandInfo>>();
		foreach (var target in model.AllTargets)
		{
			var match = rules?.FindBestMatch(target) ?? default(PropertyRuleSet.RuleEntry.RuleMatch);
			TargetBacktraceEntry definition;
			if (match.Owner != null)
				definition = match.Target;
			else if (target.Backtrace != null && target.Backtrace.Length > 0)
				definition = target.Backtrace[0];
			else
			{
				target.Session = null;
				continue;
			}

			var info = new CMakeCommandInfo(target, match.Owner, definition);
			target.Session = info;
			if (definition.RawFilePath == null)
				continue;
			string key = PathHelper.NormalizeUnixPath(definition.RawFilePath) + ":" + definition.LineNumber;
			byLocation.GetOrInsert(key, _ => new List<CMakeCommandInfo>()).Add(info);
		}

		foreach (var group in byLocation.Values)
		{
			bool exclusive = group.Count == 1;
			foreach (var info in group)
				info.SetExclusive(exclusive);
		}
	}

	/// <summary>
	/// Where a statement is: the CMakeLists file and the 1-based line it starts on.
	/// </summary>
	public struct StatementLocation
	{
		public string FilePath;
		public int Line;

		public override string ToString() => FilePath + ":" + Line;
	}

	/// <summary>
	/// The statement defining one target: the rule that describes it (null when no rule matched),
	/// its location in the backtrace (Definition) and the defining statements of the targets it
	/// links to.
	/// </summary>
	public class CMakeCommandInfo
	{
		readonly ProjectModel.BuildTarget _Target;
		StatementReference2 _Definition;

		public readonly PropertyRuleSet.RuleEntry RuleEntry;

		public CMakeCommandInfo(ProjectModel.BuildTarget target, PropertyRuleSet.RuleEntry ruleEntry, TargetBacktraceEntry definition)
		{
			_Target = target;
			RuleEntry = ruleEntry;
			_Definition = new StatementReference2 { Target = definition, IsShared = true };
		}

		/// <summary>
		/// The defining statement. Its IsShared flag is set when the statement defines this target
		/// alone and can therefore be edited for it.
		/// </summary>
		public StatementReference2 Definition => _Definition;

		/// <summary>The file and line of the defining statement; a null FilePath when it is unknown.</summary>
		public StatementLocation Source => new StatementLocation
		{
			FilePath = _Definition.Target.RawFilePath == null ? null : PathHelper.NormalizeUnixPath(_Definition.Target.RawFilePath),
			Line = _Definition.Target.LineNumber,
		};

		public string FilePath => Source.FilePath;

		public PropertyRuleSet.RuleEntry MatchingRule => RuleEntry;

		/// <summary>
		/// The defining statements of the targets this one links to, as far as they have one. The
		/// links are read when asked for, so references found after the rules were assigned count.
		/// </summary>
		public CMakeCommandInfo[] References
		{
			get
			{
				var links = _Target.References?.links;
				if (links == null)
					return null;
				return links.Select(l => l.To?.Session).Where(s => s != null && s != this).Distinct().ToArray();
			}
		}

		internal void SetExclusive(bool exclusive)
		{
			_Definition.IsShared = exclusive;
		}

		public override string ToString() => Source.ToString();
	}
}
