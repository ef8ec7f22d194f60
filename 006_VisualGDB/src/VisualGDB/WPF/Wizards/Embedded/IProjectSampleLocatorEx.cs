/*
 * Adds a switch for listing incompatible samples to the locator.
 */
namespace VisualGDB.WPF.Wizards.Embedded
{
	public interface IProjectSampleLocatorEx: IProjectSampleLocator
	{
		bool ShowIncompatibleSamples { get; set; }
	}
}
