/*
 * Chooses which set of configuration rules applies, with Default as the zero value.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public enum KConfigSemantics
	{
		Default,
		ESPIDF,
		NRFConnect,
	}
}
