/*
 * Resolves the project, build and debug settings in effect for one configuration and platform. It
 * starts from the top-level settings and keeps at most one exact, one name-only and one
 * platform-only configuration entry. Each override and extension comes from the first of those
 * three that has it, falling back to the top level. An alternate debugger setup can then replace
 * the debug settings and merge its custom debug settings.
 */
using System.Collections.Generic;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;

public struct ResolvedProjectSettings
{
    public readonly ProjectSubsystemSettingsBase Project;
    public readonly BuildSubsystemSettingsBase Build;
    public readonly DebugSubsystemSettingsBase Debug;
    public readonly ResolvedExtensions Extensions;
    public readonly DebugCustomizationSettings CustomDebug;

    /// <summary>
    /// False when any of the three resolved settings is null, for example when the top-level value
    /// is null and no matching entry overrides it.
    /// </summary>
    public bool HasAllSettings
    {
        get
        {
            return Project != null && Build != null && Debug != null;
        }
    }

    private ResolvedProjectSettings(VisualGDBProjectSettings2 settings, string configuration, string platform, AlternateDebuggerSetup alternateDebugger)
    {
        Project = settings.Project;
        Build = settings.Build;
        Debug = settings.Debug;
        Extensions = default(ResolvedExtensions);
        List<MergeableBuildSubsystemSettingsExtensionBase> mergeableExtensions = new List<MergeableBuildSubsystemSettingsExtensionBase>();

        // When configuration and platform are both null, or there is no configuration list, the
        // top-level settings are used as they are and Extensions stays default, so
        // MergeableExtensions is null rather than an empty array.
        if ((configuration != null || platform != null) && settings.Configurations != null)
        {
            VisualGDBConfiguration exactMatch = null;
            VisualGDBConfiguration platformMatch = null;
            VisualGDBConfiguration nameMatch = null;

            foreach (VisualGDBConfiguration cfg in settings.Configurations)
            {
                // A later entry of the same kind overwrites an earlier one. Example: configuration
                // "Debug" with platform null makes an entry (Debug, null) an exact match, not a
                // name-only match.
                if (cfg.Name == configuration && cfg.PlatformName == platform)
                    exactMatch = cfg;
                else if (cfg.Name == configuration && configuration != null && cfg.PlatformName == null)
                    nameMatch = cfg;
                else if (cfg.PlatformName == platform && platform != null && cfg.Name == null)
                    platformMatch = cfg;
                else
                    continue;

                // Mergeable extensions come from every matching entry in list order, including
                // entries that a later match of the same kind replaced.
                if (cfg.MergeableBuildSettingsExtension != null)
                    mergeableExtensions.Add(cfg.MergeableBuildSettingsExtension);
            }

            // Priority is exact, then name-only, then platform-only; a null override at one level
            // falls through to the next.
            Project = exactMatch?.ProjectSettingsOverride ?? nameMatch?.ProjectSettingsOverride ?? platformMatch?.ProjectSettingsOverride ?? Project;
            Build = exactMatch?.BuildSettingsOverride ?? nameMatch?.BuildSettingsOverride ?? platformMatch?.BuildSettingsOverride ?? Build;
            Debug = exactMatch?.DebugSettingsOverride ?? nameMatch?.DebugSettingsOverride ?? platformMatch?.DebugSettingsOverride ?? Debug;

            Extensions.ProjectExtension = exactMatch?.ProjectSettingsExtension ?? nameMatch?.ProjectSettingsExtension ?? platformMatch?.ProjectSettingsExtension;
            Extensions.BuildExtension = exactMatch?.BuildSettingsExtension ?? nameMatch?.BuildSettingsExtension ?? platformMatch?.BuildSettingsExtension;
            Extensions.DebugExtension = exactMatch?.DebugSettingsExtension ?? nameMatch?.DebugSettingsExtension ?? platformMatch?.DebugSettingsExtension;
            Extensions.MergeableExtensions = mergeableExtensions.ToArray();

            // The chosen extensions are written into the resolved objects, which can be the same
            // instances as the top-level settings. A null extension clears any one set before.
            if (Project != null)
                Project.Extension = Extensions.ProjectExtension;
            if (Build != null)
                Build.Extension = Extensions.BuildExtension;
            if (Debug != null)
                Debug.Extension = Extensions.DebugExtension;
        }

        // This runs after the configuration overrides, so the alternate debugger's settings win.
        // The resolved debug extension is not assigned to this replacement object.
        if (alternateDebugger?.DebugSettings != null)
            Debug = alternateDebugger.DebugSettings;

        // If the project has no CustomDebug, the alternate one is used as it is.
        if (alternateDebugger?.CustomDebug != null)
            CustomDebug = settings.CustomDebug?.OverrideWith(alternateDebugger.CustomDebug) ?? alternateDebugger.CustomDebug;
        else
            CustomDebug = settings.CustomDebug;
    }

    /// <summary>
    /// A null settings throws NullReferenceException, because the constructor reads its members at
    /// once.
    /// </summary>
    public static ResolvedProjectSettings Create(VisualGDBProjectSettings2 settings, string configuration, string platform, AlternateDebuggerSetup alternateDebugger)
    {
        return new ResolvedProjectSettings(settings, configuration, platform, alternateDebugger);
    }

    /// <summary>
    /// Extensions picked during resolution; every field stays null when no configuration matching
    /// ran.
    /// </summary>
    public struct ResolvedExtensions
    {
        public ProjectSubsystemSettingsExtensionBase ProjectExtension;
        public BuildSubsystemSettingsExtensionBase BuildExtension;
        public DebugSubsystemSettingsExtensionBase DebugExtension;
        public MergeableBuildSubsystemSettingsExtensionBase[] MergeableExtensions;
    }
}
