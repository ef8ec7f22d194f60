/*
 * Names a search plane and flags whether it is the quick-info plane.
 */
namespace VisualGDB.Backend.JalsaVio
{
	public interface ICodeJumpPlane
	{
		string Name { get; }
		bool IsQuickInfo { get; }
	}
}
