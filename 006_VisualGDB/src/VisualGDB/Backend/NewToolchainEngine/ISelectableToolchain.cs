/*
 * Identifies a toolchain by a unique ID and says whether it may be deleted.
 */
namespace VisualGDB.Backend.NewToolchainEngine
{
	public interface ISelectableToolchain
	{
		string UniqueID { get; }
		bool IsDeletable { get; }
	}
}
