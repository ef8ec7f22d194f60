/*
 * Holds the project directory and advanced settings shared across wizard pages.
 */
namespace VisualGDB.Wizard.Common
{
	public class CommonWizardState
	{
		public string VSProjectDirectory;
		public CommonAdvancedSettings AdvancedSettings;
	}
}
