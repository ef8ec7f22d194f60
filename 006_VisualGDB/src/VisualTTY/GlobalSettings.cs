using System.IO;
using System.Xml.Serialization;

namespace VisualTTY
{
	/// <summary>
	/// The terminal's user settings: how the keyboard and the mouse wheel reach the remote
	/// session, and whether the Ctrl+Insert note is still shown. Saved as XML to the file they
	/// were loaded from.
	/// </summary>
	public class GlobalSettings
	{
		public bool ShowCtrlInsertWarnings = true;
		public bool ShiftPageXXToScroll = true;
		public bool SendAltPlusLetterToSession;
		public bool EmulateDirectionKeysWithMouseWheel;

		[XmlIgnore]
		public string FilePath;

		/// <summary>
		/// Reads the settings from the file, or gives the defaults when there is none yet; either
		/// way Save writes back to that file.
		/// </summary>
		public static GlobalSettings Load(string path)
		{
			GlobalSettings settings = null;
			if (File.Exists(path))
			{
				using (var stream = File.OpenRead(path))
					settings = (GlobalSettings)new XmlSerializer(typeof(GlobalSettings)).Deserialize(stream);
			}
			settings = settings ?? new GlobalSettings();
			settings.FilePath = path;
			return settings;
		}

		public void Save()
		{
			if (string.IsNullOrEmpty(FilePath))
				throw new System.InvalidOperationException("The terminal settings were not loaded from a file");
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
			using (var stream = File.Create(FilePath))
				new XmlSerializer(typeof(GlobalSettings)).Serialize(stream, this);
		}
	}
}
