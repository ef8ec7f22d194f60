using System;
using System.Windows.Forms;

/// <summary>
/// What the project hierarchy reads of a kernel module project beyond ProjectBase: its GUID, its
/// icons and its designer, which the project keeps under its own names.
/// </summary>
partial class KernelProject
{
	public override Guid GetProjectGuid() => ProjectGuid;

	public override ImageList GetImageList() => ProjectImageList;

	public override Type GetPropertyPageType() => ContextType;
}
