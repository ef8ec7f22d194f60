/*
 * Pairs a set of option groups with conditions and turns them into a ConfigReader. Build creates a
 * GroupBuilder that makes three passes over every group's options in a fixed order. First,
 * ValuesOption entries create entry sets and register object bindings under their aliases; next,
 * PatternOption entries bind to a dotted path below an alias registered earlier; last, visible
 * ElementNode entries take filtered views of an earlier binding's list. Each pass looks up aliases
 * in the shared Bindings dictionary, so the order of passes decides what can refer to what. The
 * private adapter classes present a list, a delimited string or a single value in whatever shape a
 * node kind needs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;

public class ConditionalPropertyGroup : PropertyGroupBase
{
	public readonly TargetBacktraceEntry Backtrace;
	public readonly OptionGroup[] Descriptors;
	public readonly ProcessingError[] Errors;
	private readonly Condition2[] mConditions;

	public Condition2[] Conditions
	{
		get { return mConditions; }
	}

	/// <summary>
	/// True when every condition is met; a group with no conditions is always satisfied.
	/// </summary>
	public bool IsSatisfied
	{
		get
		{
			foreach (Condition2 condition in Conditions ?? new Condition2[0])
			{
				if (!condition.IsMet)
					return false;
			}
			return true;
		}
	}

	/// <summary>
	/// Null errors or conditions become empty arrays, so Errors and Conditions are never null.
	/// </summary>
	public ConditionalPropertyGroup(TargetBacktraceEntry backtrace, OptionGroup[] descriptors, ProcessingError[] errors, params Condition2[] conditions)
	{
		Backtrace = backtrace;
		Descriptors = descriptors;
		Errors = errors ?? new ProcessingError[0];
		mConditions = conditions ?? new Condition2[0];
	}

	public ConfigReader Build<_Statement, _NewStatementArgs>(BacktraceContext context, StatementFactory<_Statement, _NewStatementArgs> factory, string name, StatementBuilder<_Statement, _NewStatementArgs> statementDescriptors, IPackageResolver store, ArgumentModel.IResolver resolver) where _Statement : StatementBase
	{
		GroupBuilder<_Statement, _NewStatementArgs> builder = new GroupBuilder<_Statement, _NewStatementArgs>(context, factory, statementDescriptors, store, name, Descriptors);
		return builder.Assemble(this, resolver);
	}

	private class GroupBuilder<_Statement, _NewStatementArgs> where _Statement : StatementBase
	{
		public readonly BacktraceContext Context;
		public readonly StatementFactory<_Statement, _NewStatementArgs> Factory;
		public readonly IPackageResolver Store;
		public readonly StatementBuilder<_Statement, _NewStatementArgs> StatementDescriptors;
		public readonly string Name;
		private DescriptorResolver[] mResolvers;
		/// <summary>
		/// Maps aliases to the binding that currently owns them; it is filled by all three passes
		/// and read by the later ones, and every DescriptorResolver of one build shares it.
		/// </summary>
		public readonly Dictionary<string, PropertyBinding> Bindings = new Dictionary<string, PropertyBinding>();
		public List<ArgumentModel.IEntrySet> Properties = new List<ArgumentModel.IEntrySet>();
		private List<ProcessingError> mErrors = new List<ProcessingError>();

		public GroupBuilder(BacktraceContext context, StatementFactory<_Statement, _NewStatementArgs> factory, StatementBuilder<_Statement, _NewStatementArgs> statementDescriptors, IPackageResolver store, string name, OptionGroup[] groups)
		{
			Context = context;
			Factory = factory;
			Store = store;
			StatementDescriptors = statementDescriptors ?? throw new ArgumentNullException("StatementDescriptors");
			Name = name;
			mResolvers = DataExtensions.ArraySelect(groups, g => new DescriptorResolver(g));
		}

		/// <summary>
		/// Each pass runs over all groups before the next one starts, so a path or value option may
		/// refer to an alias declared in any group. The result keeps only aliases whose Target is
		/// non-null and merges this group's conditions with those of the statement descriptors.
		/// </summary>
		public ConfigReader Assemble(ConditionalPropertyGroup group, ArgumentModel.IResolver resolver)
		{
			foreach (DescriptorResolver descriptor in mResolvers)
				descriptor.ResolveProperties(this);
			foreach (DescriptorResolver descriptor in mResolvers)
				descriptor.ResolvePaths(this);
			foreach (DescriptorResolver descriptor in mResolvers)
				descriptor.ResolveValues(this);

			return new ConfigReader(group.Backtrace,
				DataExtensions.ArraySelect(mResolvers, r => r.ToResolvedDescriptor(Context, resolver)),
				Bindings.Where(kv => kv.Value.Target != null).ToDictionary(kv => kv.Key, kv => kv.Value.Target),
				Properties.ToArray(),
				group.Conditions.Concat(StatementDescriptors.Conditions),
				mErrors.ToArray());
		}

		/// <summary>
		/// Errors are collected so the remaining options still get processed, except a
		/// FatalException, which is recorded and then rethrown to end the build.
		/// </summary>
		public void RecordError(Exception ex, Node2 node)
		{
			mErrors.Add(new ProcessingError(ex, node.Origin));
			if (ex is FatalException)
				throw ex;
		}
	}

	/// <summary>
	/// Exposes a single editable value together with a fixed choice list. Selected returns the
	/// choice whose name is the current value, or an empty one when no choice matches.
	/// </summary>
	private class ArrayPropertyWrapper : ArgumentModel.IValueHolder, ArgumentModel.IListValues
	{
		private ArgumentModel.IEditableNamed mTarget;
		private readonly ArgumentModel.ParsedName[] mChoices;

		public ArrayPropertyWrapper(ArgumentModel.IEditableNamed target, ArgumentModel.ParsedName[] choices)
		{
			mTarget = target;
			mChoices = choices ?? new ArgumentModel.ParsedName[0];
		}

		public string FirstValue
		{
			get { return mTarget.FirstValue; }
			set { mTarget.FirstValue = value; }
		}

		public ArgumentModel.ParsedName[] Choices
		{
			get { return mChoices; }
		}

		public ArgumentModel.ParsedName Selected
		{
			get { return Choices.FirstOrDefault(x => x.Name == FirstValue); }
		}

		public bool IsReadOnly
		{
			get { return true; }
		}
	}

	/// <summary>
	/// Presents a list as one value: reading gives the first entry's title, writing null or empty
	/// clears the list, and any other value replaces the whole list with that single entry.
	/// </summary>
	private class SingleItemListAdapter : ArgumentModel.IEditableNamed, ArgumentModel.IListValues
	{
		private ArgumentModel.ICommandSet mList;

		public SingleItemListAdapter(ArgumentModel.ICommandSet list)
		{
			mList = list;
		}

		public string FirstValue
		{
			get { return mList.Commands.FirstOrDefault()?.Title; }
			set
			{
				if (string.IsNullOrEmpty(value))
				{
					mList.SetNames(new string[0]);
					return;
				}
				mList.SetNames(new string[] { value });
			}
		}

		public string Label
		{
			get { return ""; }
		}
	}

	/// <summary>
	/// Treats a string of Symbol-separated items as a list; every change rebuilds the items and
	/// writes them back as one joined string, so no item state is kept between calls.
	/// </summary>
	private class DelimitedStringListAdapter : ArgumentModel.ICommandSet, ArgumentModel.IListValues
	{
		private ArgumentModel.ISymbol mSymbol;

		public DelimitedStringListAdapter(ArgumentModel.ISymbol symbol)
		{
			mSymbol = symbol;
		}

		public IEnumerable<ArgumentModel.INamed> Commands
		{
			get { return Values.Select(v => new ListItemReference(this, v)).ToArray(); }
		}

		private IEnumerable<string> Values
		{
			get
			{
				string text = mSymbol.FirstValue;
				if (DataExtensions.IsNullOrEmpty(text))
					return new string[0];
				return text.Split(new char[] { mSymbol.Symbol });
			}
		}

		/// <summary>
		/// Splits Label with the same separator; null when Label is empty.
		/// </summary>
		public string[] Names
		{
			get
			{
				if (!string.IsNullOrEmpty(mSymbol.Label))
					return mSymbol.Label?.Split(new char[] { mSymbol.Symbol });
				return null;
			}
		}

		/// <summary>
		/// Inserts name next to item and writes the list back: Parallel places it after item, any
		/// other mode before it. When item is null or absent, Parallel appends and other modes
		/// prepend. With "a;b;c", item b and Parallel, the result is "a;b;name;c".
		/// </summary>
		public ArgumentModel.INamed Find(ArgumentModel.INamed item, ExecutionMode mode, string name)
		{
			List<string> values = Values.ToList();
			int index = -1;
			if (item != null)
				index = values.IndexOf(item.Title);

			if (index != -1)
			{
				if (mode == ExecutionMode.Parallel)
					index++;
				values.Insert(index, name);
			}
			else if (mode == ExecutionMode.Parallel)
				values.Add(name);
			else
				values.Insert(0, name);

			SetNames(values.ToArray());
			return new ListItemReference(this, name);
		}

		/// <summary>
		/// Removes the first entry equal to item's title and writes the list back; returns false
		/// and changes nothing when no entry matches.
		/// </summary>
		public bool Contains(ArgumentModel.INamed item)
		{
			List<string> values = Values.ToList();
			if (!values.Remove(item.Title))
				return false;
			SetNames(values.ToArray());
			return true;
		}

		public void SetNames(string[] names)
		{
			mSymbol.FirstValue = string.Join(new string(mSymbol.Symbol, 1), names ?? new string[0]);
		}

		private class ListItemReference : ArgumentModel.INamed
		{
			private DelimitedStringListAdapter mAdapter;
			private string mTitle;

			public ListItemReference(DelimitedStringListAdapter adapter, string title)
			{
				mAdapter = adapter;
				mTitle = title;
			}

			public string Title
			{
				get { return mTitle; }
				// Replaces the first entry equal to the old title, with an empty string standing
				// in for null. If the old title is gone, the list is written back unchanged and
				// the reference keeps its old title.
				set
				{
					List<string> values = mAdapter.Values.ToList();
					int index = values.IndexOf(mTitle);
					if (index >= 0)
					{
						string newTitle = value ?? "";
						values[index] = newTitle;
						mTitle = newTitle;
					}
					mAdapter.SetNames(values.ToArray());
				}
			}
		}
	}

	/// <summary>
	/// Links one option node to the value it exposes; Index carries the node's priority, which
	/// Register uses to settle alias conflicts.
	/// </summary>
	private abstract class PropertyBinding
	{
		private Node2 mNode;
		private TokenListView mListView;

		public abstract ArgumentModel.IListValues Target { get; }

		public int Index
		{
			get { return mNode.Priority; }
		}

		protected PropertyBinding(Node2 node)
		{
			mNode = node;
		}

		/// <summary>
		/// Builds the TokenListView once and caches it. A command set is wrapped directly, and a
		/// symbol with a nonzero separator is wrapped through DelimitedStringListAdapter; any other
		/// target is an error.
		/// </summary>
		public TokenListView GetListAccessor()
		{
			if (mListView == null)
			{
				if (Target is ArgumentModel.ICommandSet list)
					mListView = new TokenListView(list);
				else if (Target is ArgumentModel.ISymbol symbol && symbol.Symbol != '\0')
					mListView = new TokenListView(new DelimitedStringListAdapter(symbol));
				else
					throw new Exception("Could not locate the underlying list property");
			}
			return mListView;
		}

		public ArgumentModel.ParameterSlot ToBoundProperty(BacktraceContext context, ArgumentModel.IResolver resolver)
		{
			// A list view created during the values pass takes precedence over the raw target, so
			// its filtered values are what get exposed.
			ArgumentModel.IListValues value = mListView?.view ?? Target;
			if (value != null)
			{
				// Directory lists go through the resolver when one is given. Enumerations gain the
				// node's choices, with a list first reduced to its first item. Single directory,
				// file or string kinds reduce a list to one value.
				switch (mNode.ValueType)
				{
					case Node2.NodeKind.DirectoryList:
						if (value is ArgumentModel.ICommandSet directoryList && resolver != null)
							value = resolver.Resolve(context, directoryList);
						break;
					case Node2.NodeKind.Enumeration:
						if (value is ArgumentModel.IEditableNamed editable)
							value = new ArrayPropertyWrapper(editable, mNode.Choices);
						else if (value is ArgumentModel.ICommandSet enumList)
							value = new ArrayPropertyWrapper(new SingleItemListAdapter(enumList), mNode.Choices);
						break;
					case Node2.NodeKind.Directory:
					case Node2.NodeKind.File:
					case Node2.NodeKind.String:
						if (value is ArgumentModel.ICommandSet list)
							value = new SingleItemListAdapter(list);
						break;
				}
			}

			return new ArgumentModel.ParameterSlot { Description = mNode.Name, DefaultValue = mNode.Help, Owner = value, Kind = mNode.Separator };
		}

		public class ObjectPropertyBinding : PropertyBinding
		{
			public readonly ArgumentModel.IEntrySet Binding;

			public override ArgumentModel.IListValues Target
			{
				get { return Binding.FindEntry(null, false); }
			}

			public ObjectPropertyBinding(Node2 node, ArgumentModel.IEntrySet binding) : base(node)
			{
				Binding = binding;
			}

			/// <summary>
			/// An empty path returns the cached list view when one exists; otherwise the entry set
			/// is searched for the path.
			/// </summary>
			public ArgumentModel.IListValues Resolve(string path)
			{
				if (string.IsNullOrEmpty(path) && mListView != null)
					return mListView.view;
				return Binding?.FindEntry(path, true);
			}
		}

		/// <summary>
		/// Target is looked up through the parent on every access rather than stored.
		/// </summary>
		public class ChildPropertyBinding : PropertyBinding
		{
			public readonly ObjectPropertyBinding Parent;
			public readonly string Path;

			public override ArgumentModel.IListValues Target
			{
				get { return Parent.Resolve(Path); }
			}

			public ChildPropertyBinding(Node2 node, ObjectPropertyBinding parent, string path) : base(node)
			{
				Parent = parent;
				Path = path;
			}
		}

		public class ValuePropertyBinding : PropertyBinding
		{
			private readonly ArgumentModel.IListValues mValue;

			public override ArgumentModel.IListValues Target
			{
				get { return mValue; }
			}

			public ValuePropertyBinding(Node2 node, ArgumentModel.IListValues value) : base(node)
			{
				mValue = value;
			}
		}
	}

	/// <summary>
	/// Holds one binding slot per option of its group, indexed like group.Options; a slot stays
	/// null when no pass binds its option.
	/// </summary>
	private class DescriptorResolver
	{
		private readonly PropertyBinding[] mBindings;
		private readonly OptionGroup mGroup;

		public DescriptorResolver(OptionGroup group)
		{
			mGroup = group;
			mBindings = new PropertyBinding[group.Options.Length];
		}

		/// <summary>
		/// Only slots with a non-null Owner are kept in the resolved descriptor.
		/// </summary>
		public ConfigReader.ResolvedDescriptor ToResolvedDescriptor(BacktraceContext context, ArgumentModel.IResolver resolver)
		{
			return new ConfigReader.ResolvedDescriptor(mGroup.Name,
				DataExtensions.ArrayWhere(mBindings.Select(b => b?.ToBoundProperty(context, resolver) ?? default(ArgumentModel.ParameterSlot)), s => s.Owner != null));
		}

		public void ResolveProperties<_Statement, _NewStatementArgs>(GroupBuilder<_Statement, _NewStatementArgs> builder) where _Statement : StatementBase
		{
			for (int i = 0; i < mGroup.Options.Length; i++)
			{
				Node2.ValuesOption option = mGroup.Options[i] as Node2.ValuesOption;
				if (option == null)
					continue;

				try
				{
					// A null entry set is turned into an error for this option.
					ArgumentModel.IEntrySet entrySet = builder.StatementDescriptors.CreateEntrySet(option, builder.Factory, builder.Context, builder.Store, builder.Name)
						?? throw new ProcessingError("Failed to create property", mGroup.Options[i].Origin);
					builder.Properties.Add(entrySet);
					Register(i, new PropertyBinding.ObjectPropertyBinding(option, entrySet), builder.Bindings);
				}
				catch (Exception ex)
				{
					builder.RecordError(ex, option);
				}
			}
		}

		/// <summary>
		/// Stores the binding in this group's slot and, when the option has an alias, claims the
		/// alias unless the existing binding has a higher priority; on equal priority the later
		/// option wins. With an existing priority of 5, a new option of priority 5 replaces it and
		/// one of priority 3 does not.
		/// </summary>
		private void Register(int index, PropertyBinding binding, Dictionary<string, PropertyBinding> bindings)
		{
			if (!string.IsNullOrEmpty(mGroup.Options[index].Alias))
			{
				string alias = mGroup.Options[index].Alias;
				PropertyBinding existing;
				if (!bindings.TryGetValue(alias, out existing) || mGroup.Options[index].Priority >= existing.Index)
					bindings[alias] = binding;
			}
			mBindings[index] = binding;
		}

		public void ResolvePaths<_Statement, _NewStatementArgs>(GroupBuilder<_Statement, _NewStatementArgs> builder) where _Statement : StatementBase
		{
			for (int i = 0; i < mGroup.Options.Length; i++)
			{
				Node2.PatternOption option = mGroup.Options[i] as Node2.PatternOption;
				if (option == null)
					continue;

				try
				{
					// Tries ever longer dot-separated prefixes of the pattern as an alias: for
					// "a.b.c" it tries "a" with tail "b.c", then "a.b" with "c", then "a.b.c" with
					// an empty tail. The first registered prefix decides, and if none is
					// registered the option stays unbound with no error.
					bool done = false;
					int dot = option.Pattern.IndexOf('.');
					while (!done)
					{
						string head, tail;
						if (dot == -1)
						{
							head = option.Pattern;
							tail = "";
							done = true;
						}
						else
						{
							head = option.Pattern.Substring(0, dot);
							tail = option.Pattern.Substring(dot + 1);
						}

						PropertyBinding binding;
						if (builder.Bindings.TryGetValue(head, out binding))
						{
							// An object binding accepts any tail it can resolve; a child binding
							// matched by its full alias is bound again to the same parent and
							// path.
							if (binding is PropertyBinding.ObjectPropertyBinding objectBinding && objectBinding.Resolve(tail) != null)
							{
								Register(i, new PropertyBinding.ChildPropertyBinding(mGroup.Options[i], objectBinding, tail), builder.Bindings);
								break;
							}

							if (binding is PropertyBinding.ChildPropertyBinding childBinding && string.IsNullOrEmpty(tail))
							{
								Register(i, new PropertyBinding.ChildPropertyBinding(mGroup.Options[i], childBinding.Parent, childBinding.Path), builder.Bindings);
								break;
							}

							// A matching alias that cannot serve the tail is an error; a longer
							// prefix is not tried.
							throw new Exception("Failed to locate " + option.Pattern);
						}

						dot = option.Pattern.IndexOf('.', dot + 1);
					}
				}
				catch (Exception ex)
				{
					builder.RecordError(ex, option);
				}
			}
		}

		public void ResolveValues<_Statement, _NewStatementArgs>(GroupBuilder<_Statement, _NewStatementArgs> builder) where _Statement : StatementBase
		{
			for (int i = 0; i < mGroup.Options.Length; i++)
			{
				Node2.ElementNode option = mGroup.Options[i] as Node2.ElementNode;
				if (option == null)
					continue;

				try
				{
					// Hidden elements are skipped and get no binding.
					if (!option.IsVisible)
						continue;

					PropertyBinding binding;
					// Source must name an alias bound earlier; an unknown alias or a null filter
					// leaves the option unbound without an error.
					if (builder.Bindings.TryGetValue(option.Source, out binding))
					{
						ArgumentModel.IListValues values = binding.GetListAccessor().CreateFilter(option);
						if (values != null)
							Register(i, new PropertyBinding.ValuePropertyBinding(mGroup.Options[i], values), builder.Bindings);
					}
				}
				catch (Exception ex)
				{
					builder.RecordError(ex, option);
				}
			}
		}
	}
}
