using BSPEngine;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	partial class CMakeBuildPropertyPage
	{
		public partial class ControllerImpl
		{
			/// <summary>The known GCC flags the flag editor offers (the bundled GCC flag list); null when it cannot be read.</summary>
			PropertyList ProvideGCCPropertyList() => KnownFiles.GccFlags.TryLoad();
		}
	}
}
