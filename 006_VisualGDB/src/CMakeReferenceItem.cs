/*
 * Node for one reconstructed library reference of a target. It shows the reference's paths and
 * supports removing it by editing the owning target's target_link_libraries statements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using CMakeIcons = ProjectHost;

class CMakeReferenceItem : SourceItemBase, IFolderActions
{
    readonly CMakeServerClient.Message.Reply.CodeModel.ReconstructedReference ReconstructedReference;

    public CMakeReferenceItem(CMakeProject parentInstance, CMakeServerClient.Message.Reply.CodeModel.ReconstructedReference reference)
        : base(parentInstance, false)
    {
        Source = ItemCategory.Reference;
        ShortName = reference.ShortName;
        Metadata = CMakeIcons.ImageIndex.Reference;
        this.ReconstructedReference = reference;
        MatchesSource(reference);
    }

    /// <summary>
    /// Any ReconstructedReference is accepted, and nothing is updated from it.
    /// </summary>
    public override bool MatchesSource(object data)
    {
        if (!(data is CMakeServerClient.Message.Reply.CodeModel.ReconstructedReference))
            return false;
        return true;
    }

    public override BrowseObjectBase Validate()
    {
        return new ObjectDescriptor(new BrowseObject(this), Label, "CMake Reference");
    }

    public class BrowseObject
    {
        readonly CMakeReferenceItem _Item;

        public BrowseObject(CMakeReferenceItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string FullPath => _Item.ReconstructedReference?.FullPath;
        public string RawPath => _Item.ReconstructedReference?.RawPath;
    }

    public ItemStyle Icon => ItemStyle.References;

    public string Tooltip => null;
    public bool HasChildren => false;
    public void RemoveReference(bool silent)
    {
        // Removal requires both the referenced target and the owning target.
        var rr = ReconstructedReference;
        if (rr.RelatedTarget == null)
            throw new Exception("Could not locate a target corresponding to " + rr.FullPath);

        var changes = Project.CodeModelProxy.GetSharedCMakeLists(rr.OwningTarget);
        // Only PRIVATE target_link_libraries calls in the owning target's shared CMakeLists
        // changes are searched.
        var cmp = changes.TryGetExisting("target_link_libraries", "PRIVATE");
        var targetName = rr.RelatedTarget.name;
        var direct = cmp.Calls.SelectMany(c => c.Arguments).FirstOrDefault(a => a.ReferencedTargetPath == targetName);
        // The first lookup matches an argument by target name. If none is found, the target's full
        // path as computed by the code model proxy is tried.
        if (direct == null)
        {
            var path = Project.CodeModelProxy.GetTargetFullPath(rr.RelatedTarget);
            direct = cmp.Calls.SelectMany(c => c.Arguments).FirstOrDefault(a => a.ReferencedTargetPath == path);
        }

        if (direct == null)
            throw new Exception("Unable to locate a direct reference to " + rr.ShortName + " among target_link_libraries() statements for " + rr.OwningTarget.name);

        // Nothing is edited until the user confirms. Declining returns without changes.
        if (!ErrorReporter.Confirm("Remove reference to " + rr.ShortName + "?"))
            return;
        // Blanking the argument text and disabling CMake rewriting for it removes the reference
        // from the statement.
        direct.SetRawText("");
        direct.DisableCMakeRewrite();
        var mod = Project.CodeModelProxy.GetTargetFileModificationSet(rr.OwningTarget) ?? throw new Exception("Could not locate changes collection for target");
        mod.RemovedSourceFiles.Remove(rr.ShortName);
        // The related target's full path is recorded in the target's AutoLibraryReferences before
        // the refresh.
        mod.AutoLibraryReferences.Add(rr.RelatedTarget.FullPath);
        Project.RefreshProject(false);
    }

    /// <summary>
    /// Renaming a reference always throws; OnNameChanged ignores name changes.
    /// </summary>
    public void Rename(string label)
    {
        throw new NotSupportedException();
    }

    public void OnNameChanged(string label)
    {
    }
}
