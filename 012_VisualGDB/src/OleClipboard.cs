/*
 * Declares the OLE clipboard entry points and turns a ProjectClipboardFormat into a registered
 * Windows clipboard format ID by its name.
 */
using System.Runtime.InteropServices;
using IDataObject = Microsoft.VisualStudio.OLE.Interop.IDataObject;

/// <summary>The OLE clipboard functions.</summary>
internal static class OleClipboard
{
	[DllImport("ole32.dll")]
	public static extern int OleSetClipboard(IDataObject dataObject);

	[DllImport("ole32.dll")]
	public static extern int OleGetClipboard(out IDataObject dataObject);

	[DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
	public static extern uint RegisterClipboardFormat(string format);

	/// <summary>The clipboard format ID of a format.</summary>
	public static ushort GetFormatId(ProjectClipboardFormat format)
	{
		// RegisterClipboardFormat returns 0 on failure and otherwise an ID from 0xC000 through
		// 0xFFFF, so the ushort cast keeps every valid ID. The same name always yields the same
		// ID.
		return (ushort)RegisterClipboardFormat(GetFormatName(format));
	}

	public static string GetFormatName(ProjectClipboardFormat format)
	{
		return format == ProjectClipboardFormat.e ? "CF_VSREFPROJECTITEMS" : "CF_VISUALKERNEL_PROJECTNAME";
	}
}
