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
		var candidates = (Project.CodeModelCache?.a?.AllTargets).EnsureNotNull()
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

		var pending = o1(target, false);
		foreach (var reference in changed)
		{
			var related = (CMakeCodeModel.Target)reference.Tag;
			string path = related.FullPath ?? related.name;
			if (reference.IsSelected)
			{
				pending.g.Remove(path);
				pending.f[path] = new CMakeCodeModel.ReconstructedReference(target, related, related.name, path);
			}
			else
			{
				pending.f.Remove(path);
				pending.g.Add(path);
			}
		}
		Project.RefreshProject(false);
	}
}
