/*
 * Offers the planes available for a search, including the initial and quick-info planes, and
 * starts a search operation on a chosen plane. It also toggles solution-wide scope and can open
 * the code explorer.
 */
namespace VisualGDB.Backend.JalsaVio
{
	public interface ICodeJumpsSearchStarter
	{
		ICodeJumpPlane InitialPlane { get; }
		ICodeJumpPlane QuickInfoPlane { get; }
		ICodeJumpPlane[] AvailablePlanes { get; }

		ICodeJumpsSearchOperation StartSearch(ICodeJumpPlane plane);
		void GoToCodeExplorer();
		bool SearchEntireSolution { get; set; }
	}
}
