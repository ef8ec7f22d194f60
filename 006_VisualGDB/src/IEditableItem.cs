/*
 * Tracks a dirty state and a current region list provider, raising CurrentChanged with it, and
 * attaches to or detaches from change notifiers.
 */
using System;

public interface IEditableItem {
    bool IsDirty { get; }
    void Attach(IAnnotationChangeNotifier notifier);
    void Detach(IAnnotationChangeNotifier notifier);
    IRegionListProvider Current { get; set; }
    event Action<IRegionListProvider> CurrentChanged;
}
