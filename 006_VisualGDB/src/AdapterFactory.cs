/// <summary>
/// Builds a view adapter for a build item by its runtime type: ItemHost is checked first, then each
/// node kind gets its own view, and anything else yields null.
/// </summary>
class AdapterFactory {
    public IProjectNode2 CreateAdapter(ItemKey key, BuildRequest3 item) {
        ItemHost host = item as ItemHost;
        // Because this check runs before the switch, an ItemHost never reaches the type cases
        // below.
        if (host != null)
            return new HostView(key, host, false);
        switch(item) {
        // Only the three source-node views receive this factory.
        case SourceNodeBase<ItemKey, ImageSources.ImageIndex, ItemHost>.FileNode folder: return new FolderView(key, folder, this);
        case SourceNodeBase<ItemKey, ImageSources.ImageIndex, ItemHost>.FilterCategoryNode leaf: return new LeafView(key, leaf, this);
        case SourceNodeBase<ItemKey, ImageSources.ImageIndex, ItemHost>.FolderGroupNode link: return new LinkView(key, link, this);
        case Placeholder placeholder: return new ShortcutView(key, placeholder);
        case Command command: return new CommandView(key, command);
        case Panel panel: return new PanelView(key, panel);
        // A null item or an unlisted type lands here, so callers must handle a null adapter.
        default:
            return null;
        }
    }
}
