/*
 * Gives read and write access to one named, categorized property page: property names are listed,
 * and each value can be read or written either as a single string or as a string array.
 */
namespace VisualGDB.AutoTests
{
	public interface IRemoteControlledPropertyPage
	{
		string Name { get; }
		string Category { get; }
		string[] PropertyNames { get; }
		string GetPropertyValueAsString(string key);
		string[] GetPropertyValueAsArray(string key);
		void SetPropertyValue(string key, string value);
		void SetPropertyValue(string key, string[] value);
	}
}
