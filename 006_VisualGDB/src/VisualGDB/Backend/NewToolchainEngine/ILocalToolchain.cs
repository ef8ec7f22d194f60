/*
 * Adds a name, a location hint, an icon and a detail line to a selectable toolchain.
 */
namespace VisualGDB.Backend.NewToolchainEngine
{
	public interface ILocalToolchain : ISelectableToolchain
	{
		string Name { get; }
		string LocationHint { get; }
		ToolchainIconType Icon { get; }
		string DetailLine { get; }
	}
}
