/// <summary>
/// An object selected in the IDE that brings its own property pages: the service provider they are
/// hosted in, and the browse object shown for a property page type.
/// </summary>
public interface IPropertyPagesProvider
{
	Microsoft.VisualStudio.OLE.Interop.IServiceProvider ServiceProvider { get; }

	/// <summary>The browse object of the property page of that type; null when there is no such page.</summary>
	object GetPageByType(System.Type pageType);
}
