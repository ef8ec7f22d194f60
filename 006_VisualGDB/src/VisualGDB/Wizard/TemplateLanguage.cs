/*
 * Template language, where Both is 0, C is 1 and Cpp is 2.
 */
namespace VisualGDB.Wizard
{
	public enum TemplateLanguage
	{
		Both = 0,
		C = 1, 
		Cpp = 2
	}
}
