/*
 * Splits a list of compiler flags into include directories, preprocessor macros and other flags,
 * and shows each group in a read-only dialog as one entry per line.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using GalleRio.CppEngine;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class CFLAGSInspectionWindow : Window
	{
		public CFLAGSInspectionWindow(string[] allFlags)
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			DataContext = new ControllerImpl(allFlags);
		}

		public class ControllerImpl
		{
			public string IncludeDirs { get; }
			public string PreprocessorMacros { get; }
			public string OtherFlags { get; }

			public ControllerImpl(string[] allFlags)
			{
				// The parser is built with empty filters, so flags are only categorized and not
				// dropped or rewritten.
				var router = new CflagsParser(new CFLAGSFilters(new string[0], new string[0], new string[] { "" }, default(CFLAGSFilters.LanguageStandardSubstitutionRule), null));
				var categorized = router.CategorizeFlags(allFlags, false);
				IncludeDirs = string.Join("\r\n", categorized.NormalizedIncludeDirectories.ArraySelect(e => e.Path));
				PreprocessorMacros = string.Join("\r\n", categorized.NormalizedPreprocessorMacros.ArraySelect(e => e.ToString()));
				OtherFlags = string.Join("\r\n", categorized.OtherFlags.ToArray());
			}
		}
	}
}
