/// <summary>
/// An output pane of the host: lines are written to it and Activate brings it to the front.
/// </summary>
public interface IOutputPane
{
	void WriteLine(string text);
	void Activate();
}
