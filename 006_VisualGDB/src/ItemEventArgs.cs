using System;

/// <summary>
/// Tells the listeners of a configuration set that one configuration was added or removed: Message
/// is the configuration's key, Item what happened to it.
/// </summary>
public class ItemEventArgs : EventArgs
{
	public string Message;
	public ItemSource Item;
}
