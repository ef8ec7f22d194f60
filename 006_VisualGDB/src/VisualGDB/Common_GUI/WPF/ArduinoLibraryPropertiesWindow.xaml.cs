/*
 * Lets the user view and edit an Arduino library's properties, which arrive as a key/value
 * dictionary. The window binds to a ControllerImpl that copies the known keys into properties.
 * BuildFinalDictionary writes the edited values back over a copy of the original dictionary, so
 * extra keys are kept. Clicking OK raises ValidateSettings. If a subscriber throws, the error is
 * shown and the OK action is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Interaction logic for ArduinoLibraryPropertiesWindow.xaml
	/// </summary>
	public partial class ArduinoLibraryPropertiesWindow : Window
	{
		public readonly ControllerImpl Controller;
		public ArduinoLibraryPropertiesWindow(ControllerImpl controller)
		{
			InitializeComponent();
			// The controller is also the DataContext, so the XAML bindings read and write the same
			// instance that callers reach through Controller.
			DataContext = Controller = controller;
			VisualGDB.GUI.WPF.AdvancedMessageBox.FixWindowParent(this);
		}

		public event EventHandler ValidateSettings;

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				// Subscribers reject the input by throwing. The catch below shows the exception
				// and sets e.Cancel, so invalid settings never pass the OK step silently.
				ValidateSettings?.Invoke(this, e);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
				e.Cancel = true;
			}
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string[] Categories { get; } = new string[]
			{
				"Display", "Communication", "Signal Input/Output", "Sensors", "Device Control", "Timing", "Data Storage", "Data Processing" ,"Other"
			};

			public ControllerImpl(string parentDirectory, bool addMode, Dictionary<string, string> dictionary, HashSet<string> libraryDirs)
			{
				ParentDirectory = parentDirectory;
				AddMode = addMode;
				// A null dictionary becomes an empty base, so BuildFinalDictionary always has
				// something to copy. In that case every text property stays null.
				_BaseDict = dictionary ?? new Dictionary<string, string>();
				_LibraryDirs = libraryDirs;
				if (dictionary != null)
				{
					LibraryName = dictionary.GetOrDefault("name");
					Version = dictionary.GetOrDefault("version");
					Author = dictionary.GetOrDefault("author");
					Maintainer = dictionary.GetOrDefault("maintainer");
					Sentence = dictionary.GetOrDefault("sentence");
					Paragraph = dictionary.GetOrDefault("paragraph");
					Category = dictionary.GetOrDefault("category");
					URL = dictionary.GetOrDefault("url");
					Architectures = dictionary.GetOrDefault("architectures");
					// The comparison ignores case, so "True" and "TRUE" both enable it. A missing
					// key or any other value gives false.
					DotALinkage = dictionary.GetOrDefault("dot_a_linkage")?.ToLower() == "true";
				}
			}

			public Dictionary<string, string> BuildFinalDictionary()
			{
				// Every key of the original dictionary is copied first, so keys not edited here
				// survive. The known keys are then overwritten, and lookups ignore case.
				// Properties that are null are stored as null values rather than removed.
				var d = new Dictionary<string, string>(_BaseDict, StringComparer.InvariantCultureIgnoreCase)
				{
					["name"] = LibraryName,
					["version"] = Version,
					["author"] = Author,
					["maintainer"] = Maintainer,
					["sentence"] = Sentence,
					["paragraph"] = Paragraph?.Replace("\r\n", " ")?.Replace("\n", " "),
					["category"] = Category,
					["url"] = URL,
					["architectures"] = Architectures,
					["dot_a_linkage"] = DotALinkage ? "true" : "false"
				};
				return d;
			}

			public bool AddMode { get; }

			/// <summary>
			/// The setter also notifies MainHeaderFile and MainSourceFile, because their defaults
			/// are derived from the library name.
			/// </summary>
			public string LibraryName
			{
				get { return _LibraryName; }
				set
				{
					_LibraryName = value;
					OnPropertyChanged("LibraryName");
					OnPropertyChanged("MainHeaderFile");
					OnPropertyChanged("MainSourceFile");
				}
			}

			public string Version
			{
				get { return _Version; }
				set { _Version = value; OnPropertyChanged("Version"); }
			}

			public string ParentDirectory
			{
				get { return _ParentDirectory; }
				set { _ParentDirectory = value; OnPropertyChanged("ParentDirectory"); OnPropertyChanged("IsOutsideStandardLibraryPath"); }
			}

			public bool IsOutsideStandardLibraryPath
			{
				get
				{
					try
					{
						// True when no library directory set was given, or when the normalized
						// parent directory is not in that set. A null parent is looked up as "".
						// If normalization throws, the result is false.
						return _LibraryDirs?.Contains(ParentDirectory == null ? "" : PathHelper.NormalizeForDictionaryKey(ParentDirectory)) != true;
					}
					catch
					{
						return false;
					}
				}
			}

			public string Author
			{
				get { return _Author; }
				set { _Author = value; OnPropertyChanged("Author"); }
			}

			public string Maintainer
			{
				get { return _Maintainer; }
				set { _Maintainer = value; OnPropertyChanged("Maintainer"); }
			}

			public string Sentence
			{
				get { return _Sentence; }
				set { _Sentence = value; OnPropertyChanged("Sentence"); }
			}

			public string Paragraph
			{
				get { return _Paragraph; }
				set { _Paragraph = value; OnPropertyChanged("Paragraph"); }
			}

			public string URL
			{
				get { return _URL; }
				set { _URL = value; OnPropertyChanged("URL"); }
			}

			public string Category
			{
				get { return _Category; }
				set { _Category = value; OnPropertyChanged("Category"); }
			}

			public bool DotALinkage
			{
				get { return _DotALinkage; }
				set { _DotALinkage = value; OnPropertyChanged("DotALinkage"); }
			}

			public string Architectures
			{
				get { return _Architectures; }
				set { _Architectures = value; OnPropertyChanged("Architectures"); }
			}

			public string MainHeaderFile
			{
				// Until it is set explicitly, the header name follows the library name. For
				// example, "Servo" gives "Servo.h". Setting it to null brings the derived name
				// back.
				get { return _MainHeaderFile ?? (LibraryName + ".h"); }
				set { _MainHeaderFile = value; OnPropertyChanged("MainHeaderFile"); }
			}

			public string MainSourceFile
			{
				get { return _MainSourceFile ?? (LibraryName + ".cpp"); }
				set { _MainSourceFile = value; OnPropertyChanged("MainSourceFile"); }
			}

			public bool HasMainSourceFile
			{
				get { return _HasMainSourceFile; }
				set { _HasMainSourceFile = value; OnPropertyChanged("HasMainSourceFile"); }
			}

			public string FinalDirectory
			{
				// Path.Combine needs both ParentDirectory and LibraryName to be non-null. For
				// example, "C:/libs" and "Servo" combine to "C:/libs\Servo".
				get { return System.IO.Path.Combine(ParentDirectory, LibraryName); }
			}

			string _LibraryName;
			string _Version;
			string _ParentDirectory;
			string _Author;
			string _Maintainer;
			string _Sentence;
			string _Paragraph;
			string _URL;
			string _Category;
			bool _DotALinkage;
			string _Architectures;
			string _MainHeaderFile;
			string _MainSourceFile;
			bool _HasMainSourceFile;
			private readonly Dictionary<string, string> _BaseDict;
			private readonly HashSet<string> _LibraryDirs;
		}
	}
}
