/*
 * Holds the top-level configurable trace nodes built from the given data items and routes their
 * change notifications to one StateChanged event. During construction each node gets saved trace
 * modes and a preferred view from the persistence store, unless explicit settings overrides are
 * supplied; in that case the overrides are applied by ID instead. BeginBatch and its disposable
 * collapse notifications raised while any batch is open into a single event when the outermost
 * batch closes. Notifications raised while persisted state is being applied also set
 * HasDeferredChange.
 */
using System;
using System.Linq;
using System.Threading;
using Dravidor;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;
using MeldeTia.Tools;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using System.Windows;

public class TraceItemConfigurator : ITraceItemConfigurator
{
	public readonly IVariableTraceSettings Persistence;
	public readonly ConfigurableTraceItem[] Nodes;
	/// <summary>
	/// True while nodes are created or overrides are applied. In that state ApplyPersistedState
	/// returns nodes untouched.
	/// </summary>
	bool _SuppressAutoExcludeNotifications;
	int _BatchDepth;
	/// <summary>
	/// Counts notifications held back by open batches. EndBatch resets it to zero and raises an
	/// event only if it was above zero.
	/// </summary>
	int _SuppressionCounter;
	/// <summary>
	/// Set to 1 if any held-back notification was not Silent, so the combined event reports
	/// HasChanges.
	/// </summary>
	int _SuppressedNotificationFlags;
	/// <summary>
	/// Above zero only while ApplyPersistedState runs.
	/// </summary>
	protected int ApplyDepth;

	ConfigurableTraceItemBase[] ITraceItemConfigurator.Items
	{
		get => Nodes;
	}

	TraceItemConfigurator(IVariableTraceSettings persistence, ITraceableDataItem[] items, bool applyPersistedState)
	{
		Persistence = persistence;
		// Persisted state is skipped when the caller will supply overrides instead, and when the
		// short constructor passes false.
		_SuppressAutoExcludeNotifications = !applyPersistedState;
		// Null items are dropped. Each remaining item becomes a node through CreateNode, which
		// applies persisted state if allowed.
		Nodes = items.EnsureNotNull().Where(i => i != null).ArraySelect(CreateNode);
		_SuppressAutoExcludeNotifications = false;
	}

	public TraceItemConfigurator(params ITraceableDataItem[] items) : this(null, items, false)
	{
	}

	public TraceItemConfigurator(IVariableTraceSettings persistence, ITraceableDataItem[] items, TraceSettings[] overrides) : this(persistence, items, overrides == null)
	{
		if (overrides != null)
		{
			_SuppressAutoExcludeNotifications = true;
			TraceSettings = overrides;
			_SuppressAutoExcludeNotifications = false;
		}
	}

	public event EventHandler<TraceStateEventArgs> StateChanged;
	public ITraceItemConfiguratorHost Host
	{
		get;
		set;
	}

	public IDisposable HoldUpdates() => Host?.HoldRowUpdating();

	bool _HasAutoExcludedItems;

	public bool HasDeferredChange
	{
		get => _HasAutoExcludedItems;
		private set
		{
			_HasAutoExcludedItems = value;
		}
	}

	/// <summary>
	/// With no open batch the event fires at once, and HasChanges is false only for Silent.
	/// Example: two nested batches, then one Silent and two Immediate calls, give a single event
	/// with HasChanges true after the outer EndBatch.
	/// </summary>
	public void NotifyChanged(NotifyMode reason)
	{
		if (ApplyDepth > 0)
			HasDeferredChange = true;

		if (_BatchDepth == 0)
		{
			StateChanged?.Invoke(this, new TraceStateEventArgs(reason != NotifyMode.Silent));
			return;
		}

		Interlocked.Increment(ref _SuppressionCounter);
		if (reason != NotifyMode.Silent)
			_SuppressedNotificationFlags = 1;
	}

	public IDisposable BeginBatch()
	{
		Interlocked.Increment(ref _BatchDepth);
		return new ActionDisposable(EndBatch);
	}

