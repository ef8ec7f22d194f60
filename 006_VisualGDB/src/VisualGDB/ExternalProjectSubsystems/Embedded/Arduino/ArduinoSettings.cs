namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	/// <summary>
	/// Global Arduino settings, kept in a file of their own by ArduinoSettingsProvider.
	/// </summary>
	public class ArduinoSettings
	{
		/// <summary>
		/// Folder of the Arduino IDE; null or empty means the bundled Arduino folder.
		/// </summary>
		public string IDEDirectory;
	}
}
