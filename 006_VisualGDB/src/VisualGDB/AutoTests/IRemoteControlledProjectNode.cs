/*
 * Models one node of a project tree: its name, full path and icon index, its child nodes for
 * walking the tree, a command runner and a browse object for its properties.
 */
namespace VisualGDB.AutoTests
{
	public interface IRemoteControlledProjectNode
	{
		string Name { get; }
		string FullPath { get; }
		int IconIndex { get; }
		IRemoteControlledProjectNode[] Children { get; }
		IRemoteControlledProjectNode TryGetChildByName(string name);
		/// <summary>
		/// The command is identified by a GUID plus an integer, and the bool chooses whether it
		/// runs in the background.
		/// </summary>
		void ExecuteCommand(System.Guid typeGUID, int intValue, bool background);
		IRemoteControlledBrowseObject BrowseObject { get; }
	}
}
