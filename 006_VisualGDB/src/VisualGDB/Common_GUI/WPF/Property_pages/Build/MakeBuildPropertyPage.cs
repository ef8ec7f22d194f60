using System.IO;
using VisualGDB.Backend.Subsystems.Build.Make;
using ZalmeZa.Commands;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The page of the GNU Make build mode: the makefile (relative to the source directory), the
	/// configuration name make is given, extra arguments for make and the make program itself.
	/// </summary>
	internal class MakeBuildPropertyPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.TextBox _MakeFile, _ConfigurationName, _ExtraArguments, _MakeCommand;

		public MakeBuildPropertyPage()
		{
			_MakeFile = AddText("Makefile (relative to the source directory):");
			_ConfigurationName = AddText("Configuration name passed to make (CONFIG=...):");
			_ExtraArguments = AddText("Additional arguments for make:");
			_MakeCommand = AddText("Make program (leave empty for the default):");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var make = settings.Build as MakeBuildSubsystemSettings;
			_MakeFile.Text = make?.MakeFilePathRelativeToSourceDir ?? "Makefile";
			_ConfigurationName.Text = make?.MakeConfigurationName ?? "";
			_ExtraArguments.Text = make?.AdditionalMakeArguments ?? "";
			_MakeCommand.Text = make?.MakeCommandTemplate?.Command ?? "";
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var make = settings.Build as MakeBuildSubsystemSettings;
			if (make == null)
				return;
			make.MakeFilePathRelativeToSourceDir = NullIfEmpty(_MakeFile) ?? "Makefile";
			make.MakeConfigurationName = NullIfEmpty(_ConfigurationName);
			make.AdditionalMakeArguments = NullIfEmpty(_ExtraArguments);
			string command = NullIfEmpty(_MakeCommand);
			if (command == null)
				make.MakeCommandTemplate = null;
			else
			{
				if (make.MakeCommandTemplate == null)
					make.MakeCommandTemplate = new CommandLineAction();
				make.MakeCommandTemplate.Command = command;
			}
		}

		/// <summary>The helpers of the makefile pages.</summary>
		internal static class ControllerImpl
		{
			/// <summary>
			/// Turns a library file picked in a list ("libfoo.a", "path/libfoo.so") into the name
			/// the linker takes with -l ("foo"); other names stay as they are.
			/// </summary>
			public static void CleanLibraryName(ref string file)
			{
				if (string.IsNullOrEmpty(file))
					return;
				string name = Path.GetFileName(file.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar));
				string extension = Path.GetExtension(name);
				if (name.StartsWith("lib") && (extension == ".a" || extension == ".so"))
					file = Path.GetFileNameWithoutExtension(name).Substring(3);
			}
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x200000;
			public System.Drawing.Image Icon => Properties.Resources.basic_build_32;
			public string Title => "Makefile settings";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new MakeBuildPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
