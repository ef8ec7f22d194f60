/*
 * Registers annotation notifiers and keeps one entry with change counters for each of them.
 * Whenever a notifier is attached, detached or reports a change, it bumps a revision and asks the
 * shared refresh target to redraw its outlines on the UI thread. Entries live in a dictionary
 * guarded by locking on that dictionary. Readers get copies through SnapshotEntries rather than
 * the live collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CppLanguageService;

/// <summary>
/// Keeps track of the registered annotation sources and refreshes the views when they change
/// </summary>
class AnnotationManager : IEditableItem
{
	readonly CppLanguageServiceObject _service;
	/// <summary>
	/// Static, so the one session set through SetRefreshTarget is refreshed for every manager
	/// instance; while it is null, refresh requests do nothing beyond bumping Revision.
	/// </summary>
	static SourceFileSession _refreshTarget;
	IRegionListProvider _currentInfo;
	readonly Dictionary<IAnnotationChangeNotifier, AnnotationEntry> _entries = new Dictionary<IAnnotationChangeNotifier, AnnotationEntry>();

	public AnnotationManager(CppLanguageServiceObject service)
	{
		_service = service;
	}

	public bool AnnotatesFunctionSizes => _service.Settings.Annotations.AnnotateFunctionSizes;
	/// <summary>
	/// Reports dirty exactly when function-size annotation is enabled in the settings.
	/// </summary>
	public bool IsDirty => AnnotatesFunctionSizes;

	public event Action<IRegionListProvider> CurrentChanged;

	public int Revision { get; private set; }

	public void Attach(IAnnotationChangeNotifier element)
	{
		var entry = new AnnotationEntry { Element = element };
		lock (_entries)
			_entries[element] = entry;

		if (element is IAnnotationSource source)
		{
			// The handler is stored on the entry so that Detach can unsubscribe the same delegate
			// instance.
			entry.AnnotationsChangedHandler = () =>
			{
				entry.AnnotationChanges++;
				TriggerRefresh();
			};
			source.AnnotationsChanged += entry.AnnotationsChangedHandler;
		}

		if (element is IOverLineAnnotationProvider provider)
		{
			provider.OverLineAnnotationsChanged += () =>
			{
				entry.OverLineChanges++;
				TriggerRefresh();
			};
		}

		TriggerRefresh();
	}

	void TriggerRefresh()
	{
		// Revision rises on every refresh request, so consumers can compare it to tell that
		// something changed; the redraw runs at once on the UI thread and is posted there
		// otherwise.
		Revision++;
		if (ServiceHost.SettingsManager.IsUIThread())
		{
			_refreshTarget?.RefreshOutlines();
			return;
		}
		ServiceHost.PostToUIThread(() => _refreshTarget?.RefreshOutlines());
	}

	public void Detach(IAnnotationChangeNotifier element)
	{
		AnnotationEntry entry;
		lock (_entries)
		{
			if (_entries.TryGetValue(element, out entry))
			{
				_entries.Remove(element);
				// The flag lets code holding an earlier snapshot see that this entry is gone.
				entry.IsRemoved = true;
			}
		}

		if (element is IAnnotationSource source && entry?.AnnotationsChangedHandler != null)
			source.AnnotationsChanged -= entry.AnnotationsChangedHandler;

		TriggerRefresh();
	}

	public static void SetRefreshTarget(SourceFileSession session)
	{
		_refreshTarget = session;
	}

	public AnnotationEntry[] SnapshotEntries
	{
		get
		{
			lock (_entries)
				return _entries.Values.ToArray();
		}
	}

	public IRegionListProvider Current
	{
		get
		{
			return _currentInfo;
		}
		set
		{
			_currentInfo = value;
			CurrentChanged?.Invoke(value);
		}
	}

	public class AnnotationEntry
	{
		public IAnnotationChangeNotifier Element;
		public bool IsRemoved;
		public int AnnotationChanges;
		public int OverLineChanges;
		public bool IsHidden;
		internal Action AnnotationsChangedHandler;
	}
}