	public TraceSettings[] TraceSettings
	{
		get => Nodes.Select(i => i.Settings).WhereNotNullArray();
		set
		{
			if (value == null)
				return;
			// Settings without an ID are keyed by the empty string. They match nodes whose
			// UniqueID is null, because that also maps to the empty string. Nodes with no matching
			// entry keep their current settings.
			var dict = value.ToOverridingDictionary(s => s.ID ?? "");
			foreach (var i in Nodes)
			{
				TraceSettings ts;
				if (dict.TryGetValue(i.Item.UniqueID ?? "", out ts))
					i.Settings = ts;
			}
		}
	}

	public TraceItemNode[] FlatItems => new TraceSchemaBuilder(Nodes).BuildSchema();

	public PersistentTracepointLocation TracepointLocation
	{
		get;
		set;
	}

	/// <summary>
	/// Applies up to three saved choices. Option256 restores the item's own trace mode. Option512
	/// restores its children's modes by their UniqueID, creating the children first. The view key
	/// restores a preferred view, unless that view edits references. Nothing is applied when
	/// Persistence is null.
	/// </summary>
	internal ConfigurableTraceItem ApplyPersistedState(ConfigurableTraceItem data)
	{
		if (!_SuppressAutoExcludeNotifications)
		{
			try
			{
				ApplyDepth++;
				if (FlagsHelper.IsSet(data.Item.Flags, ViewOptions.Option256))
				{
					string uniqueID = data.Item.UniqueID;
					if (uniqueID != null)
					{
						VariableTraceMode? mode = Persistence?.GetMode(uniqueID);
						if (mode.HasValue)
							data.SetTraceMode(mode.Value);
					}
				}

				if (FlagsHelper.IsSet(data.Item.Flags, ViewOptions.Option512))
				{
					string uniqueID = data.Item.UniqueID;
					if (uniqueID != null)
					{
						var modes = Persistence?.GetAllModes(uniqueID);
						if (modes != null && modes.Count > 0)
						{
							foreach (var child in data.MaterializeChildren().OfType<ConfigurableTraceItem>())
							{
								VariableTraceMode childMode;
								if (modes.TryGetValue(child.Item.UniqueID ?? "", out childMode))
									child.SetTraceMode(childMode);
							}
						}
					}
				}

				string viewKey = data.Item.ViewPersistenceKey;
				if (viewKey != null)
				{
					var view = Persistence?.Describe(viewKey);
					if (view != null)
					{
						var preferredView = data.Item.Views.FirstOrDefault(v => v.ID == view);
						if (preferredView != null && !(preferredView is ITraceableDataItemViewWithReferences))
							data.SelectedView = preferredView;
					}
				}
			}
			finally
			{
				ApplyDepth--;
			}
		}
		return data;
	}

	ConfigurableTraceItem CreateNode(ITraceableDataItem item)
	{
		return ApplyPersistedState(new ConfigurableTraceItem(this, item, null));
	}

	/// <summary>
	/// Only the outermost EndBatch flushes. Both counters are reset atomically, so notifications
	/// raised after this start fresh.
	/// </summary>
	void EndBatch()
	{
		if (Interlocked.Decrement(ref _BatchDepth) == 0)
		{
			int pending = Interlocked.Exchange(ref _SuppressionCounter, 0);
			bool hasChanges = Interlocked.Exchange(ref _SuppressedNotificationFlags, 0) != 0;
			if (pending > 0)
				StateChanged?.Invoke(this, new TraceStateEventArgs(hasChanges));
		}
	}

	public class TraceStateEventArgs : EventArgs
	{
		public bool HasChanges;

		public TraceStateEventArgs(bool hasChanges)
		{
			HasChanges = hasChanges;
		}
	}

	public enum NotifyMode
	{
		Silent = 0,
		Immediate = 1,
		Deferred = 2,
	}
}
