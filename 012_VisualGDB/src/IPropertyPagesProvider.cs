/// <summary>
/// An object selected in the IDE that brings its own property pages: the service provider they are
/// hosted in, and the browse object shown for a property page type.
/// </summary>
public interface IPropertyPagesProvider
{
	Microsoft.VisualStudio.OLE.Interop.IServiceProvider Host { get; }

	object GetBrowseObject(System.Type pageType);
}
