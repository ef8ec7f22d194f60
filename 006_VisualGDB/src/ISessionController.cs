/*
 * Disposable controller over the current DebuggerSession and its TargetController. It applies
 * debug customization settings, resets, refreshes, runs the launch command into a GDB console log,
 * and raises SettingsChanged with the affected session.
 */
using System;
using System.Collections.Generic;

internal interface ISessionController : IDisposable
{
    bool IsReady { get; }
    event ChangeHandler SettingsChanged;
    void ApplySettings(VisualGDB.Backend.Subsystems.Settings.DebugCustomizationSettings settings, bool apply);
    void Reset();
    DebuggerSession Current { get; }
    TargetController Target { get; }
    string Title { get; }
    void RunLaunchCommand(GdbConsoleLog log);
    void Refresh();
    IEnumerable<VisualGDBExtensibility.IHighLevelLanguageEngine> GetLanguageEngines();
    /// <summary>
    /// result is an out parameter, so an implementation must assign it on every normal return, even
    /// when no range is found.
    /// </summary>
    void TryGetRange(int start, int end, out uint result);
    BSPEngine.StepOverInterruptsContext StepContext { get; }
}
