using System.Runtime.InteropServices;

/// <summary>
/// The Shell's collection of the verbs of a folder item (FolderItem2.Verbs).
/// </summary>
[ComImport]
[Guid("1F8352C0-50B0-11CF-960C-0080C7F4EE85")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
public interface FolderItemVerbs
{
}
