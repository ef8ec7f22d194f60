/*
 * Represents a link reference between CMake targets as a tree node, and can remove that reference
 * from the owning target's CMake script. Removal finds the matching argument in the PRIVATE
 * target_link_libraries statements and asks for confirmation. It then deletes that line, records
 * the change in the target's pending changes and reloads the project. Renaming is not supported.
 */
using static CMakeServerClient.Message.Reply;
using System;
using System.Linq;

class CMakeReferenceItem : BaseProjectItem, IProjectConfig
{
    CodeModel.ReconstructedReference reference;

    public CMakeReferenceItem(CMakeProject project, CodeModel.ReconstructedReference reference) : base(project, false)
    {
        Category = ItemCategory.Reference;
        _DisplayName = reference.ShortName;
        _ImageIndex = ProjectHost.ImageIndex.Reference;
        // The reference is stored here because LoadModel only checks the type and does not keep
        // the object.
        this.reference = reference;
        LoadModel(reference);
    }

    public override bool LoadModel(object source)
    {
        var reference = source as CodeModel.ReconstructedReference;
        if (reference == null)
            return false;
        return true;
    }

    public override PropertyBag CreateProperties()
    {
        return new CodeModelItemBrowseObject(new BrowseObject(this), VisibleObjectName, "CMake Reference");
    }

    /// <summary>
    /// These IProjectConfig members are fixed: Kind is Exclude, there is no description, and the
    /// item is not read-only.
    /// </summary>
    public StatusValue Kind => StatusValue.Exclude;

    public string Description => null;

    public bool IsReadOnly => false;

    public void RemoveReference(bool deleteFromStorage)
    {
        if (reference.RelatedTarget == null)
            throw new Exception("Could not locate a target corresponding to " + reference.FullPath);

        // Both lookups and both possible exceptions happen before the prompt, so the user is only
        // asked when a removable argument exists.
        var script = Project.ScriptEditor.GetTargetScript(reference.OwningTarget);
        var link = script.FindStatements("target_link_libraries", "PRIVATE");
        var targetName = reference.RelatedTarget.name;
        // Arguments are first matched against the related target's name, then against its link
        // name from the script editor. The first match across all statements wins.
        var actual = link.Statements.SelectMany(s => s.Arguments).FirstOrDefault(a => a.Value == targetName);
        if (actual == null)
        {
            var linkedTarget = Project.ScriptEditor.GetLinkName(reference.RelatedTarget);
            actual = link.Statements.SelectMany(s => s.Arguments).FirstOrDefault(a => a.Value == linkedTarget);
        }

        if (actual == null)
            throw new Exception("Unable to locate a direct reference to " + reference.ShortName + " among target_link_libraries() statements for " + reference.OwningTarget.name);

        var confirmation = $"Remove reference to {reference.ShortName}?";
        if (!Prompts.AskYesNo(confirmation, new object[0]))
            return;

        actual.SetCommentLine("");
        actual.RemoveThisLine();
        var settingsTarget = Project.ScriptEditor.GetChangesForTarget(reference.OwningTarget) ?? throw new Exception("Could not locate changes collection for target");
        // After the script line is removed, the short name is dropped from the package reference
        // names and the related target's path is added to ReferencedTargetPaths before the reload.
        settingsTarget.PackageReferenceNames.Remove(reference.ShortName);
        settingsTarget.ReferencedTargetPaths.Add(reference.RelatedTarget.FullPath);
        Project.ReloadProject(false);
    }

    public void RenameItem(string newName)
    {
        // Renaming always throws, and OnRename does nothing.
        throw new NotSupportedException();
    }

    public void OnRename(string newName)
    {
    }

    public class BrowseObject
    {
        readonly CMakeReferenceItem _Item;

        public BrowseObject(CMakeReferenceItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string FullPath => _Item.reference?.FullPath;

        public string RawPath => _Item.reference?.RawPath;
    }
}
