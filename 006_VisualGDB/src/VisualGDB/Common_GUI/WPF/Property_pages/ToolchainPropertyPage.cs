using VisualGDB.Backend.Subsystems.Build;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The NDK toolchain settings of an Android native project: the Android platform built for,
	/// the ABI IntelliSense assumes, extra ndk-build arguments, the Cygwin installation ndk-build
	/// may run under, and whether the NDK's gdbserver is copied into the package.
	/// </summary>
	internal class ToolchainPropertyPage : SimpleSettingsPageBase
	{
		readonly System.Windows.Controls.TextBox _Platform, _IntelliSenseABI, _ExtraArguments, _CygwinPath;
		readonly System.Windows.Controls.CheckBox _CopyGdbServer;

		public ToolchainPropertyPage()
		{
			_Platform = AddText("Android platform (APP_PLATFORM, e.g. android-21):");
			_IntelliSenseABI = AddText("ABI used for IntelliSense (e.g. armeabi-v7a):");
			_ExtraArguments = AddText("Additional ndk-build arguments:");
			_CygwinPath = AddText("Cygwin directory to run ndk-build under (leave empty to run it directly):");
			_CopyGdbServer = AddCheck("Copy the NDK's gdbserver into the package");
		}

		protected override void Import(VisualGDBProjectSettings2 settings)
		{
			var ndk = settings.Build as AndroidNDKSettingsBase;
			_Platform.Text = ndk?.AndroidPlatform ?? "";
			_IntelliSenseABI.Text = ndk?.IntelliSenseEABI ?? "";
			_ExtraArguments.Text = ndk?.AdditionalBuildArguments ?? "";
			_CygwinPath.Text = ndk?.CygwinPath ?? "";
			_CopyGdbServer.IsChecked = ndk?.CopyGDBServerBinaries == true;
		}

		protected override void Export(VisualGDBProjectSettings2 settings, IProjectServiceHost host)
		{
			var ndk = settings.Build as AndroidNDKSettingsBase;
			if (ndk == null)
				return;
			string previousABI = ndk.IntelliSenseEABI;
			ndk.AndroidPlatform = NullIfEmpty(_Platform);
			ndk.IntelliSenseEABI = NullIfEmpty(_IntelliSenseABI);
			ndk.AdditionalBuildArguments = NullIfEmpty(_ExtraArguments);
			ndk.CygwinPath = NullIfEmpty(_CygwinPath);
			ndk.CopyGDBServerBinaries = _CopyGdbServer.IsChecked == true;
			if (previousABI != ndk.IntelliSenseEABI)
				host.InvalidateIntelliSenseSetup();
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x1FFFFF;
			public System.Drawing.Image Icon => Properties.Resources.android_build_32;
			public string Title => "NDK toolchain";
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new ToolchainPropertyPage();
				page.TryUpdateProjectContext(newProjectContext, ctx2);
				return page;
			}
		}
	}
}
