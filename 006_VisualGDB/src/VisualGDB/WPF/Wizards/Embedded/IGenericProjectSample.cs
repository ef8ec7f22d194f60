/*
 * A sample with full and virtual relative paths; its description is loaded on call.
 */
namespace VisualGDB.WPF.Wizards.Embedded
{
	public interface IGenericProjectSample
	{
		string FullPath { get; }
		string VirtualRelativePath { get; }
		string LoadDescription();
	}
}
