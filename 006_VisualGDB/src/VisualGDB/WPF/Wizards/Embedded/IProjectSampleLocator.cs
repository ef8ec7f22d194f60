/*
 * Loads all project samples and gives the text to show when there are none.
 */
namespace VisualGDB.WPF.Wizards.Embedded
{
	public interface IProjectSampleLocator
	{
		string NoSamplesText { get; }
		IGenericProjectSample[] LoadAllProjectSamples();
	}
}
