/// <summary>
/// Reports that a property of a project tree item changed, with the property's name.
/// </summary>
public delegate void ItemPropertyChangedHandler(IObservableTreeItem sender, string propertyName);
