/// <summary>
/// Project context built while project properties are edited. It is made from the settings being
/// edited and, when there is one, the context it replaces, whose connections it shares.
/// </summary>
internal partial class ProjectContext3 : ProjectContext4
{
    /// <summary>
    /// The context this one replaces, or null.
    /// </summary>
    public readonly ProjectContext3 PreviousContext;

    public ProjectContext3(VisualGDB.VisualGDBProjectSettings2 settings, ProjectContext3 previousContext, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding projectInfo, bool reuseConnections, IBuildOutputSink outputSink, DeploymentStage stage, VisualGDB.AlternateDebuggerSetup alternateDebugger)
        : base(settings, previousContext?.connectionFactory ?? HostHelpers.AppServices.HostConnectionFactory, outputSink, reuseConnections ? ConstructionFlags.Removed : ConstructionFlags.None, stage, projectInfo, alternateDebugger)
    {
        PreviousContext = previousContext;
        UnsavedFiles = previousContext?.UnsavedFiles ?? new UnsavedFileManager();
        PendingSettings = previousContext?.PendingSettings ?? new PendingChangeSet();
    }

    /// <summary>
    /// What the property pages have chosen that is not in the project settings themselves: the
    /// per-configuration model the project subsystem reads (e.g. a ConfigurationModel with a
    /// toolchain chosen for this configuration only) and the pending settings of the build tool
    /// (e.g. CMakeToolchainSettings). A context made to replace another keeps them.
    /// </summary>
    public class PendingChangeSet
    {
        public object Model;
        public object Payload;

        /// <summary>
        /// What the debug subsystem's pages left pending (the state object its state holder applies).
        /// </summary>
        public object DebugState;

        /// <summary>
        /// Nothing is pending: every change the pages made has been applied to the project.
        /// </summary>
        public bool IsEmpty => Model == null && Payload == null && DebugState == null;
    }

    public readonly PendingChangeSet PendingSettings;

    /// <summary>
    /// Files edited on the property pages (such as shared action lists) that are written when
    /// the project settings are saved. A context made to replace another keeps its pending files.
    /// </summary>
    public readonly UnsavedFileManager UnsavedFiles;
}
