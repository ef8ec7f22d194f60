/// <summary>
/// The view states of the data items of one tracing session (which nodes are open, which viewer
/// each uses), shared by the data item trees built in that session.
/// </summary>
public class ViewStateStore
{
}
