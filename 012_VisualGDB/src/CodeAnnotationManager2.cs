/// <summary>
/// The MEF service that shows over-line annotations in editors: providers registered here are
/// tracked by every adornment tagger, current and future.
/// </summary>
public interface CodeAnnotationManager2
{
	void AddTrackedItem(IOverLineProvider provider);

	void RemoveTrackedItem(IOverLineProvider provider);
}
