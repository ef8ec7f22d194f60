/*
 * Registers a factory whose pane is a ProjectSettingsPane built from the given service provider
 * and the package.
 */
using System.Runtime.InteropServices;
using VisualGDB.VSPackage;

[Guid("E949041B-CB73-4C22-B616-277F2D0A414B")]
internal class SimpleWindowPaneFactory : EditorFactoryBase
{
	public SimpleWindowPaneFactory(VisualGDBPackageCommon package) : base(package)
	{

	}

	protected override Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider sp)
	{
		return new ProjectSettingsPane(sp, package);
	}

}
