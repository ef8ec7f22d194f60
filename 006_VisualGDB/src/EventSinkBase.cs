/// <summary>
/// Subscription to the events of a shell folder view: each handler is attached with its add
/// method and detached with the matching remove method (the COM event provider advises one sink
/// per handler on the view's connection point).
/// </summary>
public interface EventSinkBase
{
	void add_SelectionChanged(SelectionChangedHandler handler);
	void remove_SelectionChanged(SelectionChangedHandler handler);
	void add_EnumDone(EnumDoneHandler handler);
	void remove_EnumDone(EnumDoneHandler handler);
	void add_VerbInvoked(ConfirmHandler handler);
	void remove_VerbInvoked(ConfirmHandler handler);
	void add_DefaultVerbInvoked(ConditionCheck handler);
	void remove_DefaultVerbInvoked(ConditionCheck handler);
	void add_BeginDrag(BeginDragHandler handler);
	void remove_BeginDrag(BeginDragHandler handler);
}
