/*
 * COM dispatch interface imported by its GUID, with one method that hands it a folder view object
 * marshaled as IDispatch, so the object must support IDispatch.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[ComImport]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("9BA05970-F6A8-11CF-A442-00A0C90A8F39")]
[ComVisible(true)]
public interface IFolderViewAutomation
{
	[MethodImpl(MethodImplOptions.InternalCall)]
	[DispId(1610743808)]
	void SetFolderView([In] [MarshalAs(UnmanagedType.IDispatch)] object folderView);
}
