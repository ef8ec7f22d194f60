using System.Runtime.InteropServices;

/// <summary>
/// The events a shell folder view raises (the Shell's DShellFolderViewEvents dispatch
/// interface), implemented by the sinks that forward them to handlers.
/// </summary>
[ComImport]
[Guid("62112AA2-EBE4-11CF-A5FB-0020AFE7292D")]
[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
[TypeLibType(TypeLibTypeFlags.FHidden | TypeLibTypeFlags.FDispatchable)]
public interface DShellFolderViewEvents
{
	[DispId(200)]
	void SelectionChanged();

	[DispId(201)]
	void EnumDone();

	[DispId(202)]
	bool VerbInvoked();

	[DispId(203)]
	bool DefaultVerbInvoked();

	[DispId(204)]
	bool BeginDrag();
}
