/// <summary>
/// One value of a list shown in a list editor; Tag is free for the editor's use.
/// </summary>
public interface IListItem
{
	string Text { get; }

	object Tag { get; set; }

	void Update(string text);

	void Commit();
}
