using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;
using CMakeCodeModel = CMakeServerClient.Message.Reply.CodeModel;

internal partial class CMakeSubsystemBase
{
	const string LinkCommand = "target_link_libraries";
	const string LinkScope = "PRIVATE";

	/// <summary>
	/// Lets the user pick the targets the target links (its target_link_libraries(name PRIVATE
	/// ...) statement): every other library target of the code model is offered, checked when the
	/// statement names it. The new list is written to the target's CMakeLists.txt, and the added
	/// and removed references are kept as pending edits, so the tree shows them before CMake
	/// reports the new code model.
	/// </summary>
	public void ManageReferences(CMakeCodeModel.Target target)
	{
		if (target == null)
			throw new ArgumentNullException(nameof(target));

		var session = new TargetEditSession(this, target);
		var linked = (session.ReadStatement(LinkCommand, LinkScope, out _) ?? new string[0]).ToList();
		var candidates = (Project.CodeModelCache?.CodeModel?.AllTargets).EnsureNotNull()
			.Where(t => !ReferenceEquals(t, target) && !string.IsNullOrEmpty(t.name) && t.type != "EXECUTABLE" && !IsUtilityTarget(t))
			.GroupBy(t => t.name)
			.Select(g => g.First())
			.OrderBy(t => t.name)
			.ToArray();

		var list = new CMakeEditManager.ReferenceEditList
		{
			References = candidates.Select(t => new CMakeEditManager.EditableTargetReference(t.name, t.fullName == null ? null : "(" + t.fullName + ")", linked.Contains(t.name), t) { TargetType = t.type }).ToArray()
		};
		if (!ManageReferencesWindow.Run(list, null))
			return;

		var changed = list.References.Where(r => r.HasChanged).ToArray();
		if (changed.Length == 0)
			return;

		var values = linked.Where(name => !changed.Any(r => r.Name == name && !r.IsSelected))
			.Concat(changed.Where(r => r.IsSelected).Select(r => r.Name))
			.Distinct()
			.ToArray();
		session.WriteStatement(LinkCommand, LinkScope, values);
		session.SaveModifiedProjectFile();

		var pending = GetEntry(target, false);
		foreach (var reference in changed)
		{
			var related = (CMakeCodeModel.Target)reference.Tag;
			string path = related.FullPath ?? related.name;
			if (reference.IsSelected)
			{
				pending.RemovedReferences.Remove(path);
				pending.AddedReferences[path] = new CMakeCodeModel.ReconstructedReference(target, related, related.name, path);
			}
			else
			{
				pending.AddedReferences.Remove(path);
				pending.RemovedReferences.Add(path);
			}
		}
		Project.RefreshProject(false);
	}

	/// <summary>The link statements of the target's CMakeLists.txt, as a reference node edits them.</summary>
	public LinkStatements GetSharedCMakeLists(CMakeCodeModel.Target target)
	{
		if (target == null)
			throw new ArgumentNullException(nameof(target));
		return new LinkStatements(this, target);
	}

	/// <summary>The path CMake gives the target's output, as a link statement may name it.</summary>
	public string GetTargetFullPath(CMakeCodeModel.Target target) => target?.FullPath;

	/// <summary>The pending edits of the target's references (made when none are pending yet).</summary>
	public ReferenceChanges GetTargetFileModificationSet(CMakeCodeModel.Target target)
	{
		if (target == null)
			return null;
		return new ReferenceChanges(GetEntry(target, false));
	}

	/// <summary>
	/// The pending reference edits of a target: RemovedSourceFiles forgets references added since
	/// the last code model (by their short name), AutoLibraryReferences hides references (by their
	/// full path) until CMake reports the new model.
	/// </summary>
	public class ReferenceChanges
	{
		readonly ChangeSet _Changes;

		public ReferenceChanges(ChangeSet changes)
		{
			_Changes = changes;
		}

