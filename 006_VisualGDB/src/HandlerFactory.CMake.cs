/*
 * Turns an object describing part of a CMake project into the matching project-tree node, choosing
 * the node class by the object's runtime type. The interface's Build method forwards to the
 * virtual CreateHandler, so a subclass that overrides CreateHandler changes what both entry points
 * return.
 */
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;
internal partial class HandlerFactory : IProjectBuilder<CMakeProject> {
	/// <summary>
	/// Explicit implementation, so callers holding only the IProjectBuilder&lt;CMakeProject&gt;
	/// interface reach the same dispatch as direct callers of CreateHandler.
	/// </summary>
	IProjectNode2 IProjectBuilder<CMakeProject>.Build (CMakeProject project, BuildTarget request) => CreateHandler (project, request);

	public virtual IProjectNode2 CreateHandler (CMakeProject project, BuildTarget target) {
		// Cases are tested top to bottom and the first type pattern that matches wins, so
		// reordering them can change which node is built when one object fits several cases; a
		// null target matches no type pattern and falls to default.
		switch (target) {
			// This case and the next two, like the source-folder case below, also pass this
			// factory instance to the node they create.
			case SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FileNode descriptor:	return new CMakeServerSourceFileItem (project, descriptor, this);
			case SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FilterCategoryNode group:			return new ProjectGroupNode (project, group, this);
			case SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.FolderGroupNode itemEvent:		return new TargetGroupNode (project, itemEvent, this);
			case CMakeServerClient.Message.Reply.CodeModel.Project projectModel:							return new CMakeProjectPropertiesItem (project, projectModel);
			case CMakeServerClient.Message.Reply.CodeModel.Target modelTarget:							return new PipelineTargetItem (project, modelTarget, false);
			case CMakeServerClient.Message.Reply.CodeModel.ReferenceList referenceList:					return new ReferenceListGroup (project, referenceList);
			case CMakeServerClient.Message.Reply.CodeModel.ReconstructedReference referenceObject:		return new CMakeReferenceItem (project, referenceObject);
			case CMakeServerClient.Message.Reply.CodeModel.ArtifactList artifactList:					return new ArtifactListGroup (project, artifactList);
			case CMakeServerClient.Message.Reply.CodeModel.Artifact artifactObject:						return new ArtifactItem (project, artifactObject);
			case CMakeProject.ExtraSettingsFileSource settingsSource:								return new NatvisGroup (project, settingsSource);
			case CMakeServerClient.Message.Reply.BuildFiles buildFiles:									return new CMakeFilesGroup (project, buildFiles);
			case SourceFilterItem.VirtualFolderNode virtualFolder:									return new SourceFilterItem (project, virtualFolder);
			case FolderItem.FolderEntry folderEntry:												return new FolderItem (project, folderEntry);
			// Only this source-folder case and the three SourceNodeBase cases hand the factory
			// itself to the node.
			case VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder.BackendObject<CMakeProject, CMakeIcons.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target> sourceFolder:	return new TargetFolderNode (project, sourceFolder, this);
			case FallbackHandler fallback:															return new ResourceDirectoryItem (project, fallback);
			// Any type not listed here yields null rather than a node, so callers receive no
			// handler for it.
			default:																				return null;
		}
	}
}
