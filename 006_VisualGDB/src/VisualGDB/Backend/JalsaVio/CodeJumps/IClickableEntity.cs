/*
 * Lets an entity react to a click through its single HandleClick method.
 */
namespace VisualGDB.Backend.JalsaVio.CodeJumps
{
	public interface IClickableEntity
	{
		void HandleClick();
	}
}
