/*
 * An on/off filter whose visibility is read-only and whose enabled state can be set.
 */
namespace GalleRio.IntelliSense
{
	public interface ISimpleTypeBasedFilter
	{
		bool IsVisible { get; }
		bool IsEnabled { get; set; }
	}
}
