/*
 * Binds the flat argument list of one command node to groups, so callers can read and edit
 * arguments by role and write the result back. Rebuild slices the source's arguments into a head
 * group, one group per option definition, and then either one rest group or groups cut at keyword
 * patterns. Every edit to an ArgumentValue or ArgumentGroup goes to the binder's Commit, which
 * rebuilds the source's argument list from all groups in order. Source change events only mark the
 * groups stale; the next GetValue or FindGroup rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

internal class ArgumentBinder : StatementBase
{
	#region Members
	private readonly ArgumentSpec m_Spec;
	/// <summary>
	/// Number of leading arguments put into the Head group; Rebuild caps it at the actual argument
	/// count.
	/// </summary>
	private readonly int m_HeadCount;
	public readonly OptionalFlag options;
	private readonly ArgumentSource m_Source;
	/// <summary>
	/// Group returned by FindGroup(null): the rest group, or in pattern mode the leading unnamed
	/// span's group if it has arguments, else null.
	/// </summary>
	private ArgumentGroup m_DefaultGroup;
	private bool m_NeedsRefresh;
	private List<ArgumentGroup> m_Groups = new List<ArgumentGroup>();
	/// <summary>
	/// Filled at the end of Rebuild; a later group with the same name replaces an earlier one, and
	/// unnamed groups are absent.
	/// </summary>
	private Dictionary<string, ArgumentGroup> m_GroupsByName = new Dictionary<string, ArgumentGroup>();
	#endregion Members

	#region Constructor(s)
	public ArgumentBinder(ArgumentSource source, ArgumentSpec spec, int headCount, OptionalFlag options = default(OptionalFlag))
	{
		m_Source = source;
		m_Spec = spec;
		m_HeadCount = headCount;
		this.options = options;

		// Groups are built before the handlers are attached, so the binder can be used as soon as
		// it is constructed.
		Rebuild();

		source.Changed += OnSourceChanged;
		source.ChangedWithArgs += OnSourceChangedWithArgs;
	}
	#endregion Constructor(s)

	public ParseContext2 Context
	{
		get { return m_Source.File; }
	}

	public int Revision
	{
		get { return m_Source.Revision; }
	}

	public virtual Command2 Command
	{
		get { return null; }
	}

	public int BoolAsInt
	{
		get
		{
			if (options.IsSet)
				return 1;
			else
				return 0;
		}
	}

	/// <summary>
	/// Uses options.Value as an index into the first group, which is the Head group when both the
	/// head count and the argument list are non-zero; returns null when no index is set, there are
	/// no groups, or the index is out of range.
	/// </summary>
	public ArgumentValue GetValue()
	{
		EnsureUpToDate();
		if (options.Value.HasValue && m_Groups.Count > 0)
			return m_Groups[0].ValueAt(options.Value.Value);
		else
			return null;
	}

	private void EnsureUpToDate()
	{
		if (m_NeedsRefresh)
			Rebuild();
		m_NeedsRefresh = false;
	}

	/// <summary>
	/// Skips events whose Data is this binder, the same object Commit hands to ApplyEdit, so only
	/// edits from elsewhere mark the groups stale.
	/// </summary>
	void OnSourceChangedWithArgs(object sender, EditableStatement<CMakeNode.CommandNode, ParseContext2>.StatementEventArgs e)
	{
		if (!ReferenceEquals(e.Data, this))
			m_NeedsRefresh = true;
	}

	#region Rebuild()
	private void Rebuild()
	{
		m_Groups.Clear();
		m_GroupsByName.Clear();
		m_DefaultGroup = null;

		CMakeNode[] args = m_Source.Arguments.ToArray();
		int index = 0;
		// With 3 arguments and a head count of 5, the head takes all 3 and index becomes 3.
		index += Math.Min(m_HeadCount, args.Length);
		if (index > 0)
			m_Groups.Add(new ArgumentGroup(this, ArgumentKind.Head, null, args, 0, index));

		if (m_Spec.Options != null)
		{
			// Each option definition consumes at most one argument, in order: the next argument if
			// the option has no names, if it matches one of its names ignoring case, or if this is
			// the last definition and its name is empty. E.g. options X (name "X") and P (no
			// names) with remaining arguments x, foo: X takes x and P takes foo.
			for (int i = 0; i < m_Spec.Options.Length; i++)
			{
				OptionDefinition option = m_Spec.Options[i];
				bool isTrailingCatchAll = i == m_Spec.Options.Length - 1 && option.Name == "";
				if (index < args.Length)
				{
					if (option.Names.IsNullOrEmpty() ||
						(args[index].Content != null &&
						 (option.Names.FirstOrDefault(n => StringComparer.InvariantCultureIgnoreCase.Compare(n.Name, args[index].Content) == 0).Name != null || isTrailingCatchAll)))
					{
						m_Groups.Add(new ArgumentGroup(this, ArgumentKind.Option, option.Name, args, index, 1, option.Names));
						index++;
						continue;
					}
				}
				else if (isTrailingCatchAll)
					m_Groups.Add(new ArgumentGroup(this, ArgumentKind.Option, option.Name, args, index, 0, option.Names));

				m_Groups.Add(new ArgumentGroup(this, ArgumentKind.Option, option.Name, args, index, 0, option.Names));
			}
		}

		// Without patterns, everything after the options goes into one rest group named by the
		// spec's RestName.
		if (m_Spec.Patterns.IsNullOrEmpty())
		{
			m_DefaultGroup = new ArgumentGroup(this, ArgumentKind.Rest, m_Spec.RestName, args, index, args.Length - index);
			m_Groups.Add(m_DefaultGroup);
		}
		else
		{
			// Pattern mode cuts the remaining arguments at keywords that match a pattern name,
			// ignoring case; the first span is unnamed and collects arguments before the first
			// keyword.
			List<OptionSpan> spans = new List<OptionSpan>();
			OptionSpan current = new OptionSpan(null, index);
			OptionSpan first = current;
			spans.Add(current);

			Dictionary<string, OptionSpec> patternsByName = m_Spec.Patterns.ToOverridingDictionary(p => p.name, StringComparer.InvariantCultureIgnoreCase);
			Dictionary<string, OptionSpec> unusedPatterns = m_Spec.Patterns.ToOverridingDictionary(p => p.name, StringComparer.InvariantCultureIgnoreCase);

			// E.g. arguments SOURCES, b, c, VERBOSE, d with a regular pattern SOURCES and an
			// ArgumentList pattern VERBOSE give spans SOURCES (b and c, count 2), VERBOSE (the
			// keyword, count 1) and the unnamed span (d, count 1 after the reset).
			while (index < args.Length)
			{
				string content = args[index].Content;
				OptionSpec pattern;
				if (!string.IsNullOrEmpty(content) && patternsByName.TryGetValue(content, out pattern))
				{
					unusedPatterns.Remove(content);
					// An ArgumentList keyword becomes a one-argument span of the keyword itself,
					// and later arguments go back to the leading unnamed span; other keywords open
					// a span that starts after the keyword.
					if (pattern.mode == SplitMode.ArgumentList)
					{
						spans.Add(new OptionSpan(pattern, index) { count = 1 });
						current = first;
					}
					else
						spans.Add(current = new OptionSpan(pattern, index + 1));
				}
				else if (current.count >= 1 && current.mode == SplitMode.KeyValue)
				{
					// A KeyValue span holds one argument; a further argument starts a new unnamed
					// span of its own.
					current = new OptionSpan(null, index) { count = 1 };
					spans.Add(current);
				}
				else
					current.count++;
				index++;
			}

			// Patterns that never appeared get a zero-count span, so FindGroup still returns a
			// named group for them.
			foreach (KeyValuePair<string, OptionSpec> unused in unusedPatterns)
				spans.Add(new OptionSpan(unused.Value, 0));

			bool isFirst = true;
			foreach (OptionSpan span in spans)
			{
				ArgumentGroup group = null;
				// A span yields a group only if it is named or non-empty; a leading unnamed span
				// with no arguments gives none.
				if (span.text != null || span.count > 0)
				{
					if (span.mode == SplitMode.KeyValue)
					{
						// The single argument is split on the separator after tabs become spaces,
						// with empty pieces dropped; e.g. "A=1;B=2" with ';' gives items A=1 and
						// B=2. A zero-count span gives an empty group.
						string value = "";
						if (span.count == 1)
							value = args[span.start].Content ?? "";
						string[] parts = value.Replace('\t', ' ').Split(new char[] { span.separator }, StringSplitOptions.RemoveEmptyEntries);
						group = new ArgumentGroup(this, ArgumentKind.Split2, span.text, parts, new string(span.separator, 1));
					}
					else if (span.mode == SplitMode.ArgumentList)
						group = new ArgumentGroup(this, ArgumentKind.Flag, span.text, args, span.start, span.count);
					else
						group = new ArgumentGroup(this, ArgumentKind.Split2, span.text, args, span.start, span.count);
				}
				if (group != null)
					m_Groups.Add(group);
				if (isFirst && span.text == null && group != null)
					m_DefaultGroup = group;
				isFirst = false;
			}
		}

		foreach (ArgumentGroup group in m_Groups)
		{
			if (group.Name != null)
				m_GroupsByName[group.Name] = group;
		}
	}
	#endregion Rebuild()

	public void Commit()
	{
		// Writes the groups back in list order (head, options, then rest or pattern groups),
		// skipping null arguments.
		m_Source.Arguments.ReplaceAll(m_Groups.SelectMany(g => g.Arguments).WhereNotNull());
		m_Source.ApplyEdit(this);
	}

	public ArgumentGroup FindGroup(string name)
	{
		EnsureUpToDate();
		// A null name asks for the default group.
		if (name == null)
			return m_DefaultGroup;
		return m_GroupsByName.GetOrDefault(name);
	}

	public string SourceName => m_Source.Text;

	public IScopedSession Errors => m_Source.File;

	IScopedSession StatementBase.Owner => Errors;

	/// <summary>The arguments are bound for the command itself; nothing is taken over from a BSP.</summary>
	string StatementBase.OriginalBSP => null;

	public void Refresh()
	{
		m_Source.Delete();
	}

	public bool IsReady => m_Source.IsValid;

	private void OnSourceChanged(object sender, EventArgs args)
	{
		m_NeedsRefresh = true;
	}

	/// <summary>
	/// One argument slot in a group; a null Argument marks a cleared value that Commit leaves out.
	/// </summary>
	public class ArgumentValue : ArgumentModel.INamed
	{
		private ArgumentGroup m_Group;
		private CMakeNode m_Argument;
		private bool m_IsFixed;

		public CMakeNode Argument { get { return m_Argument; } private set { m_Argument = value; } }

		public bool IsFixed
		{
			get
			{
				return m_IsFixed;
			}

			private set
			{
				m_IsFixed = value;
			}
		}

		public string Title
		{
			get { return Argument?.Content; }
			// Null clears the argument, unchanged text does nothing, other text replaces the node
			// with a new token; both changing cases commit the whole command through the group.
			set
			{
				if (value == null)
					Argument = null;
				else
				{
					if (value == Title)
						return;
					Argument = new CMakeNode.TokenNode(value, true);
				}
				m_Group.NotifyChanged();
			}
		}

		public override string ToString()
		{
			return Title;
		}

		public ArgumentValue(ArgumentGroup group, CMakeNode argument) { m_Group = group; Argument = argument; }

		/// <summary>
		/// Compared by reference; ReplaceValues uses it to ignore values from other groups.
		/// </summary>
		public bool BelongsTo(ArgumentGroup group)
		{
			return ReferenceEquals(m_Group, group);
		}
	}

	#region Argument groups
	/// <summary>
	/// An ordered list of values for one role plus how to write it out: a delimiter joins split
	/// values into one token, and named Split2 groups emit their name as a keyword first.
	/// </summary>
	public class ArgumentGroup
	{
		private readonly ArgumentBinder m_Owner;
		public readonly ArgumentModel.ParsedName[] definitions;
		private readonly ArgumentKind m_Kind;
		private readonly string m_Delimiter;
		private readonly string m_Name;
		private List<ArgumentValue> m_Items = new List<ArgumentValue>();

		public string Name { get { return m_Name; } }

		public IEnumerable<CMakeNode> Arguments
		{
			get
			{
				// Nulls are dropped first. With a delimiter, anything other than exactly one value
				// is joined into one token after escaping backslashes and double quotes, e.g. A=1
				// and B=2 with ';' give A=1;B=2; a token empty once spaces, tabs and quotes are
				// trimmed yields no argument.
				var chosen = m_Items.Select(i => i.Argument).WhereNotNull().ToArray();
				if (m_Delimiter != null)
				{
					if (chosen.Length != 1)
					{
						var merged = string.Join(m_Delimiter, chosen.Select(i => i.Content?.Replace("\\", "\\\\")?.Replace("\"", "\\\"")).WhereNotNullArray());
						var arr = new CMakeNode.TokenNode[] { new CMakeNode.TokenNode(merged, true) };
						chosen = arr;
					}
					if (string.IsNullOrEmpty(chosen[0].Content?.Trim(new char[] { ' ', '\t', '"' })))
						chosen = new CMakeNode[0];
				}
				// A single Flag argument has its token node marked quoted in place.
				if (m_Kind == ArgumentKind.Flag && chosen.Length == 1)
				{
					if (chosen[0] is CMakeNode.TokenNode v)
						v.Quoted = true;
				}
				// An empty Split2 group emits nothing, not even its keyword.
				if (m_Kind == ArgumentKind.Split2 && chosen.Length == 0)
					return new CMakeNode[0];
				// The keyword token carries the number of values that follow it.
				if (m_Kind == ArgumentKind.Split2 && Name != null)
					return chosen.PrependSlow(new CMakeNode.TokenNode(Name, true) { Quoted = true, ItemCount = chosen.Length });
				return chosen;
			}
		}

		/// <summary>
		/// Wraps count arguments starting at startIndex; the caller keeps that range inside args.
		/// </summary>
		public ArgumentGroup(ArgumentBinder owner, ArgumentKind kind, string name, CMakeNode[] args, int startIndex, int count, ArgumentModel.ParsedName[] definitions = null)
		{
			m_Owner = owner;
			m_Kind = kind;
			this.definitions = definitions;
			m_Name = name;

			m_Items.Capacity = count;
			for (int i = 0; i < count; i++)
				m_Items.Add(new ArgumentValue(this, args[i + startIndex]));
		}

		/// <summary>
		/// Each string becomes a new token; the delimiter rejoins them when Arguments is read.
		/// </summary>
		public ArgumentGroup(ArgumentBinder owner, ArgumentKind kind, string name, string[] values, string delimiter)
		{
			m_Owner = owner;
			m_Kind = kind;
			m_Delimiter = delimiter ?? " ";
			m_Name = name;

			m_Items = values.EnsureNotNull().Select(CreateSplitValue).ToList();
		}

		public bool IsHead
		{
			get { return m_Kind == ArgumentKind.Head; }
		}

		public override string ToString()
		{
			if (m_Kind == ArgumentKind.Split2)
				return $"{m_Kind}({Name}): " + string.Join(" ", m_Items.ArraySelect(i => i.Title ?? ""));
			return $"{m_Kind}: " + string.Join(" ", m_Items.ArraySelect(i => i.Title ?? ""));
		}

		public IEnumerable<ArgumentValue> Items { get { return m_Items; } }
		public bool HasValues { get { return m_Items.Count > 0; } }

		public ArgumentValue ValueAt(int index) { return (index >= 0 && index < m_Items.Count) ? m_Items[index] : null; }

		/// <summary>
		/// Every mutation commits at once, rewriting the source's whole argument list.
		/// </summary>
		public void NotifyChanged() { m_Owner.Commit(); }

		/// <summary>
		/// Returns false and commits nothing if the value is not in this group.
		/// </summary>
		public bool RemoveValue(ArgumentValue value)
		{
			if (!m_Items.Remove(value))
				return false;
			NotifyChanged();
			return true;
		}

		/// <summary>
		/// Parallel puts the new token after the anchor, any other mode before it; with no anchor,
		/// or a missing one when failIfNotFound is false, Parallel appends and other modes insert
		/// at the start. E.g. items a, b with anchor b and Parallel give a, b, new.
		/// </summary>
		public ArgumentValue InsertValue(ArgumentValue anchor, ExecutionMode where, string toAdd, bool failIfNotFound)
		{
			int index = -1;
			if (anchor != null)
			{
				index = m_Items.IndexOf(anchor);
				if (index == -1 & failIfNotFound)
					return null;
			}
			ArgumentValue toBeCreated = new ArgumentValue(this, new CMakeNode.TokenNode(toAdd, true));
			if (index != -1)
			{
				if (where == ExecutionMode.Parallel)
					index++;
				m_Items.Insert(index, toBeCreated);
			} else
			{
				if (where == ExecutionMode.Parallel)
					m_Items.Add(toBeCreated);
				else
					m_Items.Insert(0, toBeCreated);
			}
			NotifyChanged();
			return toBeCreated;
		}

		/// <summary>
		/// The value is owned by this group but not added; it appears only once passed to
		/// ReplaceValues.
		/// </summary>
		public ArgumentValue CreateValue(string text, bool quoted = false)
		{
			return new ArgumentValue(this, new CMakeNode.TokenNode(text, true) { Quoted = quoted });
		}

		/// <summary>
		/// Keeps the given order but drops values owned by other groups, then commits.
		/// </summary>
		public void ReplaceValues(IEnumerable<ArgumentValue> newValues)
		{
			m_Items.Clear();
			foreach (ArgumentValue value in newValues)
				if (value.BelongsTo(this))
					m_Items.Add(value);
			NotifyChanged();
		}

		private ArgumentValue CreateSplitValue(string text)
		{
			return new ArgumentValue(this, new CMakeNode.TokenNode(text, true));
		}
	}
	#endregion Argument groups

	/// <summary>
	/// Head comes from the head count, Option from option definitions, Flag from ArgumentList
	/// keywords, Rest when there are no patterns, and Split2 from all other spans.
	/// </summary>
	public enum ArgumentKind
	{
		Option,
		Flag,
		Split2,
		Rest,
		Head,
	}
}
