/// <summary>
/// Named values addressed by index, where each value, name and comment can be set, plus the current
/// name.
/// </summary>
public interface IKeyValueStore
{
	string GetCurrentName();
	string[] ListNames();
	void SetValueAt(int index, string value);
	string GetValueAt(int index);
	void SetName(int index, string name);
	void SetComment(int index, string comment);
}
