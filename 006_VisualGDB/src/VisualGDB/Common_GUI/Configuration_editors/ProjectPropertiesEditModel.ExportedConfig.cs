using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Collects what a page asked for while its settings were exported: a switch to another
        /// build subsystem, a new toolchain test or IntelliSense setup, and the pending-changes
        /// objects the pages of one save share.
        /// </summary>
        private class ExportedConfig : IProjectServiceHost
        {
            readonly Dictionary<Type, object> _PendingChanges = new Dictionary<Type, object>();

            /// <summary>
            /// The build subsystem the project is to be switched to, or null.
            /// </summary>
            public IBuildSettingsProvider RequestedBuildSubsystem;

            /// <summary>
            /// A page changed settings the toolchain test depends on.
            /// </summary>
            public bool ToolchainTestRequired;

            public bool IntelliSenseSetupInvalidated;

            public void RequestBuildSystemChange(IBuildSettingsProvider provider)
            {
                RequestedBuildSubsystem = provider;
                ToolchainTestRequired = true;
            }

            public void InvalidateIntelliSenseSetup()
            {
                IntelliSenseSetupInvalidated = true;
            }

            public void InvalidateToolchainDependentSettings()
            {
                ToolchainTestRequired = true;
            }

            /// <summary>
            /// The pending-changes objects the pages asked for (and those handed in beforehand).
            /// </summary>
            public IEnumerable<object> PendingChanges => _PendingChanges.Values;

            /// <summary>
            /// Hands the pages the pending-changes object an earlier export left, so that they
            /// add to it instead of starting a new one.
            /// </summary>
            public void SetPendingChangesObject(object obj)
            {
                if (obj != null)
                    _PendingChanges[obj.GetType()] = obj;
            }

            public _Type GetPendingChangesObject<_Type>() where _Type : class
            {
                if (!_PendingChanges.TryGetValue(typeof(_Type), out var obj))
                    _PendingChanges[typeof(_Type)] = obj = Activator.CreateInstance(typeof(_Type), true);
                return (_Type)obj;
            }
        }
    }
}
