using System;

/// <summary>
/// Selection host that reloads or selects items, with refresh, message and completion events.
/// </summary>
public interface ISelectionHost2
{
    event EventHandler Refreshed;

    event Action<string> MessageReceived;

    void Reload();

    void Select(string item);

    event XsctLineHandler Completed;
}
