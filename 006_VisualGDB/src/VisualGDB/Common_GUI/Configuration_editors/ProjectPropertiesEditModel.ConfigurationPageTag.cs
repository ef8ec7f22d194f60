using System;
using System.ComponentModel;
using System.Linq;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        private abstract partial class ConfigExporter
        {
            /// <summary>
            /// A page of one of the subsystems (project, build or debug): it edits that subsystem's
            /// settings and may leave changes pending (a state object of the subsystem), which are
            /// kept in the context's pending changes until the properties are committed. With a
            /// debugger setup, the debug settings of the setup are edited.
            /// </summary>
            public class ConfigurationPageTag : ConfigExporter
            {
                readonly ProjectContext3.PendingChangeSet _Pending;
                readonly AlternateDebuggerSetup _DebugSetup;

                /// <summary>
                /// The kind of subsystem the page belongs to.
                /// </summary>
                public SubsystemKind Kind;

                /// <summary>
                /// Applies what the page leaves pending; null when the subsystem keeps no such state.
                /// </summary>
                public IStateHolder StateHolder;

                /// <summary>
                /// The subsystem's factory, which makes its settings when the project has none yet.
                /// </summary>
                public IValueConverter2 Factory;

                public ConfigurationPageTag(ProjectContext3.PendingChangeSet pending, AlternateDebuggerSetup debugSetup)
                {
                    _Pending = pending;
                    _DebugSetup = debugSetup;
                }

                object GetSettings(VisualGDBProjectSettings2 s)
                {
                    switch (Kind)
                    {
                        case SubsystemKind.a:
                            return s.Build ?? (s.Build = Factory?.Convert(null) as VisualGDB.Backend.Subsystems.BuildSubsystemSettingsBase);
                        case SubsystemKind.b:
                            return s.Project ?? (s.Project = Factory?.Convert(null) as VisualGDB.Backend.Subsystems.ProjectSubsystemSettingsBase);
                        case SubsystemKind.c:
                            if (_DebugSetup != null)
                                return _DebugSetup.DebugSettings ?? (_DebugSetup.DebugSettings = Factory?.Convert(null) as VisualGDB.Backend.Subsystems.DebugSubsystemSettingsBase);
                            return s.Debug ?? (s.Debug = Factory?.Convert(null) as VisualGDB.Backend.Subsystems.DebugSubsystemSettingsBase);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(Kind));
                    }
                }

                object PendingState
                {
                    get
                    {
                        if (_Pending == null)
                            return null;
                        switch (Kind)
                        {
                            case SubsystemKind.a:
                                return _Pending.Payload;
                            case SubsystemKind.b:
                                return _Pending.Model;
                            default:
                                return _Pending.DebugState;
                        }
                    }
                    set
                    {
                        if (_Pending == null)
                            return;
                        switch (Kind)
                        {
                            case SubsystemKind.a:
                                _Pending.Payload = value;
                                break;
                            case SubsystemKind.b:
                                _Pending.Model = value;
                                break;
                            default:
                                _Pending.DebugState = value;
                                break;
                        }
                    }
                }

                public override void Import(ProjectContext4 pc, VisualGDBProjectSettings2 s)
                {
                    projectBackend?.ImportSettings(GetSettings(s), PendingState);
                }

                public override ExportedConfig Export(ProjectContext4 pc, VisualGDBProjectSettings2 s)
                {
                    var result = new ExportedConfig();
                    if (projectBackend == null)
                        return result;

                    // The page adds to what an earlier export left pending; a page may also set
                    // the context's pending changes itself, which are then kept as they are.
                    object earlier = PendingState;
                    result.SetPendingChangesObject(earlier);
                    projectBackend.ExportSettings(GetSettings(s), result);

                    object created = result.PendingChanges.FirstOrDefault(o => o != earlier);
                    if (created != null)
                    {
                        if (StateHolder == null)
                            throw new Exception("The " + Text + " page made changes that its subsystem cannot apply");
                        PendingState = created;
                    }
                    return result;
                }
            }
        }
    }
}
