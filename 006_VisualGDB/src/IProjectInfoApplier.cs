/*
 * Request handler and value converter that applies project info to a debug info collector.
 */
using VisualGDB.Backend.Subsystems;

internal interface IProjectInfoApplier : IRequestHandler, IValueConverter2 {
    void ApplyProjectInfo(DebugInfoCollector collector, IDELevelProjectInfoForBuilding projectInfo);
}
