/*
 * Splits a flat upstream token list into tokens claimed by registered filters and the remaining
 * free tokens, so each part can be read and rewritten separately. Claiming walks the list in
 * order: a token not already claimed is offered to each filter in registration order, and the
 * first that accepts it may also claim a fixed number of following tokens. PropertyListView shows
 * only unclaimed tokens, while each filter handles only its own, and both write to the same
 * upstream list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public class TokenListView
{
	private readonly ArgumentModel.ICommandSet _upstream;
	public readonly ArgumentModel.ICommandSet view;
	private readonly List<PropertyFilter> _subgroups = new List<PropertyFilter>();
	public TokenListView(ArgumentModel.ICommandSet upstream)
	{
		_upstream = upstream;
		view = new PropertyListView(this);
	}
	/// <summary>
	/// Example with one pretoken filter for -T: names -O2, -T, x.ld, -g get owners null, filter,
	/// filter, null, because matching -T sets hiddenProps to 1 and x.ld is then taken without being
	/// tested.
	/// </summary>
	TokenEntry[] RawEntries
	{
		get
		{
			// Rebuilt on every read, so edits of the list and filters added later via CreateFilter
			// are seen.
			int hiddenProps = 0;
			List<TokenEntry> entries = new List<TokenEntry>();
			PropertyFilter lastHeader = null;

			foreach (var item in _upstream.Names.EnsureNotNull())
			{
				// A follower gets the same owner without being offered to any filter, even if it
				// would match one itself.
				if (hiddenProps > 0)
				{
					entries.Add(new TokenEntry(item, lastHeader));
					hiddenProps--;
					continue;
				}

				lastHeader = FindGroup(item, out hiddenProps);
				entries.Add(new TokenEntry(item, lastHeader));
			}

			return entries.ToArray();
		}
	}

	/// <summary>
	/// Earlier-registered filters win; with no match the token is unowned and claims no followers.
	/// </summary>
	private PropertyFilter FindGroup(string firstToken, out int futureTokensToSkip)
	{
		foreach (var subgroup in _subgroups)
			if (subgroup.MatchesMainToken(firstToken, out futureTokensToSkip))
				return subgroup;
		futureTokensToSkip = 0;
		return null;
	}

	/// <summary>
	/// Same claiming walk as RawEntries but over Commands items, so edits reach the underlying
	/// tokens; both walks must use the same rule or names and items would disagree.
	/// </summary>
	private List<PropertyEntry2> OpenProperties()
	{
		int hiddenProps = 0;
		var props = new List<PropertyEntry2>();
		PropertyFilter lastHeader = null;

		foreach (var item in _upstream.Commands)
		{
			if (hiddenProps > 0)
			{
				props.Add(new PropertyEntry2(item, lastHeader));
				hiddenProps--;
				continue;
			}

			lastHeader = FindGroup(item.Title, out hiddenProps);
			props.Add(new PropertyEntry2(item, lastHeader));
		}

		return props;
	}

	/// <summary>
	/// An EnumFilter with a pretoken becomes a PretokenFilter, one without becomes a ListFilter,
	/// and a NamedElement becomes an ExactOrPrefixFilter; anything else, including a null filter,
	/// throws.
	/// </summary>
	public ArgumentModel.IListValues CreateFilter(Node2.ElementNode item)
	{
		PropertyFilter filter;
		Node2.ElementNode.ElementBase.EnumFilter c = item.Filter as Node2.ElementNode.ElementBase.EnumFilter;
		if (c != null)
		{
			if (!string.IsNullOrEmpty(c.PreToken))
				filter = new PretokenFilter(this, item, c);
			else
				filter = new ListFilter(this, item, c);
		}
		else
		{
			var cp = item.Filter as Node2.ElementNode.ElementBase.NamedElement;
			if (cp != null)
				filter = new ExactOrPrefixFilter(this, cp.Prefix, cp.PreToken);
			else
				throw new NotSupportedException("Could not create a property filter of type " + item.Filter?.GetType());
		}
		// Appended last, so a new filter only claims tokens that no earlier filter accepts.
		_subgroups.Add(filter);
		return filter;
	}

	abstract class PropertyFilter : ArgumentModel.IListValues
	{
		protected readonly TokenListView owner;
		public abstract bool MatchesMainToken(string token, out int futureTokensToSkip);
		protected ArgumentModel.ICommandSet Source { get { return owner._upstream; } }
		protected PropertyFilter(TokenListView parent) { owner = parent; }
	}

	/// <summary>
	/// Maps the matching tokens onto one of several choices, each choice naming the space-separated
	/// tokens it requires.
	/// </summary>
	class ListFilter : PropertyFilter, ArgumentModel.IValueHolder, ArgumentModel.IListValues
	{
		readonly FilterGroup[] _subprops;
		readonly Node2.ElementNode.ElementBase.EnumFilter _condition;
		readonly ArgumentModel.ParsedName[] _xrefs;
		HashSet<string> _referencedPrefixes = new HashSet<string>();
		public ListFilter(TokenListView parent, Node2.ElementNode declaration, Node2.ElementNode.ElementBase.EnumFilter condition)
			: base(parent)
		{
			_condition = condition;
			_xrefs = declaration.Choices ?? new ArgumentModel.ParsedName[0];
			// Sorted by token count, largest first, so with tokens A and B present the choice "A
			// B" is found before "A"; a choice with an empty name needs no tokens and acts as the
			// last fallback.
			_subprops = Choices.Select(x => new FilterGroup(x)).OrderByDescending(x => x.RequiredTokens.Length).ToArray();

			foreach (var sp in _subprops)
				foreach (var prefix in sp.RequiredTokens)
					_referencedPrefixes.Add(prefix);
		}

		/// <summary>
		/// Returns the first choice whose tokens all appear among the matching titles; if none
		/// fits, the raw tokens are joined with spaces.
		/// </summary>
		public string FirstValue
		{
			get
			{
				HashSet<string> values = new HashSet<string>();

				foreach (var prop in Source.Commands)
				{
					int skip;
					if (MatchesMainToken(prop.Title, out skip))
						values.Add(prop.Title);
				}

				foreach (var prefix in _subprops)
					if (prefix.AllTokensPresent(values))
						return prefix.Definition.Name;

				//Failed to map value to properties, return it as is
				return string.Join(" ", values.ToArray());
			}
			// The first matching token is reused for the first value, every other matching token
			// goes to Contains, and the remaining values are added through Find, each after the
			// previous. Example: matching A and B with value "C D" renames A to C, passes B to
			// Contains and adds D after C; an empty value passes all matching tokens to Contains
			// and adds nothing.
			set
			{
				if (value == null)
					value = "";
				// Only the whole string gets the prefix, so with prefix P the value "x y" yields
				// tokens "Px" and "y".
				if (_condition.Prefix != null && !value.StartsWith(_condition.Prefix) && value != "")
					value = _condition.Prefix + value;

				ArgumentModel.INamed firstProp = null;
				string[] valueList = value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
				int firstMissingToken = 0;
				foreach (var prop in Source.Commands)
				{
					int skip;
					if (MatchesMainToken(prop.Title, out skip))
					{
						if (firstProp != null || firstMissingToken >= valueList.Length)
							Source.Contains(prop);
						else
						{
							prop.Title = valueList[firstMissingToken++];
							firstProp = prop;
						}
					}
				}

				for (int i = firstMissingToken; i < valueList.Length; i++)
					firstProp = Source.Find(firstProp, ExecutionMode.Parallel, valueList[i]);
			}
		}

		internal struct FilterGroup
		{
			public readonly ArgumentModel.ParsedName Definition;
			public readonly string[] RequiredTokens;
			public FilterGroup(ArgumentModel.ParsedName prop)
			{
				Definition = prop;
				RequiredTokens = (prop.Name ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			}
			internal bool AllTokensPresent(HashSet<string> values)
			{
				foreach (var prefix in RequiredTokens)
					if (!values.Contains(prefix))
						return false;
				return true;
			}
		}

		public ArgumentModel.ParsedName[] Choices { get { return _xrefs; } }
		/// <summary>
		/// Unlike FirstValue, tests every upstream name, not just matching ones; with no fitting
		/// choice FirstOrDefault gives a default FilterGroup and so a default Definition.
		/// </summary>
		public ArgumentModel.ParsedName Selected
		{
			get
			{
				HashSet<string> tokens = Source.Names.EnsureNotNull().ToHashSet(null);
				return _subprops.FirstOrDefault(x => x.AllTokensPresent(tokens)).Definition;
			}
		}

		public bool IsReadOnly { get { return true; } }

		/// <summary>
		/// With a prefix any token starting with it matches; otherwise only tokens named by some
		/// choice do. Neither form claims followers.
		/// </summary>
		public override bool MatchesMainToken(string token, out int futureTokensToSkip)
		{
			futureTokensToSkip = 0;
			if (token == null)
				return false;
			if (_condition.Prefix != null)
				return token.StartsWith(_condition.Prefix);
			return _referencedPrefixes.Contains(token);
		}
	}

	class PretokenFilter : PropertyFilter, ArgumentModel.IValueHolder, ArgumentModel.IListValues
	{
		private string _firstPrefixWithoutDot;
		readonly Node2.ElementNode.ElementBase.EnumFilter _function;
		readonly ArgumentModel.ParsedName[] _choices;
		public PretokenFilter(TokenListView parent, Node2.ElementNode property, Node2.ElementNode.ElementBase.EnumFilter function)
			: base(parent)
		{
			_function = function;
			_firstPrefixWithoutDot = function.PreToken ?? throw new Exception("Cannot create a pretoken-based property without a pretoken");
			_choices = property.Choices?.ArraySelect(x => AddPretoken(x)) ?? new ArgumentModel.ParsedName[0];
		}

		/// <summary>
		/// Returns the token after the first pretoken and sets name to that pretoken; a match sets
		/// skip to 1 so the next pass returns. If the pretoken is absent or last, both results are
		/// null.
		/// </summary>
		private ArgumentModel.INamed GetMainProperty(out ArgumentModel.INamed name)
		{
			int skip = 0;
			name = null;
			foreach (var prop in Source.Commands)
			{
				if (skip-- > 0)
					return prop;
				if (MatchesMainToken(prop.Title, out skip))
					name = prop;
				else
					skip = 0;
			}
			name = null;
			return null;
		}

		public string FirstValue
		{
			get
			{
				ArgumentModel.INamed unused;
				return GetMainProperty(out unused)?.Title;
			}
			// An empty value passes both the value token and its pretoken to Contains; otherwise
			// the value token is renamed in place. With no existing pair, the pretoken is added
			// first and the value after it.
			set
			{
				ArgumentModel.INamed unused;
				var mainProp = GetMainProperty(out unused);
				if (mainProp != null)
				{
					if (string.IsNullOrEmpty(value))
					{
						Source.Contains(mainProp);
						Source.Contains(unused);
					}
					else
						mainProp.Title = value;
				}
				else if (!string.IsNullOrEmpty(value))
				{
					unused = Source.Find(null, ExecutionMode.Parallel, _firstPrefixWithoutDot);
					Source.Find(unused, ExecutionMode.Parallel, value);
				}
			}
		}

		public ArgumentModel.ParsedName[] Choices { get { return _choices; } }

		/// <summary>
		/// Reports the token after the first pretoken, wrapped with only a name; default when there
		/// is none.
		/// </summary>
		public ArgumentModel.ParsedName Selected
		{
			get
			{
				int to = 0;
				foreach (var name in Source.Names.EnsureNotNull())
				{
					if (to > 0)
						return new ArgumentModel.ParsedName(name, null, null);
					if (!MatchesMainToken(name, out to))
						to = 0;
				}
				return default(ArgumentModel.ParsedName);
			}
		}

		public bool IsReadOnly { get { return true; } }

		public override bool MatchesMainToken(string token, out int futureTokensToSkip)
		{
			if (token == _firstPrefixWithoutDot)
			{
				futureTokensToSkip = 1;
				return true;
			}
			futureTokensToSkip = 0;
			return false;
		}

		private ArgumentModel.ParsedName AddPretoken(ArgumentModel.ParsedName item)
		{
			return new ArgumentModel.ParsedName(item.Name, item.Display, _firstPrefixWithoutDot + " ");
		}
	}

	/// <summary>
	/// Claims tokens starting with the prefix, listed without it, and values that follow an exact
	/// subprefix token, listed without the subprefix; the exact test runs first. Example with both
	/// set to -I: names -Iinc, -I, src read back as inc and src.
	/// </summary>
	class ExactOrPrefixFilter : PropertyFilter, ArgumentModel.ICommandSet, ArgumentModel.IListValues
	{
		private readonly string _prefix;
		private readonly string _subprefix;

		public ExactOrPrefixFilter(TokenListView parent, string prefix, string subprefix)
			: base(parent)
		{
			_prefix = prefix;
			_subprefix = subprefix;
		}
		public IEnumerable<ArgumentModel.INamed> Commands
		{
			get
			{
				int to = 0;
				List<ArgumentModel.INamed> props = new List<ArgumentModel.INamed>();
				foreach (var item in Source.Commands)
				{
					if (to > 0)
					{
						props.Add(item);
						to--;
						continue;
					}
					if (!MatchesMainToken(item.Title, out to))
					{
						to = 0;
						continue;
					}
					// A subprefix match sets to to 1, so the subprefix itself is left out and only
					// its value is listed on the next pass.
					if (to == 0 && _prefix != null)
						props.Add(new PrefixStrippedToken(item, _prefix));
				}
				return props;
			}
		}

		public ArgumentModel.INamed Find(ArgumentModel.INamed after, ExecutionMode mode, string initialValue)
		{
			throw new NotSupportedException("Per-token editing of filtered lists is not supported. Use ReplaceContents().");
		}

		/// <summary>
		/// Succeeds without changes only when there is no non-empty entry; any real value returns
		/// false.
		/// </summary>
		public bool TrySetValues(string[] data)
		{
			if (data.IsNullOrEmpty())
				return true;
			if (data.FirstOrDefault(x => !string.IsNullOrEmpty(x)) == null)
				return true;

			return false;
		}

		public string[] Names
		{
			get
			{
				int to = 0;
				List<string> names = new List<string>();
				foreach (var name in Source.Names.EnsureNotNull())
				{
					if (to > 0)
					{
						names.Add(name);
						to--;
						continue;
					}
					if (!MatchesMainToken(name, out to))
					{
						to = 0;
						continue;
					}
					if (to == 0 && _prefix != null)
						names.Add(name.Substring(_prefix.Length));
				}
				return names.ToArray();
			}
		}

		public override bool MatchesMainToken(string token, out int futureTokensToSkip)
		{
			futureTokensToSkip = 0;
			if (token == null)
				return false;
			if (_subprefix == token)
			{
				futureTokensToSkip = 1;
				return true;
			}
			else if (_prefix != null && token.StartsWith(_prefix))
			{
				futureTokensToSkip = 0;
				return true;
			}
			return false;
		}

		public bool Contains(ArgumentModel.INamed raw)
		{
			throw new NotSupportedException("Per-token editing of filtered lists is not supported. Use ReplaceContents().");
		}

		/// <summary>
		/// Collects every token this filter owns, adds the new values after the last of them so
		/// they keep the group's position, and only then passes the old tokens to Contains. With a
		/// prefix each value is added as prefix plus value; otherwise, given a subprefix, as a
		/// subprefix token followed by the value. Empty strings are skipped, and with no owned
		/// tokens the first Find gets null.
		/// </summary>
		public void SetNames(string[] newValues)
		{
			int to = 0;
			List<ArgumentModel.INamed> raws = new List<ArgumentModel.INamed>();
			foreach (var item in Source.Commands)
			{
				if (to > 0)
				{
					raws.Add(item);
					to--;
					continue;
				}
				if (MatchesMainToken(item.Title, out to))
					raws.Add(item);
				else
					to = 0;
			}
			ArgumentModel.INamed lastRaw = raws.LastOrDefault();
			foreach (var item in newValues)
			{
				if (item == "")
					continue;
				if (_prefix != null)
					lastRaw = Source.Find(lastRaw, ExecutionMode.Parallel, _prefix + item);
				else if (_subprefix != null)
				{
					lastRaw = Source.Find(lastRaw, ExecutionMode.Parallel, _subprefix);
					lastRaw = Source.Find(lastRaw, ExecutionMode.Parallel, item);
				}
			}
			foreach (var item in raws)
				Source.Contains(item);
		}
	}

	/// <summary>
	/// Reading strips the prefix when present, with a null title read as empty; writing adds it
	/// back, except that null is passed through.
	/// </summary>
	private class PrefixStrippedToken : ArgumentModel.INamed
	{
		ArgumentModel.INamed _prop;
		readonly string _prefixToRemove;
		public PrefixStrippedToken(ArgumentModel.INamed prop, string prefixToRemove)
		{
			_prop = prop;
			_prefixToRemove = prefixToRemove;
		}
		public string Title
		{
			get
			{
				string s = _prop.Title ?? "";
				if (s.StartsWith(_prefixToRemove))
					s = s.Substring(_prefixToRemove.Length);
				return s;
			}
			set
			{
				if (value == null)
					_prop.Title = null;
				else
					_prop.Title = _prefixToRemove + value;
			}
		}
	}

	class PropertyListView : ArgumentModel.ICommandSet, ArgumentModel.IListValues
	{
		private readonly TokenListView _parentManager;

		public PropertyListView(TokenListView parent)
		{
			_parentManager = parent;
		}

		public IEnumerable<ArgumentModel.INamed> Commands { get { return _parentManager.OpenProperties().Where(x => x.Filter == null).Select(x => x.Token); } }

		public ArgumentModel.INamed Find(ArgumentModel.INamed after, ExecutionMode mode, string initialValue)
		{
			return _parentManager._upstream.Find(after, mode, initialValue);
		}

		public string[] Names
		{
			get
			{
				return _parentManager.RawEntries.Where(x => x.Owner == null).ArraySelect(x => x.Text);
			}
		}

		public bool Contains(ArgumentModel.INamed raw)
		{
			return _parentManager._upstream.Contains(raw);
		}

		/// <summary>
		/// Unclaimed tokens missing from the new list go to Contains; then each requested name not
		/// yet present is added in list order. A name already held by a filter counts as present
		/// and is not added, and a missing name listed twice is added twice, since missing is not
		/// updated in the loop.
		/// </summary>
		public void SetNames(string[] newList)
		{
			if (newList == null)
				newList = new string[0];
			HashSet<string> requested = newList.ToHashSet(null);
			HashSet<string> missing = newList.ToHashSet(null);
			foreach (var entry in _parentManager.OpenProperties())
			{
				string name = entry.Token.Title;
				if (name != null)
				{
					if (entry.Filter == null && !requested.Contains(name))
						_parentManager._upstream.Contains(entry.Token);
					else
						missing.Remove(name);
				}
			}
			foreach (string name in newList)
			{
				if (missing.Contains(name))
					_parentManager._upstream.Find(null, ExecutionMode.Parallel, name);
			}
		}
	}

	/// <summary>
	/// Pairs an upstream item with the filter that claimed it, or null when unclaimed.
	/// </summary>
	struct PropertyEntry2
	{
		public readonly ArgumentModel.INamed Token;
		public readonly PropertyFilter Filter;
		public PropertyEntry2(ArgumentModel.INamed token, PropertyFilter filter)
		{
			Token = token;
			Filter = filter;
		}
		public override string ToString()
		{
			return Token.Title;
		}
	}

	struct TokenEntry
	{
		public readonly string Text;
		public readonly PropertyFilter Owner;
		public TokenEntry(string text, PropertyFilter owner)
		{
			Owner = owner;
			Text = text;
		}
		public override string ToString()
		{
			return Text;
		}
	}
}

/// <summary>
/// ToString joins Parts with spaces; null Parts give an empty string.
/// </summary>
public struct TokenizedValue
{
	public string[] Parts;
	public string Name;
	public string Value;
	public override string ToString()
	{
		return string.Join(" ", Parts ?? new string[0]);
	}
}
