/*
 * Lists of custom actions for the stages around source sync, build and clean. Each field starts as
 * an empty list, so a newly made object has no null lists.
 */
namespace VisualGDB.Backend.Subsystems.Settings
{
    public class BuildCustomizationSettings
    {
        public VisualGDBProjectHelpers.CustomActionList PreSyncActions = new VisualGDBProjectHelpers.CustomActionList();
        public VisualGDBProjectHelpers.CustomActionList PreBuildActions = new VisualGDBProjectHelpers.CustomActionList();
        public VisualGDBProjectHelpers.CustomActionList PostBuildActions = new VisualGDBProjectHelpers.CustomActionList();
        public VisualGDBProjectHelpers.CustomActionList PreCleanActions = new VisualGDBProjectHelpers.CustomActionList();
        public VisualGDBProjectHelpers.CustomActionList PostCleanActions = new VisualGDBProjectHelpers.CustomActionList();
    }
}
