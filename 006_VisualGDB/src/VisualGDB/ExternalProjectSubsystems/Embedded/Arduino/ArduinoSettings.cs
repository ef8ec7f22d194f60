using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	/// <summary>
	/// Global Arduino settings, kept in a file of their own by ArduinoSettingsProvider: where the
	/// Arduino IDE is, the folders searched for platforms (hardware folders) and for downloaded
	/// packages, and the package index files to list installable platforms from. Paths may use
	/// $(ARDUINO_ROOT) and $(DOCUMENTS_ROOT).
	/// </summary>
	public class ArduinoSettings
	{
		/// <summary>
		/// The index of the platforms published with the Arduino IDE; always listed first.
		/// </summary>
		public const string DefaultPackageIndexURL = "https://downloads.arduino.cc/packages/package_index.json";

		/// <summary>
		/// Folder of the Arduino IDE; null or empty means the bundled Arduino folder.
		/// </summary>
		public string IDEDirectory;

		/// <summary>
		/// Folders holding platforms laid out as &lt;vendor&gt;/&lt;architecture&gt;: the IDE's own one and
		/// the one in the user's sketchbook.
		/// </summary>
		public string[] HardwareDirectories = new[] { "$(ARDUINO_ROOT)/hardware", "$(DOCUMENTS_ROOT)/Arduino/hardware" };

		/// <summary>
		/// Folders holding libraries shared by all sketches: the sketchbook's one first (where new
		/// libraries go), then the IDE's own one.
		/// </summary>
		public string[] LibraryDirectories = new[] { "$(DOCUMENTS_ROOT)/Arduino/libraries", "$(ARDUINO_ROOT)/libraries" };

		/// <summary>
		/// Folders that packages are downloaded to (the first one receives new packages).
		/// </summary>
		public string[] DownloadedPackageDirectories = new[] { System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arduino15") };

		/// <summary>
		/// Package index files listed after the default one.
		/// </summary>
		public string[] AdditionalPackageIndexURLs;

		/// <summary>
		/// The default package index, then the additional ones, each once.
		/// </summary>
		public string[] EffectivePackageIndexURLs
		{
			get
			{
				var result = new List<string> { DefaultPackageIndexURL };
				foreach (var url in AdditionalPackageIndexURLs ?? new string[0])
					if (!string.IsNullOrWhiteSpace(url) && !result.Contains(url.Trim(), StringComparer.OrdinalIgnoreCase))
						result.Add(url.Trim());
				return result.ToArray();
			}
		}

		/// <summary>
		/// One editable row per additional package index, plus an empty row to add another one;
		/// onChanged runs after each edit.
		/// </summary>
		public PackageIndexSourceWrapper[] CreatePackageSourceWrappers(Action onChanged)
		{
			return (AdditionalPackageIndexURLs ?? new string[0])
				.Select(url => new PackageIndexSourceWrapper(url, onChanged))
				.Concat(new[] { new PackageIndexSourceWrapper(null, onChanged) })
				.ToArray();
		}

		/// <summary>
		/// Takes the edited rows back: the non-empty URLs become the additional package indexes.
		/// </summary>
		public void UpdatePackageSources(IEnumerable<PackageIndexSourceWrapper> sources)
		{
			AdditionalPackageIndexURLs = (sources ?? new PackageIndexSourceWrapper[0])
				.Select(s => s?.URL?.Trim())
				.Where(url => !string.IsNullOrEmpty(url))
				.ToArray();
		}

		/// <summary>
		/// A row of the package index list as the settings windows edit it.
		/// </summary>
		public class PackageIndexSourceWrapper : INotifyPropertyChanged
		{
			readonly Action _OnChanged;
			string _URL;

			public PackageIndexSourceWrapper(string url, Action onChanged)
			{
				_URL = url;
				_OnChanged = onChanged;
			}

			public event PropertyChangedEventHandler PropertyChanged;

			public string URL
			{
				get { return _URL; }
				set
				{
					if (_URL == value)
						return;
					_URL = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(URL)));
					_OnChanged?.Invoke();
				}
			}

			public override string ToString() => URL ?? "";
		}
	}
}
