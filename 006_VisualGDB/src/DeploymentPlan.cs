/*
 * Groups one sync's source, destination, target, include and exclude masks, and overwrite
 * settings; copies of the struct share the mask arrays.
 */
using ManagedLibSSH2.QuickSync;

public struct DeploymentPlan {
    public SyncDirection Source;
    public string Destination;
    public string Target;
    public PathMask[] Includes;
    public PathMask[] Excludes;
    public OverwriteMode Options;
    public QuickSyncOverwriteTrigger OverwriteTrigger;
    public IndexedFlag Timeout;
}
