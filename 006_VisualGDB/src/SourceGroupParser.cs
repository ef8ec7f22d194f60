/*
 * Reads and edits CMake-style source_group(name FILES ...) statements in a parsed statement list.
 * SourceGroups filters the context's statements by command name and converts each through
 * ToSourceGroup; FindSourceGroup looks a group up by name and can insert a new statement for it.
 * SourceGroup2 keeps the statement as entry, so its edit methods change that statement's arguments
 * directly and write them back through Commit.
 */
using System;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;

class SourceGroupParser
{
	private const string SourceGroup = "source_group";

	ParseContext2 _mfActual;
	public SourceGroupParser(ParseContext2 mfActual)
	{
		_mfActual = mfActual;
	}

	/// <summary>
	/// Returns default (IsValid false) unless the command is source_group, compared
	/// case-insensitively, with at least two arguments and FILES as the second; the files are the
	/// arguments after FILES, with nulls dropped.
	/// </summary>
	public SourceGroup2 ToSourceGroup(ArgumentSource statement)
	{
		if (StringComparer.InvariantCultureIgnoreCase.Compare(statement.Name, SourceGroup) != 0)
			return default(SourceGroup2);
		if (statement.Arguments.Count < 2)
			return default(SourceGroup2);
		if (StringComparer.InvariantCultureIgnoreCase.Compare(statement.Arguments[1].Content, "FILES") != 0)
			return default(SourceGroup2);

		return new SourceGroup2 { name = statement.Arguments[0].Content, files = statement.Arguments.Skip(2).Select(i => i.Content).WhereNotNullArray(), entry = statement };
	}

	public IEnumerable<SourceGroup2> SourceGroups
	{
		get
		{
			// A statement named source_group but lacking FILES still comes through, as an invalid
			// default, so callers check IsValid.
			return _mfActual.Statements.Where(i => StringComparer.InvariantCultureIgnoreCase.Compare(i.Name, SourceGroup) == 0).Select(ToSourceGroup);
		}
	}


	public SourceGroup2 FindSourceGroup(string path, bool createIfMissing)
	{
		// Slashes are turned into backslashes on both sides, so "src/app" finds a group named
		// "src\app"; the comparison itself is case-sensitive.
		var ret = SourceGroups.FirstOrDefault(i => i.name?.Replace('/', '\\') == path.Replace('/', '\\'));
		if (ret.IsValid)
			return ret;
		if (createIfMissing)
		{
			int index;
			var statement = _mfActual.InsertStatement(ExecutionMode.Parallel, null, new QueryDefinition(SourceGroup, new[] { path, "FILES" }), out index);
			return new SourceGroup2() {  files = new string[0], name = path, entry = statement };
		}
		return default(SourceGroup2);
	}
	public struct SourceGroup2
	{
		public string name;
		public IEnumerable<string> files;
		public ArgumentSource entry;

		public bool IsValid
		{
			get
			{
				return name != null && entry != null;
			}
		}

		public override string ToString()
		{
			return name;
		}

		public void SetName(string newName)
		{
			entry.Arguments[0] = new CMakeNode.TokenNode(newName, true);
		}

		public void AddFiles(IEnumerable<string> values, bool updateDocument)
		{
			var existing = entry.Arguments.Skip(2).Select(i => i.Content).WhereNotNull().ToHashSet();
			foreach (var value in values)
			{
				if (!existing.Contains(value))
					entry.Arguments.Add(value);
			}
			if (updateDocument)
				entry.Commit(this);
		}


		public void ReplaceFile(string name, string value, bool alwaysUpdateDocument = true)
		{
			// Scanning starts at 2 to skip the name and FILES; a null value removes the matching
			// argument, otherwise it is replaced by a token built with PathHelper.ReplaceFileName.
			for (int i = 2; i < entry.Arguments.Count; i++)
			{
				if (entry.Arguments[i].Content == name)
				{
					if (value == null)
						entry.Arguments.RemoveAt(i);
					else
						entry.Arguments[i] = new CMakeNode.TokenNode(PathHelper.ReplaceFileName(name, value), true);
				}
			}
			if (alwaysUpdateDocument)
				entry.Commit(this);
		}
	}
}
