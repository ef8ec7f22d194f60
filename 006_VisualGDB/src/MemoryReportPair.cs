/*
 * Holds two memory utilization reports, Before and After.
 */
using VisualGDB.Backend.Subsystems.Build;

public struct MemoryReportPair {
    public MemoryUtilizationReport Before;
    public MemoryUtilizationReport After;
}
