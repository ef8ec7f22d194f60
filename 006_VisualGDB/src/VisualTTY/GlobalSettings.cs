using System;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace VisualTTY
{
	/// <summary>
	/// The terminal's user settings: how the keyboard and the mouse wheel reach the remote
	/// session, and whether the Ctrl+Insert note is still shown; for the terminal program also its
	/// look (theme, font, colors, header placement, scroll bars), the file editor, the smart
	/// terminal, file transfer folders and the X server. Saved as XML to the file they were loaded
	/// from (the user's settings file unless another was given).
	/// </summary>
	public class GlobalSettings
	{
		public enum ScrollbarMode
		{
			/// <summary>Shown while the mouse is near the edge it is on.</summary>
			AutoHide,
			AlwaysVisible,
			NeverVisible,
		}

		/// <summary>The settings of the remote file editor.</summary>
		public class EditorSettings
		{
			public int TabSize = 4;
			public bool ShowLineNumbers = true;
			/// <summary>Colors chosen by the user; an unset one (alpha 0) takes the theme's color.</summary>
			public ColorWrapper BackColor, TextColor, LineNumberBackground, LineNumberForeground;

			public struct EffectiveColors
			{
				public System.Drawing.Color BackColor, TextColor, LineNumberBackground, LineNumberForeground;
			}

			/// <summary>The colors the editor uses under the theme.</summary>
			public EffectiveColors GetEffectiveColors(SmarTTYTheme theme)
			{
				EffectiveColors result;
				if (theme == SmarTTYTheme.Dark)
				{
					result.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
					result.TextColor = System.Drawing.Color.FromArgb(220, 220, 220);
					result.LineNumberBackground = System.Drawing.Color.FromArgb(45, 45, 48);
					result.LineNumberForeground = System.Drawing.Color.FromArgb(43, 145, 175);
				}
				else
				{
					result.BackColor = System.Drawing.Color.White;
					result.TextColor = System.Drawing.Color.Black;
					result.LineNumberBackground = System.Drawing.Color.FromArgb(240, 240, 240);
					result.LineNumberForeground = System.Drawing.Color.Gray;
				}
				if (BackColor.Alpha != 0)
					result.BackColor = BackColor;
				if (TextColor.Alpha != 0)
					result.TextColor = TextColor;
				if (LineNumberBackground.Alpha != 0)
					result.LineNumberBackground = LineNumberBackground;
				if (LineNumberForeground.Alpha != 0)
					result.LineNumberForeground = LineNumberForeground;
				return result;
			}
		}

		public bool ShowCtrlInsertWarnings = true;
		public bool ShiftPageXXToScroll = true;
		public bool SendAltPlusLetterToSession;
		public bool EmulateDirectionKeysWithMouseWheel;

		public SmarTTYTheme Theme;
		public string FontName;
		/// <summary>0 keeps the terminal's own font size.</summary>
		public float FontSize;
		/// <summary>The terminal's text color; unset (alpha 0) keeps the terminal's own.</summary>
		public ColorWrapper DefaultTextColor;
		/// <summary>The 16 ANSI colors; null for PuTTY's.</summary>
		public ConsolePalette PaletteOverride;
		public HeaderOrientation TabHeaderOrientation = HeaderOrientation.Top;
		public HeaderOrientation SessionHeaderOrientation = HeaderOrientation.Left;
		public ScrollbarMode VerticalScrollbarMode = ScrollbarMode.AutoHide;
		public ScrollbarMode HorizontalScrollbarMode = ScrollbarMode.AutoHide;
		public bool ShowMinimalisticModeWarning = true;

		public bool AutoWrapLines = true;
		public bool AutoCloseTabs = true;
		public bool CopyOnSelection = true;
		public bool UseCtrlShortcuts = true;
		/// <summary>With text selected, Ctrl+C, Ctrl+X and Ctrl+V work on the clipboard instead of reaching the session.</summary>
		public bool InterceptCtrlClipboardShortcuts;
		public bool ShowUnrecognizedCharactersAsHex;
		/// <summary>Output blocks longer than this many bytes are cut short; 0 shows them whole.</summary>
		public int LargeBlockCutoffPoint;
		public TerminalEmulatorControl2.BeepMode BeepMode = TerminalEmulatorControl2.BeepMode.SystemBeep;
		public string BeepFileName;

		/// <summary>The remote folder files are uploaded to; "~" is the home folder.</summary>
		public string DefaultUploadDirectory = "~";
		public string DefaultDownloadDirectory;
		public bool OpenLocalDirAfterDownload;

		public EditorSettings Editor = new EditorSettings();
		public VirtualTerminalSettings VirtualTerminal = new VirtualTerminalSettings();

		public XServerType XServer = XServerType.VCXSRV;
		public string CustomXServerPath;
		/// <summary>The window mode option given to the X server (such as -multiwindow).</summary>
		public string XMingMode = "-multiwindow";

		[XmlIgnore]
		public string FilePath = DefaultFilePath;

		/// <summary>The user's settings file of the terminal program.</summary>
		public static string DefaultFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RemoteTerminal", "GlobalSettings.xml");

		/// <summary>The font of the terminals: the chosen one, or Courier New of 10 points.</summary>
		[XmlIgnore]
		public System.Drawing.Font EffectiveFont => new System.Drawing.Font(string.IsNullOrEmpty(FontName) ? "Courier New" : FontName, FontSize > 0 ? FontSize : 10f);

		/// <summary>
		/// Reads the user's settings file; null when there is none yet or it cannot be read.
		/// </summary>
		public static GlobalSettings Load()
		{
			try
			{
				return File.Exists(DefaultFilePath) ? Load(DefaultFilePath) : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>A copy that shares nothing with these settings and saves to the same file.</summary>
		public GlobalSettings Clone()
		{
			var serializer = new XmlSerializer(typeof(GlobalSettings));
			using (var stream = new MemoryStream())
			{
				serializer.Serialize(stream, this);
				stream.Position = 0;
				var copy = (GlobalSettings)serializer.Deserialize(stream);
				copy.FilePath = FilePath;
				return copy;
			}
		}

		/// <summary>Puts copies of every saved value of these settings into the target.</summary>
		public void CopyValuesTo(GlobalSettings target)
		{
			var copy = Clone();
			foreach (var field in typeof(GlobalSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
				if (!field.IsDefined(typeof(XmlIgnoreAttribute), false))
					field.SetValue(target, field.GetValue(copy));
		}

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
