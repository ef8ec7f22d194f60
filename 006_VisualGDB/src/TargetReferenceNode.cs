/*
 * Tree leaf for a reference from one CMake target to another; when the referenced target is a test
 * framework it shows a unit-test icon and a framework-based name. Removing it finds the matching
 * target_link_libraries entry by target name or display name, and after the user confirms, it
 * clears that entry's title and records the removal in the target's pending edits, then refreshes
 * the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.Core.CMakeClient;
using VisualGDB.Core.CMakeClient.ResourceBrowserModel;

class TargetReferenceNode : ProjectItemNode, IBrowsable
{
    protected ProjectModel.TargetReference reference;

    public TargetReferenceNode(ProjectBase host, ProjectModel.TargetReference cmakeTargetReference) : base(host,false)
    {
        Source = ItemCategory.Reference;
        ShortName = cmakeTargetReference.TargetName;
        Metadata = ProjectHost.ImageIndex.Reference;
        reference = cmakeTargetReference;
        MatchesSource(cmakeTargetReference);
    }

    /// <summary>
    /// Matching is by Key; on a match the icon and name are refreshed and the new reference
    /// replaces the stored one.
    /// </summary>
    public override bool MatchesSource(object o)
    {
        var input = o as ProjectModel.TargetReference;
        if (input == null)
            return false;

        if (input.Key != reference?.Key)
            return false;

        if (ProjectBase.IsTestFramework(input.To))
        {
            Metadata = ProjectHost.ImageIndex.UnitTest;
            var testInfo = Project.TestFramework;
            // ShortName becomes null when the project has no TestFramework.
            ShortName = testInfo == null ? null : ExtensionsJoin.JoinPrefixed(testInfo, input.To.Info.name, "TEST_FRAMEWORK_NAME");
        }
        else
        {
            Metadata = ProjectHost.ImageIndex.Reference;
            ShortName = input.TargetName;
        }
        reference = input;
        return true;
    }

    public override BrowseObjectBase Validate()
    {
        return new ItemSet(new BrowseObject(this), Label, "CMake Reference");
    }

    public virtual ConfigureResult SortOrder => ConfigureResult.e;
    public string Items => null;
    public bool Toolchain => false;

    public void RemoveDirectory(bool dummy)
    {
        if (reference.To == null)
            throw new Exception($"Could not locate a target corresponding to {reference.Key}");

        var allConfigs = Project.EditManager.GetTargetReferences(reference.From);
        string targetName = reference.To.Info.name;
        // The entry is looked up by the target's info name first and by its display name if that
        // fails.
        var config = allConfigs.Properties?.SelectMany(l => l.Commands).FirstOrDefault(c => c.Title == targetName);
        if (config == null)
        {
            string displayName = Project.EditManager.GetTargetDisplayName(reference.To);
            config = allConfigs.Properties?.SelectMany(l => l.Commands).FirstOrDefault(c => c.Title == displayName);
        }

        if (config == null)
            throw new Exception($"Unable to locate a direct reference to {reference.TargetName} among target_link_libraries() statements for {reference.From.Info.name}");

        // Nothing is changed unless the warning dialog is confirmed.
        if (MessageDialogs.AskWarning($"Remove reference to {reference.TargetName}?", new object[0])) 
        {
            config.Title = null;
            var outrefs = Project.EditManager.GetEditableTarget(reference.From) ?? throw new Exception("Could not locate changes collection for target");
            // A pending addition of the same name is dropped and the target's title is recorded as
            // removed, which hides it from ReferencesNode's merged list.
            outrefs.AddedReferences.Remove(reference.TargetName);
            outrefs.RemovedReferences.Add(reference.To.Title);
            Project.RefreshTree(false);
        }
    }

    public void RenameItem(string path)
    {
        throw new NotSupportedException();
    }

    public void OnRenamed(string path)
    {
        
    }

    public class BrowseObject
    {
        private readonly TargetReferenceNode _Item;

        public BrowseObject(TargetReferenceNode sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string FullPath => _Item.reference?.Key;

        public string RawPath => _Item.reference?.FragmentText;
    }
}
