namespace VisualGDB.Backend.Subsystems.Settings
{
    public class DebugCustomizationSettings
    {
        public VisualGDBProjectHelpers.CustomActionList PreDebugActions = new VisualGDBProjectHelpers.CustomActionList();
        public VisualGDBProjectHelpers.CustomActionList PostDebugActions = new VisualGDBProjectHelpers.CustomActionList();
        public VisualGDBProjectHelpers.CustomActionList DebugStopActions = new VisualGDBProjectHelpers.CustomActionList();
        public VisualGDBProjectHelpers.InferiorBreakMode BreakMode;
        public ZalmeZa.Commands.CommandLineAction CustomBreakCommand;
        public ZalmeZa.Commands.CommandLineAction RemoteConsoleCommand;

        /// <summary>
        /// Layers the given settings over this object. Action lists are merged, and a non-null
        /// command or a non-Default break mode in the argument wins. A null argument overrides
        /// nothing, so the result is this object.
        /// </summary>
        public DebugCustomizationSettings OverrideWith(DebugCustomizationSettings settings)
        {
            if (settings == null)
                return this;
            // Builds a new object, so neither input is modified by the override.
            return new DebugCustomizationSettings()
            {
                PreDebugActions = VisualGDBProjectHelpers.CustomActionList.Merge(this.PreDebugActions, settings.PreDebugActions),
                PostDebugActions = VisualGDBProjectHelpers.CustomActionList.Merge(this.PostDebugActions, settings.PostDebugActions),
                DebugStopActions = VisualGDBProjectHelpers.CustomActionList.Merge(this.DebugStopActions, settings.DebugStopActions),
                BreakMode = settings.BreakMode == VisualGDBProjectHelpers.InferiorBreakMode.Default ? this.BreakMode : settings.BreakMode,
                CustomBreakCommand = settings.CustomBreakCommand ?? this.CustomBreakCommand,
                RemoteConsoleCommand = settings.RemoteConsoleCommand ?? this.RemoteConsoleCommand
            };
        }
    }
}
