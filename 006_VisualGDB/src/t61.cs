/*
 * Presents the statements collected for one command as a set of named sub-properties that a
 * property model can read and edit. The constructor builds one property object per sub-property
 * from the ArgumentSpec: list-valued, yes/no, choice-list or single-text. Each object reads
 * through the ArgumentBinders in the shared StatementCollection and writes through the binder that
 * GetOrCreateStatement picks, which creates a statement when none exists. The nameless
 * sub-property is held in _self and the named ones in _dict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class PropertyNode : ArgumentModel.IEntrySet
{
	ArgumentModel.IListValues _self;
	readonly Dictionary<string, ArgumentModel.IListValues> _dict = new Dictionary<string, ArgumentModel.IListValues>();
	readonly string _name;

	SourceGroupRuleSet.StatementCollection _properties;

	ArgumentSpec _configInfo;

	public ArgumentBinder[] Statements
	{
		get
		{
			return _properties.Statements;
		}
	}

	public override string ToString()
	{
		return _name;
	}

	public PropertyNode(string name, SourceGroupRuleSet.StatementCollection properties, ArgumentSpec info)
	{
		_properties = properties;
		_name = name;
		_configInfo = info;
		bool gotProp = false;
		// A spec with an empty Variable name becomes the nameless main property; a non-empty
		// Constraint gives a read-only choice list, otherwise a single text value.
		foreach (var prop in info.IntraArrayMatchFormat.EnsureNotNull())
		{
			if (prop.Variable != null)
			{
				ArgumentModel.IListValues value;
				if (!prop.Constraint.IsNullOrEmpty())
					value = new ItemListProperty(this, prop.Variable, prop.Constraint, true);
				else
					value = new CharacterProperty(this, prop.Variable);

				if (prop.Variable == "")
				{
					_self = value;
					gotProp = true;
				}
				else
					_dict[prop.Variable] = value;
			}
		}
		// Only when the loop produced no nameless property: an empty Right makes the main property
		// a list over RestName, also registered under that name; otherwise each Right entry
		// becomes a yes/no, a separator-delimited text, or a list property by its mode.
		if (!gotProp)
		{
			if (info.Right.IsNullOrEmpty())
			{
				_self = DiscardUnusedProperties(new MultiValueProperty(this, info.RestName));
				if (!string.IsNullOrEmpty(info.RestName))
					_dict[info.RestName] = _self;
			}
			else
				foreach (var spec in info.Right)
				{
					if (spec.mode == SplitMode.ArgumentList)
						_dict[spec.name] = new BooleanProperty(this, spec.name);
					else if (spec.mode == SplitMode.KeyValue)
						_dict[spec.name] = new CharacterProperty(this, spec.name, spec.separator);
					else
						_dict[spec.name] = DiscardUnusedProperties(new MultiValueProperty(this, spec.name));
				}
		}
	}

	/// <summary>
	/// When there is exactly one statement holding exactly one value of the form "${NAME}", the
	/// property is redirected to the list of variable NAME from that statement's context. Example:
	/// "${SRCS}" has length 7, and Substring(2, 4) yields "SRCS". If that lookup returns null, the
	/// plain list is kept.
	/// </summary>
	private ArgumentModel.IListValues DiscardUnusedProperties(MultiValueProperty prop)
	{
		var appended = prop.Commands.ToArray();
		if (appended.Length == 1 && _properties.Statements.Length == 1)
		{
			var value = appended[0].Title ?? "";
			if (value.StartsWith("${") && value.EndsWith("}"))
			{
				var propertyName = value.Substring(2, value.Length - 3).Trim();
				var ret = _properties.Statements[0].Context.GetList(propertyName, null, ExecutionMode.Parallel, true);
				if (ret != null)
					return ret;
			}
		}
		return prop;
	}
	public IEnumerable<KeyValuePair<string, ArgumentModel.IListValues>> Pairs
	{
		get
		{
			// The main property is reported first, with a null key, followed by the named ones.
			if (_self != null)
				yield return new KeyValuePair<string, ArgumentModel.IListValues>(null, _self);
			foreach (var kv in _dict)
				yield return kv;
		}
	}

	public IEnumerable<StatementBase> Items
	{
		get
		{
			return _properties.Statements;
		}
	}

	/// <summary>
	/// A null or empty name selects the main property; with ensureExists, an absent entry throws
	/// instead of returning null.
	/// </summary>
	public ArgumentModel.IListValues FindEntry(string name, bool ensureExists)
	{
		ArgumentModel.IListValues item;
		if (string.IsNullOrEmpty(name))
			item = _self;
		else
			item = _dict.GetOrDefault(name);

		if (item == null && ensureExists)
			throw new MissingSubPropertyException(this, name);

		return item;
	}

	public class PropertyMemberBase
	{
		public readonly PropertyNode Owner;
		protected readonly string propertyName;

		public PropertyMemberBase(PropertyNode owner, string name)
		{
			Owner = owner;
			propertyName = name;
		}

		public override string ToString()
		{
			return string.Format("{0}.{1}", Owner, propertyName);
		}
	}

	class MultiValueProperty : PropertyMemberBase, ArgumentModel.ICommandSet, ArgumentModel.IListValues
	{
		public MultiValueProperty(PropertyNode owner, string name) : base(owner, name)
		{
		}


		public IEnumerable<ArgumentModel.INamed> Commands
		{
			get
			{
				// Concatenates this group's values from every matched statement, in statement
				// order.
				return Owner.Statements.SelectMany(i => ThisPropertyStatements(i)).ToArray();
			}
		}


		private static ArgumentBinder.ArgumentValue[] __empty = new ArgumentBinder.ArgumentValue[0];

		public string[] Names
		{
			get
			{
				return null;
			}
		}

		private IEnumerable<ArgumentBinder.ArgumentValue> ThisPropertyStatements(ArgumentBinder arg)
		{
			return (arg.FindGroup(propertyName))?.Items ?? __empty;
		}

		public void SetNames(string[] value)
		{
			if (value == null)
				value = new string[0];

			if (Owner.Statements.Length == 0)
			{
				Owner._properties.GetOrCreateStatement();
				if (Owner.Statements.Length == 0)
					throw new Exception("Failed to create a new statement for " + Owner._name);
			}

			// With a single statement, the group is rebuilt in the order of the requested names.
			// Existing values are reused by title and new ones are created for the rest; values
			// without a title are kept and moved to the end.
			if (Owner.Statements.Length == 1)
			{
				var dict = new Dictionary<string, ArgumentBinder.ArgumentValue>();
				var subsequentUnmodifiableStatements = new List<ArgumentBinder.ArgumentValue>();
				var statement = Owner.Statements[0].FindGroup(propertyName) ?? throw new Exception(string.Format("Could not get {0}.{1}", Owner.Statements[0], propertyName));
				foreach (var elem in statement.Items)
				{
					if (elem.Title == null)
						subsequentUnmodifiableStatements.Add(elem);
					else
						dict[elem.Title] = elem;
				}
				{
					var newValue = new List<ArgumentBinder.ArgumentValue>();
					foreach (var newFile in value)
					{
						if (dict.TryGetValue(newFile, out ArgumentBinder.ArgumentValue overridenValue))
							newValue.Add(overridenValue);
						else
							newValue.Add(statement.CreateValue(newFile, false));
					}
					newValue.AddRange(subsequentUnmodifiableStatements);
					statement.ReplaceValues(newValue);
				}
			}
			else
			{
				// With several statements, titled values that were not requested are removed
				// wherever they occur, and requested names found anywhere are struck from
				// valuesToAdd. The remaining names go into the statement GetOrCreateStatement
				// picks, in the order they were requested.
				var namesToAdd = value.ToHashSet();
				var valuesToAdd = value.ToHashSet();
				foreach (var arg in Owner.Statements)
				{
					var statement = arg.FindGroup(propertyName);
					if (statement != null)
					{
						foreach (var elem in statement.Items.ToArray())
						{
							if (elem.Title != null)
							{
								if (namesToAdd.Contains(elem.Title))
									valuesToAdd.Remove(elem.Title);
								else
									statement.RemoveValue(elem);
							}
						}
					}
				}
				if (valuesToAdd.Count > 0)
				{
					var newStatement = Owner._properties.GetOrCreateStatement()?.FindGroup(propertyName);
					if (newStatement == null)
						throw new Exception("Failed to create a new statement");
					foreach (var name in value)
					{
						if (valuesToAdd.Contains(name))
							newStatement.InsertValue(null, ExecutionMode.Parallel, name, false);
					}
				}
			}
		}

		/// <summary>
		/// Removes the given value from each statement's group that holds it and reports whether
		/// any removal happened; an object that is not an ArgumentValue is never removed.
		/// </summary>
		public bool Contains(ArgumentModel.INamed statement)
		{
			bool ret = false;
			foreach (var arg in Owner.Statements)
			{
				var stat = arg.FindGroup(propertyName);
				if (stat != null && statement is ArgumentBinder.ArgumentValue o && stat.RemoveValue(o))
				{
					ret = true;
				}
			}

			return ret;
		}

		/// <summary>
		/// Given an ArgumentValue, each statement's group is offered the insertion relative to it,
		/// and the first non-null result is returned. Otherwise the value is inserted without an
		/// anchor into the preferred statement, and a group missing there throws
		/// MissingSubPropertyException.
		/// </summary>
		public ArgumentModel.INamed Find(ArgumentModel.INamed statement, ExecutionMode unitType, string name)
		{
			if (statement is ArgumentBinder.ArgumentValue)
			{
				var o = (ArgumentBinder.ArgumentValue)statement;
				foreach (var arg in Owner.Statements)
				{
					var os = arg.FindGroup(propertyName)?.InsertValue(o, unitType, name, true);
					if (os != null)
						return os;
				}
			}
			var project = Owner._properties.GetOrCreateStatement();
			var group = project.FindGroup(propertyName);
			if (group == null)
				throw new MissingSubPropertyException(Owner, propertyName);
			return group.InsertValue(null, unitType, name, false);
		}
	}

	class SingleValueProperty : PropertyMemberBase
	{
		public SingleValueProperty(PropertyNode owner, string name) : base(owner, name)
		{
		}

		public string FirstValue
		{
			get
			{
				// Reads the first title from the first matched statement's group, or null when
				// there is no statement, group or value.
				var expr = Owner.Statements.FirstOrDefault()?.FindGroup(propertyName);
				if (expr == null)
					return null;
				return expr.Items.EnsureNotNull().FirstOrDefault()?.Title;
			}
			set
			{
				// Writes to the preferred statement, creating one if needed: a null or empty value
				// clears the group, and any other value replaces it with that one value.
				var project = Owner._properties.GetOrCreateStatement() ?? throw new Exception("Failed to create a statement");
				var folder = project.FindGroup(propertyName) ?? throw new Exception(string.Format("Failed to obtain {0} for {1}", propertyName, project));

				if (string.IsNullOrEmpty(value))
					folder.ReplaceValues(new ArgumentBinder.ArgumentValue[0]);
				else
					folder.ReplaceValues(new[] { folder.CreateValue(value, false) });
			}
		}
	}

	public class BooleanProperty : PropertyMemberBase, ArgumentModel.IValueHolder, ArgumentModel.IListValues, ArgumentModel.IToggleable
	{
		public const string YesValue = "Yes";
		public const string NoValue = "No";
		private readonly bool _isReadOnly;

		readonly ArgumentModel.ParsedName[] _choices = new ArgumentModel.ParsedName[] { new ArgumentModel.ParsedName("Yes", null, null), new ArgumentModel.ParsedName("No", null, null) };

		public BooleanProperty(PropertyNode owner, string name) : base(owner, name)
		{
		}

		public string FirstValue
		{
			get
			{
				if (IsEnabled)
					return YesValue;
				else
					return NoValue;
			}
			set
			{
				// Only the exact, case-sensitive text "Yes" enables; any other text, null
				// included, disables.
				IsEnabled = (value == YesValue);
			}
		}

		public ArgumentModel.ParsedName[] Choices
		{
			get
			{
				return _choices;
			}
		}

		public bool IsReadOnly
		{
			get { return _isReadOnly; }
		}

		public ArgumentModel.ParsedName Selected
		{
			get
			{
				// Reports the first choice ("Yes") when enabled and the last choice ("No") otherwise.
				return IsEnabled ? Choices.FirstOrDefault() : Choices.LastOrDefault();
			}
		}

		public bool IsEnabled
		{
			get
			{
				// Enabled means the first statement's group holds at least one value.
				var expr = Owner.Statements.FirstOrDefault()?.FindGroup(propertyName);
				if (expr == null)
					return false;
				return expr.HasValues;
			}
			set
			{
				var project = Owner._properties.GetOrCreateStatement() ?? throw new Exception("Failed to create a statement");
				var property = project.FindGroup(propertyName) ?? throw new Exception(string.Format("Failed to obtain {0} for {1}", propertyName, project));
				// Disabling clears the group; enabling stores a single value equal to the group's
				// own name.
				if (!value)
					property.ReplaceValues(new ArgumentBinder.ArgumentValue[0]);
				else
					property.ReplaceValues(new[] { property.CreateValue(property.Name, true) });
			}
		}
	}

	class ItemListProperty : SingleValueProperty, ArgumentModel.IValueHolder, ArgumentModel.IListValues
	{
		private readonly ArgumentModel.ParsedName[] _choices;
		private readonly bool _isReadOnly;

		/// <summary>
		/// PropertyNode builds these from a spec's Constraint and always passes isReadOnly as true.
		/// </summary>
		public ItemListProperty(PropertyNode owner, string name, ArgumentModel.ParsedName[] choices, bool isReadOnly) : base(owner, name)
		{
			_choices = choices;
			_isReadOnly = isReadOnly;
		}

		public ArgumentModel.ParsedName[] Choices
		{
			get
			{
				return _choices;
			}
		}

		public bool IsReadOnly
		{
			get { return _isReadOnly; }
		}

		public ArgumentModel.ParsedName Selected
		{
			get
			{
				// Reports the choice whose name is the current value, or none when no choice matches.
				return Choices.FirstOrDefault(x => x.Name == FirstValue);
			}
		}
	}

	class CharacterProperty : SingleValueProperty, ArgumentModel.ISymbol, ArgumentModel.IEditableNamed, ArgumentModel.IListValues
	{
		readonly char _delimiter;
		public CharacterProperty(PropertyNode owner, string name, char delimiter = '\0') : base(owner, name)
		{
			_delimiter = delimiter;
		}

		public string DefaultString
		{
			get
			{
				return null;
			}
		}

		string ArgumentModel.IEditableNamed.Label => DefaultString;

		/// <summary>
		/// The separator given by a key-value spec; '\0' when the property was built without one.
		/// </summary>
		public char Symbol
		{
			get { return _delimiter; }
		}
	}
}

/// <summary>
/// Thrown by FindEntry and MultiValueProperty.Find when the named sub-property does not exist; the
/// message uses the owner's name.
/// </summary>
public class MissingSubPropertyException : Exception
{
	internal MissingSubPropertyException(PropertyNode prop, string missingSubproperty) : base(string.Format("The '{0}' property does not define a subproperty called '{1}'", prop, missingSubproperty))
	{
	}
}
