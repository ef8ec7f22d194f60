/*
 * Writes a target's change info, and its child folder nodes with a session, a virtual folder and
 * add options defaulting to Default.
 */
using VisualGDB.Backend.AdvancedProjectHelpers;

internal interface ITargetWriter<TargetType> {
    void WriteTarget(TargetType target, ChangeInfo change);
    void WriteFolders(TargetType target, ChildItemNode[] nodes, BuildSession session, VirtualSourceFolder folder, AddOptions options = AddOptions.Default);
}
