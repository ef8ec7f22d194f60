/*
 * Describes a property-browsing object by instance and class name, and exposes its property pages
 * either as a full list or looked up by name with an optional category.
 */
namespace VisualGDB.AutoTests
{
	public interface IRemoteControlledBrowseObject
	{
		IRemoteControlledPropertyPage[] PropertyPages { get; }
		IRemoteControlledPropertyPage TryGetPage(string name, string category = null);
		string InstanceName { get; }
		string ClassName { get; }
	}
}
