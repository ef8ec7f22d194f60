/*
 * Holds a project's settings object, can save it, and is disposable.
 */
using System;
using VisualGDB;

public interface IProjectSettingsHolder : IDisposable
{
    VisualGDBProjectSettings2 ProjectSettings { get; }
    void Save();
}
