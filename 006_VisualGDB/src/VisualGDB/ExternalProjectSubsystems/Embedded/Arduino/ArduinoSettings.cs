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

		/// <summary>
		/// Hardware folders: each holds Arduino platforms as &lt;vendor&gt;/&lt;architecture&gt;
		/// (may contain macros).
		/// </summary>
		public string[] HardwareDirectories;

		/// <summary>
		/// Folders that packages installed from package indexes go to, laid out as
		/// packages/&lt;vendor&gt;/hardware|tools/... (may contain macros).
		/// </summary>
		public string[] DownloadedPackageDirectories;

		/// <summary>Folders searched for Arduino libraries (may contain macros).</summary>
		public string[] LibraryDirectories;
	}
}
