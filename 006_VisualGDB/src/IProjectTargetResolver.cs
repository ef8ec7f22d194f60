/*
 * Resolves a project file's named target of a given type to a build subsystem factory, with a
 * validator as Configuration.
 */
using GalleRio;
using VisualGDB.Backend.Subsystems;

internal interface IProjectTargetResolver {
    IToolchainValidator Configuration { get; }
    IBuildSubsystemFactory ResolveTarget(IProjectEditContext context, string projectFile, string targetName, ProjectTargetType targetType);
}
