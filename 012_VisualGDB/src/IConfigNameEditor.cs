/// <summary>A configuration manager that can add and remove configurations by name.</summary>
public interface IConfigNameEditor
{
	/// <summary>Adds a configuration, as a copy of cloneFrom when that is given.</summary>
	void g(string name, string cloneFrom);

	/// <summary>Removes the configurations of the name.</summary>
	void d(string name);
}
