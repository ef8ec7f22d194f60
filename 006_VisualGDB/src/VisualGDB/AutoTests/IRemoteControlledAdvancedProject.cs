/*
 * Exposes a project's tree through a single root node, from which the rest is reached by walking
 * child nodes.
 */
namespace VisualGDB.AutoTests
{
	public interface IRemoteControlledAdvancedProject
	{
		IRemoteControlledProjectNode RootNode { get; }
	}
}