		public AddedReferenceNames RemovedSourceFiles => new AddedReferenceNames(_Changes);

		public ICollection<string> AutoLibraryReferences => _Changes.RemovedReferences;
	}

	/// <summary>The references added since the last code model, by their short names.</summary>
	public class AddedReferenceNames
	{
		readonly ChangeSet _Changes;

		public AddedReferenceNames(ChangeSet changes)
		{
			_Changes = changes;
		}

		/// <summary>Forgets the added references called <paramref name="shortName"/>; false when there was none.</summary>
		public bool Remove(string shortName)
		{
			var keys = _Changes.AddedReferences.Where(kv => (kv.Value as CMakeCodeModel.ReconstructedReference)?.ShortName == shortName).Select(kv => kv.Key).ToArray();
			foreach (var key in keys)
				_Changes.AddedReferences.Remove(key);
			return keys.Length > 0;
		}
	}

	/// <summary>The statements of one target's CMakeLists.txt that name it.</summary>
	public class LinkStatements
	{
		readonly CMakeSubsystemBase _Owner;
		readonly CMakeCodeModel.Target _Target;

		public LinkStatements(CMakeSubsystemBase owner, CMakeCodeModel.Target target)
		{
			_Owner = owner;
			_Target = target;
		}

		/// <summary>The "command(target scope ...)" statements of the file (none when there are none).</summary>
		public LinkStatementGroup TryGetExisting(string command, string scope)
		{
			var file = _Owner.GetFile(System.IO.Path.Combine(_Target.sourceDirectory, "CMakeLists.txt"));
			var calls = file.Statements.Select(s => file.StatementAtLine(s.Position.Line))
				.Where(s => s != null && s.Name == command && s.Arguments.FirstOrDefault() == _Target.name && (scope == null || s.Arguments.ElementAtOrDefault(1) == scope))
				.Select(s => new LinkCall(file, s, scope == null ? 1 : 2))
				.ToArray();
			return new LinkStatementGroup(calls);
		}
	}

	public class LinkStatementGroup
	{
		public readonly LinkCall[] Calls;

		public LinkStatementGroup(LinkCall[] calls)
		{
			Calls = calls ?? new LinkCall[0];
		}
	}

	/// <summary>One link statement: its arguments after the target name and the scope.</summary>
	public class LinkCall
	{
		readonly CMakeFile _File;
		readonly CMakeVariable _Statement;
		readonly int _FirstValue;

		public LinkCall(CMakeFile file, CMakeVariable statement, int firstValue)
		{
			_File = file;
			_Statement = statement;
			_FirstValue = firstValue;
		}

		public IEnumerable<LinkArgument> Arguments => _Statement.Arguments.Skip(_FirstValue).Select(a => new LinkArgument(this, a)).ToArray();

		internal void Replace(string oldValue, string newValue)
		{
			var values = _Statement.Arguments.Skip(_FirstValue).ToList();
			int index = values.IndexOf(oldValue);
			if (index < 0)
				return;
			if (string.IsNullOrEmpty(newValue))
				values.RemoveAt(index);
			else
				values[index] = newValue;
			_Statement.ReplaceValues(_FirstValue, values.ToArray());
		}

		internal void Write()
		{
			_Statement.Commit();
			_File.Save();
		}
	}

	/// <summary>
	/// One argument of a link statement: the target or library it names. SetRawText changes it
	/// (an empty text removes it); DisableCMakeRewrite writes the statement as it now is.
	/// </summary>
	public class LinkArgument
	{
		readonly LinkCall _Call;
		string _Text;

		public LinkArgument(LinkCall call, string text)
		{
			_Call = call;
			_Text = text;
		}

		public string ReferencedTargetPath => _Text;

		public void SetRawText(string text)
		{
			_Call.Replace(_Text, text);
			_Text = text;
		}

		public void DisableCMakeRewrite()
		{
			_Call.Write();
		}
	}
}
