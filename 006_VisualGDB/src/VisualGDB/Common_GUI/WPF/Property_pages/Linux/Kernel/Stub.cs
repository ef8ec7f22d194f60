/*
 * Offers a "Kernel build settings" property page: each CreatePropertyPage call makes a new page,
 * passes the two context arguments to its controller, and returns that controller.
 */
using System.Xml.XPath;
using System.Drawing;
using Dravidor;
using Microsoft.Win32;
using VisualGDBExtensibility;
using VisualGDB;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
	internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
	{
		public int SortOrder => 0x200000;
		public Image Icon => Properties.Resources.basic_build_32;
		public string Title => "Kernel build settings";

		public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
		{
			var probe = new CustomLinuxKernelBuildSettingsPage();
			// The context is handed over before the controller is returned to the caller.
			probe.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
			return probe.Controller;
		}
	}
}
