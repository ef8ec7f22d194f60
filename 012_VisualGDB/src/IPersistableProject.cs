/// <summary>A project whose file the hierarchy loads and saves.</summary>
public interface IPersistableProject
{
	bool HasUnsavedChanges();

	void Load(string path);

	/// <summary>Saves the project, to another file when path is given; remember makes that file the project's file.</summary>
	void Save(string path, bool remember);
}
