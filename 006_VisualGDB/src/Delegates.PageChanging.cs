/// <summary>
/// Handler signature for a page-changing event, taking the sender and PageChangingEventArgs.
/// </summary>
public delegate void EventCallback2(object sender, PageChangingEventArgs e);
