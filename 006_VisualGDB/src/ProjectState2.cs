/// <summary>
/// What the pages of a simple project wizard collect: where the project goes and what it is
/// called, whether it is created from a sample or imported from an existing directory, and the
/// directory of the sample it starts from.
/// </summary>
public class ProjectState2
{
	public string VSProjectDirectory;
	public string projectName;
	public string sampleDirectory;
	public ProjectSourceKind SourceMode;
	/// <summary>
	/// The directory of the imported project; null when a new project is created.
	/// </summary>
	public string ImportedProjectLocation;
}
