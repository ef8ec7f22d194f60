using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// List variables of a CMake file: the values of a set(NAME value...) command, read and changed
/// as an editable list.
/// </summary>
internal partial class ParseContext2
{
	/// <summary>
	/// The values of the first set(<paramref name="name"/> ...) command of the file as an editable
	/// list. A change rewrites that command; when the file has none, the first value added creates
	/// it right before the first <paramref name="anchorCommand"/> command (e.g. "include"), or,
	/// without one, where <paramref name="mode"/> puts new commands (Sequential: at the start,
	/// Parallel: at the end). With <paramref name="createNow"/> a missing command is created at
	/// once, without values.
	/// </summary>
	public ArgumentModel.ICommandSet GetList(string name, string anchorCommand, ExecutionMode mode, bool createNow)
	{
		if (string.IsNullOrEmpty(name))
			throw new ArgumentNullException(nameof(name));
		var list = new VariableList(this, name, anchorCommand, mode);
		if (createNow && list.FindStatement() == null)
			list.CreateStatement(new string[0]);
		return list;
	}

	/// <summary>Stores list changes at once.</summary>
	class ImmediateStore : IDeferredExecutor
	{
		public static readonly ImmediateStore Instance = new ImmediateStore();

		public bool TryInvoke(object owner, Action action) => false;
	}

	class VariableList : StringListModel
	{
		readonly ParseContext2 _File;
		readonly string _Name;
		readonly string _AnchorCommand;
		readonly ExecutionMode _Mode;

		public VariableList(ParseContext2 file, string name, string anchorCommand, ExecutionMode mode)
			: base(ImmediateStore.Instance)
		{
			_File = file;
			_Name = name;
			_AnchorCommand = anchorCommand;
			_Mode = mode;
		}

		internal ArgumentSource FindStatement()
		{
			return _File.Statements.FirstOrDefault(s => StringComparer.OrdinalIgnoreCase.Equals(s.Name, "set") && s.Arguments.FirstOrDefault()?.Content == _Name);
		}

		internal ArgumentSource CreateStatement(string[] values)
		{
			var definition = new QueryDefinition
			{
				correspondingCommand = "set",
				parameters = new[] { _Name }.Concat(values).ToArray(),
			};
			ArgumentSource anchor = _AnchorCommand == null ? null : _File.Statements.FirstOrDefault(s => StringComparer.OrdinalIgnoreCase.Equals(s.Name, _AnchorCommand));
			int index;
			if (anchor == null)
				return _File.InsertStatement(_Mode, null, definition, out index);
			// Sequential inserts right after the given command (at the start without one), so the
			// command before the anchor puts the new one right before the anchor.
			ArgumentSource previous = _File.Statements.TakeWhile(s => s != anchor).LastOrDefault();
			return _File.InsertStatement(ExecutionMode.Sequential, previous, definition, out index);
		}

		protected override string[] Entries
		{
			get
			{
				var statement = FindStatement();
				if (statement == null)
					return new string[0];
				return statement.Arguments.Skip(1).Select(a => a.Content).Where(v => v != null).ToArray();
			}
			set
			{
				var values = value ?? new string[0];
				var statement = FindStatement();
				if (statement == null)
				{
					if (values.Length > 0)
						CreateStatement(values);
					return;
				}
				statement.Arguments.Assign(new CMakeNode[] { new CMakeNode.TokenNode(_Name, true) }.Concat(values.Select(v => new CMakeNode.TokenNode(v, true))));
				statement.ApplyEdit(null);
			}
		}
	}
}
