/*
 * Keeps a trace view's display preferences: favorite item IDs, per-node expansion and viewer
 * choices, per-type default viewers and tracepoint name overrides, keyed by qualified ID or
 * tracepoint location. LoadFrom fills the four private collections from a TraceViewingPreferences
 * object, and SaveTo or ToPreferences turn them back into arrays. The setters update a collection
 * and set IsDirty, which nothing here clears. ApplyTracepointMoves re-keys name overrides and
 * virtual folders after tracepoints move, between the BeforeApply and AfterApply events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

public class TraceViewState : TracePreferencesBase
{
    protected const bool DefaultEnabled = true;

    public TraceViewingPreferences.VirtualTracepointFolder[] VirtualFolders { get; set; }

    public void MarkDirty()
    {
        IsDirty = true;
    }

    protected void LoadFrom(TraceViewingPreferences preferences)
    {
        // Favorite items with a null QualifiedID are dropped before the set is built.
        mExpandedNodes = preferences.FavoriteDataItems.EnsureNotNull().Select(x => x.QualifiedID).WhereNotNull().ToHashSet();
        mViewerSettingsForNodeIDs = preferences.ViewerNodes.EnsureNotNull().ToOverridingDictionary(x => x.QualifiedID);
        mViewerSettingsForTypes = preferences.ViewerTypes.EnsureNotNull().ToOverridingDictionary(x => x.Name, x => x.ViewID);
        mTracepointNameOverrides = preferences.Tracepoints.EnsureNotNull().ToOverridingDictionary(x => x.Location, x => x.NameOverride);
        VirtualFolders = preferences.VirtualFolders;
    }


    public virtual void ApplyTracepointMoves(Dictionary<PersistentTracepointLocation, PersistentTracepointLocation> tracepointMapping)
    {
        MarkModified();

        BeforeApply?.Invoke(this);

        // New keys go into a separate dictionary so the result does not depend on iteration order.
        // With overrides {A:"x", B:"y"} and mapping A→B, B→C, the first loop removes A and B and
        // collects {B:"x", C:"y"}. Writing in place could move "x" on again when B is processed.
        Dictionary<PersistentTracepointLocation, string> newOverrides = new Dictionary<PersistentTracepointLocation, string>();

        foreach (var item in tracepointMapping)
        {
            string val;
            if (mTracepointNameOverrides.TryGetValue(item.Key, out val))
            {
                // A move to an invalid location drops the override rather than carrying it over.
                if (item.Value.IsValid)
                    newOverrides[item.Value] = val;
                mTracepointNameOverrides.Remove(item.Key);
            }
        }

        foreach (var item in newOverrides)
            mTracepointNameOverrides[item.Key] = item.Value;

        if (VirtualFolders != null)
            for (int i = 0; i < VirtualFolders.Length; i++)
                VirtualFolders[i].ApplyTracepointMoveRecords(tracepointMapping);

        AfterApply?.Invoke(this);
    }

    public event Action<TraceViewState> BeforeApply;
    public event Action<TraceViewState> AfterApply;

    protected void SaveTo(TraceViewingPreferences dst)
    {
        // Subscribers to BeforeApply run here too, before the snapshot is written, but AfterApply
        // is not raised on save.
        BeforeApply?.Invoke(this);

        dst.FavoriteDataItems = mExpandedNodes.ArraySelect(x => new TraceViewingPreferences.FavoriteDataItem { QualifiedID = x });
        dst.ViewerNodes = mViewerSettingsForNodeIDs.Values.ToArray();
        dst.ViewerTypes = mViewerSettingsForTypes.ArraySelect(x => new TraceViewingPreferences.DataViewerTypeRecord { Name = x.Key, ViewID = x.Value });

        dst.VirtualFolders    = VirtualFolders;

        dst.Tracepoints = Tracepoints;
    }

    public bool IsDirty { get; private set; }

    public TraceViewingPreferences.TracepointCustomizationRecord[] Tracepoints
        => mTracepointNameOverrides.ArraySelect(x => new TraceViewingPreferences.TracepointCustomizationRecord {NameOverride = x.Value, Location = x.Key});
    /// <summary>
    /// Merges into the existing overrides instead of replacing them, and does not set IsDirty.
    /// </summary>
    public void SetTracepointOverrides(TraceViewingPreferences.TracepointCustomizationRecord[] overrides)
    {
        foreach (var item in overrides.EnsureNotNull())
            mTracepointNameOverrides[item.Location] = item.NameOverride;
    }

    protected void MarkModified() => IsDirty = true;

    /// <summary>
    /// A null ID is looked up as the empty string, which SetFavorite never stores, so it gives
    /// false.
    /// </summary>
    public bool IsFavorite(string qid) => mExpandedNodes.Contains(qid ?? "");

    public void SetFavorite(string qid, bool favorite)
    {
        if (string.IsNullOrEmpty(qid))
            return;

        if (favorite)
            mExpandedNodes.Add(qid);
        else
            mExpandedNodes.Remove(qid);

        MarkModified();
    }

    /// <summary>
    /// Null means no record exists for this node, as opposed to a stored false.
    /// </summary>
    public bool? GetExpanded(string qid)
    {
        TraceViewingPreferences.DataViewerNodeRecord settings;
        if (mViewerSettingsForNodeIDs.TryGetValue(qid ?? "", out settings))
            return settings.IsExpanded;
        return null;
    }

    public void SetExpanded(string qid, bool expanded)
    {
        if (string.IsNullOrEmpty(qid))
            return;

        TraceViewingPreferences.DataViewerNodeRecord settings;
        // The record is created on demand, and an existing record keeps its ViewID.
        if (!mViewerSettingsForNodeIDs.TryGetValue(qid, out settings))
            settings = new TraceViewingPreferences.DataViewerNodeRecord {QualifiedID = qid};
        settings.IsExpanded = expanded;
        mViewerSettingsForNodeIDs[qid] = settings;
        MarkModified();
    }

    public string GetViewID(string qid, string type)
    {
        TraceViewingPreferences.DataViewerNodeRecord settings;
        // A node's own record wins over the type default even when its ViewID is null. For
        // example, a record made only by SetExpanded returns null here without checking the type.
        if (mViewerSettingsForNodeIDs.TryGetValue(qid ?? "", out settings))
            return settings.ViewID;
        string viewID;
        if (!string.IsNullOrEmpty(type) && mViewerSettingsForTypes.TryGetValue(type, out viewID))
            return viewID;
        return null;
    }

    public void SetViewID(string qid, string type, string viewID)
    {
        if (string.IsNullOrEmpty(qid))
            return;
        TraceViewingPreferences.DataViewerNodeRecord settings;
        if (!mViewerSettingsForNodeIDs.TryGetValue(qid, out settings))
            settings = new TraceViewingPreferences.DataViewerNodeRecord { QualifiedID = qid };
        settings.ViewID = viewID;
        mViewerSettingsForNodeIDs[qid] = settings;
        // Also makes this view the default for the type, so other nodes of that type without their
        // own record pick it up in GetViewID.
        if (!string.IsNullOrEmpty(type))
            mViewerSettingsForTypes[type] = viewID;
        MarkModified();
    }

    public void SetNameOverride(PersistentTracepointLocation location, string name)
    {
        // Unlike the other setters, there is no null check, so a null name is stored as an
        // override.
        mTracepointNameOverrides[location] = name;
        MarkModified();
    }

    public string GetNameOverride(PersistentTracepointLocation location) => mTracepointNameOverrides.GetOrDefault(location);

    /// <summary>
    /// Builds a fresh preferences object on each call and fills it through SaveTo.
    /// </summary>
    public TraceViewingPreferences ToPreferences()
    {
        var rs = new TraceViewingPreferences();
        SaveTo(rs);
        return rs;
    }

    private HashSet<string> mExpandedNodes = new HashSet<string>();
    private Dictionary<string, TraceViewingPreferences.DataViewerNodeRecord> mViewerSettingsForNodeIDs = new Dictionary<string, TraceViewingPreferences.DataViewerNodeRecord>();
    private Dictionary<string, string> mViewerSettingsForTypes = new Dictionary<string, string>();
    private Dictionary<PersistentTracepointLocation, string> mTracepointNameOverrides = new Dictionary<PersistentTracepointLocation, string>();
}
