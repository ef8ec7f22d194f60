/*
 * A WPF dialog for choosing an Espressif SDK repository (ESP-IDF, ESP-ADF or the ESP8266 RTOS
 * SDK), picking a branch, tag or commit, and cloning it with git into a folder under the toolchain
 * directory. The nested controller is the window's data context. When the controller is built, and
 * whenever SDKType changes, it starts a background thread that runs "git ls-remote" and posts the
 * parsed names back through the captured dispatcher. Changes to Tag, CheckoutMode or SDKType
 * recompute CheckoutLocation through the OnPropertyChanged override. On OK, CheckoutIDF validates
 * the input, runs the git tasks and records InstalledCheckout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VelmeNex.WPF.Basics;
using static VisualGDB.Common_GUI.WPF.OKCancelBar;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;
using Dravidor;
using System.Text.RegularExpressions;
using System.Diagnostics;
using MeldeTia.Window;
using MeldeTia;

namespace VisualGDB.WPF.Embedded
{
	public partial class ESPIDFDownloadWindow : Window
	{
		public readonly ControllerImpl Controller;
		public ESPIDFDownloadWindow(EspressifToolchainInfo context, IDFCheckoutDatabase.SDKType typeFilter, string defaultCheckoutVersion = null)
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			DataContext = Controller = new ControllerImpl(context, typeFilter, defaultCheckoutVersion);
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			/// <summary>
			/// Captured on the thread that builds the controller, so results from the fetch thread
			/// are applied on that thread.
			/// </summary>
			readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;

			/// <summary>
			/// Stays null until CheckoutIDF finishes cloning without an exception.
			/// </summary>
			public IDFCheckoutDatabase.IDFCheckout InstalledCheckout { get; private set; }
			public string VersionLabelText => IDFCheckoutDatabase.FormatSDKType(_SDKType) + " version:";
			EspressifToolchainInfo _Context;
			IDFCheckoutDatabase.SDKType _SDKType;
			public IDFCheckoutDatabase.SDKType SDKType
			{
				get => _SDKType;
				// Clearing Tags and Tag drops the previous repository's list before the new fetch
				// thread fills it in.
				set
				{
					_SDKType = value;
					OnPropertyChanged(nameof(SDKType));
					OnPropertyChanged(nameof(VersionLabelText));
					Tags = null;
					Tag = null;

					new Thread(TagFetchThreadBody).Start();
				}
			}
			/// <summary>
			/// Only filled for ESP32 toolchains with the Any filter; in every other case it stays
			/// null.
			/// </summary>
			public IDFCheckoutDatabase.SDKType[] SDKTypes { get; }
			public enum IDFCheckoutMode
			{
				Master,
				Tag,
				Commit
			}
			IDFCheckoutMode _CheckoutMode;
			string _CompatibleIDFVersions;
			public ControllerImpl(EspressifToolchainInfo context, IDFCheckoutDatabase.SDKType typeFilter, string defaultCheckoutVersion)
			{
				_Context = context;
				var cidfFile = Path.Combine(_Context.ToolchainDir, "CompatibleIDFVersions.txt");
				if (File.Exists(cidfFile))
				{
					CompatibleIDFVersions = File.ReadAllText(cidfFile);
				}
				else
					CompatibleIDFVersions = null;

				// Non-ESP32 toolchains get the RTOS SDK whatever filter was passed.
				if (!context.IsESP32)
					_SDKType = IDFCheckoutDatabase.SDKType.RTOS_SDK;
				else if (typeFilter == IDFCheckoutDatabase.SDKType.Any)
				{
					var types = new List<IDFCheckoutDatabase.SDKType>();
					types.Add(IDFCheckoutDatabase.SDKType.ESPIDF);
					types.Add(IDFCheckoutDatabase.SDKType.ESPADF);
					SDKTypes = types.ToArray();
					_SDKType = IDFCheckoutDatabase.SDKType.ESPIDF;
				}
				else
					_SDKType = typeFilter;

				// Tag is set before CheckoutMode, so the CheckoutMode change recomputes the
				// location with the tag already present.
				if (!string.IsNullOrEmpty(defaultCheckoutVersion))
				{
					Tag = defaultCheckoutVersion;
					CheckoutMode = IDFCheckoutMode.Tag;
				}
				else
				{
					CheckoutMode = IDFCheckoutMode.Master;
				}

				new Thread(TagFetchThreadBody).Start();
			}


			/// <summary>
			/// Ranks names starting with "release/" above all others, with null treated as empty.
			/// Under OrderByDescending, "release/v5.1" comes before "release/v4.4", and both come
			/// before "v5.1" and then "master".
			/// </summary>
			class TagComparer : IComparer<string>
			{
				public int Compare(string x, string y)
				{
					var isRelX = (x ?? "").StartsWith("release/");
					var isRelY = (y ?? "").StartsWith("release/");
					if (isRelX != isRelY)
						return isRelX ? 1 : -1;
					return string.Compare(x ?? "", y ?? "");
				}
			}
			/// <summary>
			/// Runs on its own thread. Any failure is swallowed, which leaves Tags null and the
			/// user typing a name by hand.
			/// </summary>
			private void TagFetchThreadBody()
			{
				try
				{
					// The URL is read before git runs so that ApplyTags can tell whether SDKType
					// changed while the fetch was in progress.
					var url = _SDKURL;
					// Branch lines have the form "<hash> refs/heads/<name>". The tag pattern
					// refuses names containing braces, which drops the peeled "^{}" entries. Lines
					// matching neither pattern, such as HEAD, become null and are filtered out.
					var rgLine = new Regex(@"^[0-9a-fA-F]+[ \t]+refs/heads/(.*)$");
					var rgLine2 = new Regex(@"^[0-9a-fA-F]+[ \t]+refs/tags/([^{}]+)$");

					//OMG: This annotated tag was causing a lot of trouble on Edisons and ESP-8266 RTOS SDK
					var lines = IDFCheckoutSelector.RunGitAndGetOutput(_Context, null, "ls-remote " + url, null);
					var tagsEnum = lines.Select(l =>
					{
						var m = rgLine.Match(l);
						if (!m.Success)
							m = rgLine2.Match(l);

						if (m.Success)
							return m.Groups[1].Value;
						return null;
					}).WhereNotNullArray();

					_Dispatcher.BeginInvoke(new Action(() =>
					{
						ApplyTags(url, tagsEnum);
					}));
				}
				catch
				{
				}
			}

			void ApplyTags(string url, string[] tags)
			{
				try
				{
					// Results for a repository that is no longer selected are ignored.
					if (url == _SDKURL)
					{
						Tags = tags.OrderByDescending(t => t, new TagComparer()).ToArray();
						// After sorting, this picks the newest release branch if there is one,
						// skipping "master".
						Tag = Tags?.FirstOrDefault(t => t != "master");
					}
				}
				catch
				{
				}
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				if (name == nameof(Tag) || name == nameof(CheckoutMode) || name == nameof(SDKType))
					UpdateTargetDirectory();

			}

			/// <summary>
			/// Any other SDK type, including Any, falls back to the ESP-IDF repository.
			/// </summary>
			string _SDKURL
			{
				get
				{
					switch (_SDKType)
					{
					case IDFCheckoutDatabase.SDKType.ESPADF:
						return "https://github.com/espressif/esp-adf";
					case IDFCheckoutDatabase.SDKType.ESPIDF:
						return "https://github.com/espressif/esp-idf.git";
					case IDFCheckoutDatabase.SDKType.RTOS_SDK:
						return "https://github.com/espressif/ESP8266_RTOS_SDK";
					default:
						return "https://github.com/espressif/esp-idf.git";
					}
				}
			}

			/// <summary>
			/// SDK types not listed here open nothing.
			/// </summary>
			public void OpenReleasesPage()
			{
				switch (SDKType)
				{
				case IDFCheckoutDatabase.SDKType.ESPADF:
					Process.Start("https://github.com/espressif/esp-adf/releases");
					break;
				case IDFCheckoutDatabase.SDKType.ESPIDF:
					Process.Start("https://github.com/espressif/esp-idf/releases");
					break;
				case IDFCheckoutDatabase.SDKType.RTOS_SDK:
					Process.Start("https://github.com/espressif/ESP8266_RTOS_SDK/releases");
					break;
				}
			}

			/// <summary>
			/// For example, ESPIDF with Tag "release/v4.4" gives
			/// "&lt;toolchain&gt;\esp-idf\release_v4.4", because '/' is an invalid file name
			/// character and each part is joined with '_'. Commit mode also names the folder after
			/// Tag. A non-Master mode with an empty Tag leaves the location unchanged.
			/// </summary>
			void UpdateTargetDirectory()
			{
				string suffix;
				switch (SDKType)
				{
				case IDFCheckoutDatabase.SDKType.ESPIDF:
					suffix = "esp-idf";
					break;
				case IDFCheckoutDatabase.SDKType.ESPADF:
					suffix = "esp-adf";
					break;
				case IDFCheckoutDatabase.SDKType.RTOS_SDK:
					suffix = "rtos-sdk";
					break;
				default:
					suffix = "sdks";
					break;
				}

				if (CheckoutMode == IDFCheckoutMode.Master)
					CheckoutLocation = Path.Combine(_Context.ToolchainDir, suffix + "\\master");
				else if (!string.IsNullOrEmpty(Tag))
					CheckoutLocation = Path.Combine(_Context.ToolchainDir, suffix + "\\" + string.Join("_", Tag.Split(Path.GetInvalidFileNameChars())));
			}

			/// <summary>
			/// The OK handler's result: e.Cancel stays true unless every step succeeds. Any thrown
			/// error, including the user declining a warning, is reported and keeps the window
			/// open.
			/// </summary>
			public void CheckoutIDF(CancellableEventArgs e)
			{
				try
				{
					e.Cancel = true;
					if (string.IsNullOrEmpty(CheckoutLocation))
						throw new Exception("Please specify the target directory");

					string checkoutTargetArg = "";

					var needsPythonEnv = false;
					if (CheckoutMode == IDFCheckoutMode.Tag)
					{
						if (string.IsNullOrEmpty(Tag))
							throw new Exception("Please specify the tag to checkout (e.g. release/v3.0).");
						// Tag mode clones the branch or tag directly. Commit mode clones the
						// default branch and checks out the commit afterwards.
						checkoutTargetArg = "-b " + Tag;
						needsPythonEnv = Tag.StartsWith("release/v3");
					}

					// Tag is pasted into git command lines, so whitespace, quotes and shell
					// characters are refused.
					if (CheckoutMode != IDFCheckoutMode.Master && Tag != null && Tag.IndexOfAny(" \t\r\n\"'&|;<>`$".ToCharArray()) >= 0)
						throw new Exception("The specified tag or commit contains invalid characters.");

					if (_SDKType == IDFCheckoutDatabase.SDKType.ESPIDF && _Context.GCCVersion != null)
					{
						string compatError = null;

						// A version of "8.4.0" yields 8. An unparsable major version leaves 0,
						// which fails both checks below.
						int.TryParse(_Context.GCCVersion.Split('.').FirstOrDefault(), out int gccMajorVersion);
						if (needsPythonEnv)
						{
							if (gccMajorVersion != 5)
								compatError = "ESP-IDF 3.x is not compatible with this toolchain. It requires an older toolchain based on GCC 5.x that can be installed via VisualKernel Package Manager";
						}
						else if (gccMajorVersion < 8)
							compatError = "ESP-IDF 4.0 and later is not compatible with this toolchain. It requires a newer toolchain based on GCC 8.x that can be installed via VisualKernel Package Manager";

						if (compatError != null && !MessageDialogs.AskWarning(compatError + ".\nIgnore and continue?"))
							throw new OperationCanceledException();
					}

					// The clone targets "." so the folder must already exist.
					System.IO.Directory.CreateDirectory(CheckoutLocation);
					var actions = new List<TaskItem>();
					actions.Add(new TaskItem(
						"git clone <...>",
						IDFCheckoutSelector.BuildGitAction(_Context, CheckoutLocation, "clone --recursive " + checkoutTargetArg + " " + _SDKURL + " .")));


					if (CheckoutMode == IDFCheckoutMode.Commit)
					{
						// Creates a local branch named "<commit>_checkout" at the requested
						// commit, then forces the submodules to match it.
						actions.Add(new TaskItem(
							"git checkout " + Tag,
							IDFCheckoutSelector.BuildGitAction(_Context, CheckoutLocation, "checkout " + Tag + " -b " + Tag + "_checkout")));
						actions.Add(new TaskItem(
							"git submodule update",
							IDFCheckoutSelector.BuildGitAction(_Context, CheckoutLocation, "submodule update -r --checkout --force --init")));
					}

					ProcessTaskRunner.RunTasks(actions.ToArray(), "Cloning ESP-IDF", "Failed to clone ESP-IDF. Please check the git output.", true, GitProgressReporter.ReportGitProgress, null);

					// Subdirectory is stored relative to the toolchain directory, in Cygwin form
					// when the toolchain is Cygwin-based.
					InstalledCheckout = new IDFCheckoutDatabase.IDFCheckout
					{
						Version = CheckoutMode == IDFCheckoutMode.Master ? "master" : Tag,
						Subdirectory = IDFCheckoutSelector.Win32PathToRelativeCygwinPath(_Context.ToolchainDir, CheckoutLocation, _Context.IsCygwin),
						Type = _SDKType,
					};

					if (_Context.UsesStandAloneTools)
						IDFCheckoutManager.ProvideVirtualPythonEnvironment(_Context, CheckoutLocation, VisualGDBSettings.YesNoAsk.Yes, false);

					e.Cancel = false;
				}
				catch (Exception ex)
				{
					MessageDialogs.ReportUnhandled(ex, true);
				}
			}

			private void ExceptionHandler(Exception ex, ref bool cancelFormClose)
			{
				MessageDialogs.HandleException(ex);
				cancelFormClose = true;
			}

			public IDFCheckoutMode CheckoutMode { get => _CheckoutMode; set { _CheckoutMode = value; OnPropertyChanged(nameof(CheckoutMode)); } }

			public string CompatibleIDFVersions { get => _CompatibleIDFVersions; set { _CompatibleIDFVersions = value; OnPropertyChanged(nameof(CompatibleIDFVersions)); } }
			string _Tag;
			public string Tag { get => _Tag; set { _Tag = value; OnPropertyChanged(nameof(Tag)); } }
			string[] _Tags;
			public string[] Tags { get => _Tags; set { _Tags = value; OnPropertyChanged(nameof(Tags)); } }
			private string _CheckoutLocation;
			public string CheckoutLocation { get => _CheckoutLocation; set { _CheckoutLocation = value; OnPropertyChanged(nameof(CheckoutLocation)); } }
		}

		private void OKCancelBar_OKClicked(object sender, CancellableEventArgs e)
		{
			Controller.CheckoutIDF(e);
		}

		private void Hyperlink_Click(object sender, RoutedEventArgs e)
		{
			Controller.OpenReleasesPage();
		}
	}
}
