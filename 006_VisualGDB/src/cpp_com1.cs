/*
 * Receives shell folder view events through DShellFolderViewEvents and forwards each to a delegate
 * field that callers assign after construction. Events with no handler assigned do nothing, and
 * the bool-returning ones report false.
 */
using System.Runtime.InteropServices;

#region SinkEntry

/// <summary>
/// ClassInterfaceType.None exposes only the implemented event interface to COM, with no generated
/// class interface.
/// </summary>
[ComVisible(true), ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FHidden)]
public /* ref class */ sealed class SinkEntry : DShellFolderViewEvents
{

	public EnumDoneHandler EnumDoneHandler;
	public ConfirmHandler VerbInvokedHandler;
	public ConditionCheck DefaultVerbHandler;
	public BeginDragHandler BeginDragHandler;
	public void SelectionChanged()
	{
		if (SelectionChangedHandler != null)
		{
			SelectionChangedHandler();
			return;
		}
	}

	public void EnumDone()
	{
		if (EnumDoneHandler != null)
		{
			EnumDoneHandler();
			return;
		}
	}

	/// <summary>
	/// The &amp;&amp; short-circuits, so an unassigned handler yields false without a call.
	/// </summary>
	public bool VerbInvoked()
	{
		return VerbInvokedHandler != null && VerbInvokedHandler();
	}

	public bool DefaultVerbInvoked()
	{
		return DefaultVerbHandler != null && (DefaultVerbHandler());
	}

	public bool BeginDrag()
	{
		return BeginDragHandler != null && BeginDragHandler();
	}

	internal SinkEntry()
	{
	
		Flags=0;
		SelectionChangedHandler=null;
		EnumDoneHandler=null;
		VerbInvokedHandler=null;
		DefaultVerbHandler=null;
		BeginDragHandler=null;
	}

	public int Flags;
	public SelectionChangedHandler SelectionChangedHandler;

}
#endregion
