/*
 * Declares contracts only, with no behavior: interfaces for file copying, remote host settings
 * validation, tracepoint sources, readiness and a filterable catalog of named paths, plus a COM
 * dual interface and two delegate types.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public interface IFileCopier
{
    void CopyFile(FileCopyOperation operation);
}

/// <summary>
/// ComImport with this Guid binds to an existing COM interface, so member order must match its
/// vtable; the dual flags allow calls through the vtable or through IDispatch by the DispIds below.
/// </summary>
[ComImport]
[Guid("4A3DF050-23BD-11D2-939F-00A0C91EEDBA")]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[ComVisible(true)]
public interface IComDispatchInfo
{
    [DispId(1610743808)]
    string Description
    {
        // The returned BSTR is marshaled into a managed string.
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743808)]
        [return: MarshalAs(UnmanagedType.BStr)]
        get;
    }
    [DispId(1610743809)]
    object Payload
    {
        // UnmanagedType.Struct marshals the returned VARIANT into an object.
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1610743809)]
        [return: MarshalAs(UnmanagedType.Struct)]
        get;
    }
}

public delegate void ProjectChangedHandler(GdbSession session, MiSession.Symbol symbol, bool flag);

internal interface IRemoteHostValidator
{
    /// <summary>
    /// Passing settings by ref lets an implementation replace the caller's value.
    /// </summary>
    bool Validate(ref ZalmeZa.Commands.RemoteHostSettings settings, object context);
}

public delegate byte[] DataProducer(int count, bool flag);

public interface ITracepointSource
{
    string Prefix
    {
        get;
    }
    string Message
    {
        get;
    }
    IEnumerable<ITracepointInfo> Locations
    {
        get;
    }
    ITracepointInfo Resolve(VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.PersistentTracepointLocation location);
    VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TracepointTypeIcon Icon
    {
        get;
    }
    TracepointSourceInfo[] GetArguments(string name);
}

public interface IReadyState
{
    bool IsReady
    {
        get;
    }
}

/// <summary>
/// Implementers must also supply every member of both base interfaces.
/// </summary>
public interface IDeviceCatalog : IProjectHierarchyHost, FileStateProvider
{
    string GetName(SourcedPath path);
    void Filter(Func<IProjectNode2, bool> predicate);
    void Select(SourcedPath path, bool flag = false);
    string Label
    {
        get;
    }
    ObservableCollection<string> GetNames(SourcedPath path);
}
