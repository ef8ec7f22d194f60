/*
 * A WPF user control whose dependency properties hold the stack verifier, real-time watch,
 * instrumented-function and RTOS feature settings, along with error texts for each section. The
 * control passes edits and fix requests back out as events. SettingsChanged is raised by text
 * edits, and also when InstrumentedFunctionSettings is replaced, but in that case only once the
 * control is loaded. FixStackUsage and FixRelocations forward button and child-control requests
 * unchanged. AddressToStringConverter formats and parses hexadecimal addresses for bindings.
 * RTOSFeatureList turns an RTOS profile's analysis features into rows that can be switched on and
 * off, with saved choices taking precedence over defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using LanlaLix.Logic;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings
{
	public partial class DynamicAnalysisSettingsPage : System.Windows.Controls.UserControl
	{
		public DynamicAnalysisSettingsPage()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty StackVerifierSettingsProperty = DependencyProperty.Register("StackVerifierSettings", typeof(LanlaLix.Logic.StackVerifierSettings), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));

		public StackVerifierSettings StackVerifierSettings
		{
			get
			{
				return (StackVerifierSettings)this.GetValue(StackVerifierSettingsProperty);
			}
			set
			{
				this.SetValue(StackVerifierSettingsProperty, value);
			}
		}
		public static readonly DependencyProperty RealTimeWatchSettingsProperty = DependencyProperty.Register("RealTimeWatchSettings", typeof(LanlaLix.Logic.RealTimeWatchSettings), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));

		public RealTimeWatchSettings RealTimeWatchSettings
		{
			get
			{
				return (RealTimeWatchSettings)this.GetValue(RealTimeWatchSettingsProperty);
			}
			set
			{
				this.SetValue(RealTimeWatchSettingsProperty, value);
			}
		}

		public event RoutedEventHandler SettingsChanged;

		/// <summary>
		/// Values assigned before the control is loaded, such as those set while the host imports
		/// saved settings, do not raise SettingsChanged, so filling the page is not reported as a
		/// user edit.
		/// </summary>
		private void OnSettingsChanged(object sender, RoutedEventArgs e)
		{
			if (this.IsLoaded)
				SettingsChanged?.Invoke(this, e);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only a replacement of InstrumentedFunctionSettings counts as a change here;
			// assigning any other dependency property raises no event.
			if (e.Property == InstrumentedFunctionSettingsProperty)
				OnSettingsChanged(this, new RoutedEventArgs());
		}

		public static readonly DependencyProperty RTOSAnalysisFeaturesProperty = DependencyProperty.Register("RTOSAnalysisFeatures", typeof(RTOSFeatureList), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));

		public RTOSFeatureList RTOSAnalysisFeatures
		{
			get
			{
				return (RTOSFeatureList)this.GetValue(RTOSAnalysisFeaturesProperty);
			}
			set
			{
				this.SetValue(RTOSAnalysisFeaturesProperty, value);
			}
		}
		/// <summary>
		/// Defaults to false, so a page whose stack-file search fails or never runs does not report
		/// the files as missing.
		/// </summary>
		public static readonly DependencyProperty StackReportFilesMissingProperty = DependencyProperty.Register("StackReportFilesMissing", typeof(bool), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(false));

		public bool StackReportFilesMissing
		{
			get
			{
				return (bool)this.GetValue(StackReportFilesMissingProperty);
			}
			set
			{
				this.SetValue(StackReportFilesMissingProperty, value);
			}
		}
		public static readonly DependencyProperty InstrumentedFunctionSettingsProperty = DependencyProperty.Register("InstrumentedFunctionSettings", typeof(LanlaLix.Logic.InstrumentedFunctionSettings), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));

		public InstrumentedFunctionSettings InstrumentedFunctionSettings
		{
			get
			{
				return (InstrumentedFunctionSettings)this.GetValue(InstrumentedFunctionSettingsProperty);
			}
			set
			{
				this.SetValue(InstrumentedFunctionSettingsProperty, value);
			}
		}
		public static readonly DependencyProperty ELFFileProperty = DependencyProperty.Register("ELFFile", typeof(string), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));
		/// <summary>
		/// Null means no instrumentation problem; a non-null value carries both the message and the
		/// action that fixes it.
		/// </summary>
		public static readonly DependencyProperty InstrumentationErrorProperty = DependencyProperty.Register("InstrumentationError", typeof(VisualGDB.Common_GUI.WPF.GUIFixableError), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));

		public string ELFFile
		{
			get
			{
				return (string)this.GetValue(ELFFileProperty);
			}
			set
			{
				this.SetValue(ELFFileProperty, value);
			}
		}

		public VisualGDB.Common_GUI.WPF.GUIFixableError InstrumentationError
		{
			get
			{
				return (VisualGDB.Common_GUI.WPF.GUIFixableError)this.GetValue(InstrumentationErrorProperty);
			}
			set
			{
				this.SetValue(InstrumentationErrorProperty, value);
			}
		}
		public static readonly DependencyProperty MissingRTOSErrorProperty = DependencyProperty.Register("MissingRTOSError", typeof(string), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));

		public string MissingRTOSError
		{
			get
			{
				return (string)this.GetValue(MissingRTOSErrorProperty);
			}
			set
			{
				this.SetValue(MissingRTOSErrorProperty, value);
			}
		}

		public event RoutedEventHandler FixStackUsage;

		/// <summary>
		/// Unlike OnSettingsChanged, this handler has no IsLoaded check, and it passes the text box
		/// as sender instead of this page.
		/// </summary>
		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			SettingsChanged?.Invoke(sender, e);
		}

		private void FixStackUsage_Click(object sender, RoutedEventArgs e)
		{
			FixStackUsage?.Invoke(this, e);
		}

		public static readonly DependencyProperty RealTimeAnalysisErrorProperty = DependencyProperty.Register("RealTimeAnalysisError", typeof(string), typeof(DynamicAnalysisSettingsPage), new PropertyMetadata(null));

		public string RealTimeAnalysisError
		{
			get
			{
				return (string)this.GetValue(RealTimeAnalysisErrorProperty);
			}
			set
			{
				this.SetValue(RealTimeAnalysisErrorProperty, value);
			}
		}

		public event EventHandler FixRelocations;

		private void InstrumentationSettingsControl_FixRelocations(object sender, EventArgs e)
		{
			FixRelocations?.Invoke(sender, e);
		}
	}

	public class AddressToStringConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Pads to at least eight lowercase hex digits after the prefix; for example, 4096
			// becomes "0x00001000".
			return string.Format("0x{0:x8}", value);
		}

		/// <summary>
		/// Text with a lowercase "0x" prefix is parsed as hex and anything else as decimal, so
		/// "0x1000" and "4096" both give 4096. Any parse failure, including null or empty text,
		/// yields 0 instead of an exception.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			try
			{
				string v = value?.ToString() ?? "";
				if (v.StartsWith("0x"))
					return UInt64.Parse(v.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
				else
					return UInt64.Parse(v);
			}
			catch
			{
				return 0;
			}
		}
	}

	/// <summary>
	/// One bindable row per RTOS analysis feature; ID is carried back into
	/// RTOSFeatureSetting.FeatureID when the host exports the settings.
	/// </summary>
	public class RTOSFeatureWrapper
	{
		public string Name { get; set; }
		public bool IsEnabled { get; set; }
		public string ID;
	}

	public class RTOSFeatureList
	{
		public string RTOSName { get; set; }
		public RTOSFeatureWrapper[] Features { get; set; }

		public RTOSFeatureList(EmbeddedRTOSProfile profile, Dictionary<string, bool> configuration)
		{
			RTOSName = profile.Name;
			// When the profile has no AnalysisFeatures, Features stays null rather than becoming
			// an empty array.
			Features = profile.AnalysisFeatures?.Select(f => new RTOSFeatureWrapper() { Name = f.UserFriendlyName, ID = f.ID, IsEnabled = IsFeatureEnabled(f, configuration) }).ToArray();
		}

		/// <summary>
		/// A saved entry always wins, even when it is false. For example, a saved {"x": false} for
		/// a feature with EnabledByDefault true gives false. A null dictionary or a missing key
		/// falls back to EnabledByDefault.
		/// </summary>
		private static bool IsFeatureEnabled(AnalysisFeature feature, Dictionary<string, bool> configuration)
		{
			bool ret = false;
			if (configuration?.TryGetValue(feature.ID, out ret) == true)
				return ret;
			return feature.EnabledByDefault;
		}
	}
}
