/*
 * Offers framework and configuration fixes for undefined-symbol build errors, using a per-BSP
 * database that records which framework and configuration fragment define each symbol.
 * AddFixesForUndefinedSymbols loads a FixDatabase for the project's MCU and looks up each
 * undefined symbol by name. Each matching entry becomes a FixKey of one-based framework and
 * fragment indexes, and CreateFixActions keeps only the keys the project does not already satisfy.
 * When fixes are applied, FrameworkFix.Apply merges every selected FrameworkFix into one
 * configuration change through ApplyConfiguration and removes them all from the set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MeldeTia.Tools;
using BSPEngine;
using System.Linq;
using VisualGDB.Backend.BSPAPI.MCUMonitor;
using VisualGDB.Backend.BSPAPI;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;
using System.Collections.Immutable;
using System.IO;
using VisualGDB.Backend.AdvancedBuildLogs;
using VisualGDB.Backend.Subsystems.ProjectView;
using VisualGDB.Backend.Subsystems.PVS.VisualKernel;
using VisualGDB.Backend.Subsystems.Frameworks;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.AdvancedBuildLogs.Completion;
using static VisualGDB.Backend.AdvancedBuildLogs.Repair.FixableBuildErrors;
using VisualGDB.Backend.Subsystems.Diagnostics;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using VisualGDB.Backend.CrossPlatformBuildLog;

class FrameworkFixer
{
    public void AddFixesForUndefinedSymbols(VisualGDB.Backend.AdvancedBuildLogs.Repair.FixableBuildErrors errors)
    {
        // This is null when there is no configured MCU, BSP directory, profile or fix file, and
        // then no symbol gets any fix.
        var database = FixDatabase.LoadFor(errors.EmbeddedProjectSubsystem, errors.Context);
        if (database == null)
            return;
        foreach (var symbol in errors.UndefinedSymbols.EnsureNotNull())
        {
            var record = symbol;
            var fixDatabase = database;
            // A null name is looked up under the empty string. A name with no entries yields null,
            // which CreateFixActions treats as empty, so the symbol gets an empty fix array. Each
            // entry's PrimaryObjectIndex selects a source-file entry, and that entry's fragment
            // and framework indexes form the key.
            record.AvailableFixes = fixDatabase.CreateFixActions(fixDatabase.SecondaryObjectsByName.GetOrDefault(symbol.Name ?? "")?.Select(entry => new FixKey(database.Database.SourceFiles.TryGet(entry.PrimaryObjectIndex))));
        }
    }
    /// <summary>
    /// Returns true only if every requested key is present with an exactly equal value, compared
    /// with string !=. A null or empty request returns true.
    /// </summary>
    private static bool ConfigurationMatches(Dictionary<string, string> properties, SysVarEntry[] requested)
    {
        foreach (var entry in requested.EnsureNotNull())
        {
            string value;
            if (!properties.TryGetValue(entry.Key, out value) || value != entry.Value)
                return false;
        }
        return true;
    }
    /// <summary>
    /// Requested properties overwrite current values, while minimal properties only fill keys that
    /// are still absent. For example, current {A=1} with requested {A=2} and minimal {A=3,B=4}
    /// gives {A=2,B=4}. New framework IDs are appended to the existing ones with duplicates
    /// dropped.
    /// </summary>
    private static void ApplyConfiguration(IProjectConfiguration configuration, ProjectContext4 context, HashSet<string> frameworkIDs, Dictionary<string, string> requestedProperties, Dictionary<string, string> minimalProperties)
    {
        using (var editContext = new ProjectContext3(context.ProjectSettings2, null, context.BuildInfo as VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing, false, null, DeploymentStage.c, null))
        {
            var session = editContext.BuildContext as IBspSession;
            var frameworkConfiguration = session.GetState() as IFrameworkConfiguration;
            (session as ConfigurationRefresher)?.SetModel(frameworkConfiguration as ConfigurationModel, null);
            Dictionary<string, string> properties = VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(session.Frameworks?.Config);
            // Requested values are written before minimal ones, so a minimal default can never
            // replace a requested value.
            foreach (var property in requestedProperties)
                properties[property.Key] = property.Value;
            foreach (var property in minimalProperties)
            {
                if (!properties.ContainsKey(property.Key))
                    properties[property.Key] = property.Value;
            }
            frameworkConfiguration.Frameworks = new ConfiguredFrameworkSet()
            {
                IDs = (session.Frameworks?.IDs).EnsureNotNull().Concat(frameworkIDs).Distinct().ToArray(),
                Config = VisualGDBProjectHelpers.PropertyDictionary.MakePropertyDictionary(properties)
            };
            // The edited model is stored as pending on editContext, and finalContext is built with
            // editContext before it applies the pending changes to the configuration.
            editContext.PendingSettings.Model = frameworkConfiguration;
            using (var finalContext = new ProjectContext3(editContext.ProjectSettings2, editContext, editContext.BuildInfo as VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing, false, null, DeploymentStage.c, null))
                finalContext.ApplyPendingChanges(configuration, null);
        }
    }

    /// <summary>
    /// Indexes a loaded ConfigurationFixDatabase together with the project's framework references
    /// and properties as they were at load time. CreateFixActions uses these to tell which fixes
    /// are still missing.
    /// </summary>
    public class FixDatabase
    {
        public readonly ConfigurationFixDatabase Database;
        private readonly HashSet<string> referencedFrameworks;
        private readonly Dictionary<string, string> frameworkProperties;
        public readonly Dictionary<string, ConfigurationFixDatabase.SecondaryObjectEntry[]> SecondaryObjectsByName;
        public readonly Dictionary<string, ConfigurationFixDatabase.ObjectEntry> IncludeDirectoriesByName;

        public LoadedBSP.ConfiguredMCU Mcu;

        private FixDatabase(ConfigurationFixDatabase database, EmbeddedProjectSubsystem subsystem, LoadedBSP.ConfiguredMCU mcu)
        {
            var bspRoot = mcu.BSP.Directory;
            this.Database = database;
            // Symbols with empty object names are dropped. The rest are grouped so that one name
            // maps to all of its entries as an array.
            this.SecondaryObjectsByName = this.Database.Symbols.Where(s => !string.IsNullOrEmpty(s.ObjectName)).GroupBy(s => s.ObjectName).ToOverridingDictionary(g => g.Key, g => g.ToArray(), null);
            this.referencedFrameworks = subsystem.Profile.ReferencedFrameworks.EnsureNotNull().ToHashSet();
            this.frameworkProperties = subsystem.Profile.FrameworkProperties?.ToDictionary() ?? new Dictionary<string, string>();
            this.Mcu = mcu;
            // Keys are include-directory paths with the BSP root placeholder replaced by the BSP
            // directory, then normalized and compared case-insensitively.
            this.IncludeDirectoriesByName = this.Database.IncludeDirectories.Where(d => !d.ObjectName.IsNullOrEmpty()).ToOverridingDictionary(d => PathUtils.NormalizePath(d.ObjectName.Replace("$$SYS:BSP_ROOT$$", bspRoot)), StringComparer.InvariantCultureIgnoreCase);
        }

        public static FixDatabase LoadFor(EmbeddedProjectSubsystem subsystem, ProjectContext4 context)
        {
            var mcu = subsystem?.GetConfiguredMcu(context, null);
            if (mcu == null)
                return null;
            var bspDirectory = mcu?.BSP?.Directory;
            if (string.IsNullOrEmpty(bspDirectory) || subsystem.Profile == null)
                return null;
            // The database is expected at the BSP root.
            var fixFile = Path.Combine(bspDirectory, "AutoFixes.xml");
            if (!File.Exists(fixFile) && !File.Exists(fixFile + ".gz"))
                return null;
            return new FixDatabase(BSPEngine.XmlTools.LoadObject<ConfigurationFixDatabase>(Path.Combine(bspDirectory, "AutoFixes.xml")), subsystem, mcu);
        }

        public FrameworkFix[] CreateFixActions(IEnumerable<FixKey> keys)
        {
            var fixes = new Dictionary<FixKey, FrameworkFix>();
            foreach (var key in keys.EnsureNotNull())
            {
                // Key indexes are one-based, hence the -1: FrameworkIndex 3 reads Frameworks[2].
                var framework = this.Database.Frameworks.TryGet(key.FrameworkIndex - 1);
                var fragment = this.Database.ConfigurationTable.TryGet(key.FragmentIndex - 1);
                var missing = false;
                // A key counts as missing when its framework is not referenced by the project.
                // Failing that, it is missing when its fragment requests values the current
                // properties do not match. Otherwise it yields no fix.
                if (framework?.ID != null && !referencedFrameworks.Contains(framework.ID))
                    missing = true;
                else if (fragment.RequestedConfiguration != null && !FrameworkFixer.ConfigurationMatches(this.frameworkProperties, fragment.RequestedConfiguration))
                    missing = true;
                EmbeddedFramework matchingFramework = null;
                if (framework != null)
                {
                    // A BSP framework matches when its ID or class ID equals the referenced ID and
                    // it supports the configured MCU.
                    bool MatchesFramework(EmbeddedFramework candidate)
                    {
                        return (candidate.ClassID == framework.ID || candidate.ID == framework.ID) && candidate.IsCompatibleWithMCU(this.Mcu.ExpandedMCU.ID);
                    }
                    matchingFramework = this.Mcu.BSP.BSP.Frameworks?.FirstOrDefault(MatchesFramework);
                }
                // A fix is offered only if the key is missing and either a compatible framework
                // exists or the key names no framework, which makes it a configuration-only fix.
                // Several entries with the same key collapse into one fix.
                if (missing && (matchingFramework != null || framework == null) && !fixes.ContainsKey(key))
                    fixes[key] = new FrameworkFix(key, matchingFramework, framework, fragment, this.Mcu);
            }
            return fixes.Values.ToArray();
        }
    }

    /// <summary>
    /// A struct with two int fields, so default equality compares both indexes, which is what lets
    /// it serve as a dictionary key in CreateFixActions.
    /// </summary>
    public struct FixKey
    {
        public readonly int FragmentIndex;
        public readonly int FrameworkIndex;

        public FixKey(ConfigurationFixDatabase.ObjectEntry entry)
        {
            this.FragmentIndex = entry.OneBasedConfigurationFragmentIndex;
            this.FrameworkIndex = entry.OneBasedFrameworkIndex;
        }
    }

    public class FrameworkFix : FixAction
    {
        public readonly BSPEngine.EmbeddedFramework Framework;
        public readonly ConfigurationFixDatabase.ConfigurationFragment ConfigurationFragment;
        public readonly ConfigurationFixDatabase.FrameworkReference FrameworkReference;
        public readonly LoadedBSP.ConfiguredMCU Mcu;

        public FrameworkFix(FixKey key, BSPEngine.EmbeddedFramework framework, ConfigurationFixDatabase.FrameworkReference reference, ConfigurationFixDatabase.ConfigurationFragment fragment, LoadedBSP.ConfiguredMCU mcu) : base(key)
        {
            this.Framework = framework;
            this.ConfigurationFragment = fragment;
            this.FrameworkReference = reference;
            this.Mcu = mcu;
            // The summary text depends on whether a BSP framework was matched or the fix only
            // changes configuration.
            if (this.Framework != null)
                this.Summary = "Found in " + this.Framework.UserFriendlyName;
            else
                this.Summary = "Avaiable via Device Configuration";
        }

        public override string ToString()
        {
            if (this.Framework != null)
            {
                var text = "Reference the '" + this.Framework.UserFriendlyName + "' framework";
                // The trailing colon introduces the parameter list produced by ComputeDetails.
                if (!this.ConfigurationFragment.RequestedConfiguration.IsNullOrEmpty())
                    return text + " and set the following parameters:";
                return text;
            }
            else
                return "Update MCU configuration";
        }

        private PropertyEntry FindProperty(string id)
        {
            // A framework property takes precedence over an MCU property with the same ID.
            return this.Framework?.ConfigurableProperties?.FindPropertyEntryByUniqueID(id) ?? this.Mcu?.ExpandedMCU?.ConfigurableProperties?.FindPropertyEntryByUniqueID(id);
        }

        /// <summary>
        /// Builds one display row per requested key. Unknown keys show the raw key and value. An
        /// enumerated value shows its suggestion's friendly name: internal "1" with a friendly name
        /// "Enabled" shows "Enabled", and it falls back to the raw value when no suggestion
        /// matches. A boolean row is checked when the value equals ValueForTrue.
        /// </summary>
        public override FixDetail[] ComputeDetails()
        {
            var details = new List<FixDetail>();
            foreach (var entry in this.ConfigurationFragment.RequestedConfiguration.EnsureNotNull())
            {
                var property = this.FindProperty(entry.Key);
                if (property == null)
                    details.Add(new FixDetail() { Name = entry.Key, Value = entry.Value });
                else if (property is PropertyEntry.Enumerated enumerated)
                {
                    bool MatchesSuggestionValue(PropertyEntry.Enumerated.Suggestion suggestion)
                    {
                        return suggestion.InternalValue == entry.Value;
                    }
                    details.Add(new FixDetail() { Name = property.Name, Value = enumerated.SuggestionList?.FirstOrDefault(MatchesSuggestionValue)?.UserFriendlyName ?? entry.Value });
                }
                else if (property is PropertyEntry.Boolean boolean)
                    details.Add(new FixDetail() { Name = property.Name, Value = entry.Value, IsBoolean = true, BooleanValue = entry.Value == boolean.ValueForTrue });
                else
                    details.Add(new FixDetail() { Name = property.Name, Value = entry.Value });
            }
            return details.ToArray();
        }

        /// <summary>
        /// Every FrameworkFix in the set is merged, not only this one. A later fix overwrites an
        /// earlier one's value for the same key.
        /// </summary>
        internal override void Apply(ProjectContext4 context, IProjectConfiguration configuration, HashSet<FixAction> fixes)
        {
            var frameworkIDs = new HashSet<string>();
            var requestedProperties = new Dictionary<string, string>();
            var minimalProperties = new Dictionary<string, string>();
            foreach (var fix in fixes.OfType<FrameworkFix>())
            {
                if (fix.Framework != null)
                    frameworkIDs.Add(fix.Framework.IDForReferenceList);
                foreach (var entry in fix.ConfigurationFragment.RequestedConfiguration.EnsureNotNull())
                    requestedProperties[entry.Key] = entry.Value;
                foreach (var entry in (fix.FrameworkReference?.MinimalConfiguration).EnsureNotNull())
                    minimalProperties[entry.Key] = entry.Value;
            }
            FrameworkFixer.ApplyConfiguration(configuration, context, frameworkIDs, requestedProperties, minimalProperties);
            // Removes all FrameworkFix actions, including this one, so only fixes of other kinds
            // remain in the set afterwards.
            fixes.RemoveWhere(f => f is FrameworkFix);
        }
    }
}
