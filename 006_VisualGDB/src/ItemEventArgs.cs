using System;

/// <summary>
/// Tells the listeners of a configuration set that one configuration was added or removed: Message
/// is the configuration's key or display name, Item what happened to it.
/// </summary>
public class ItemEventArgs : EventArgs
{
	public enum Change
	{
		Added,
		Removed,
	}

	public string Message;
	public Change Item;
}
