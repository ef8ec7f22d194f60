using System.Runtime.InteropServices;

/// <summary>
/// The default interface of the shell folder view control (ShellFolderView): its automation
/// interface and its event subscriptions in one, as the control's type library names them
/// together. Its GUID is that of the automation interface, which is what the control answers
/// to when asked for its default interface.
/// </summary>
[ComImport]
[Guid("9BA05970-F6A8-11CF-A442-00A0C90A8F39")]
[CoClass(typeof(ShellFolderView))]
public interface IShellFolderViewControl : IFolderViewAutomation, EventSinkBase
{
}
