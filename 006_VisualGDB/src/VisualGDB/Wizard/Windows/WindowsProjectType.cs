namespace VisualGDB.Wizard.Windows
{
	/// <summary>
	/// The kind of project the Windows wizard makes: a new application, static or dynamic
	/// library or Python module, or an import of an existing project.
	/// </summary>
	public enum WindowsProjectType
	{
		NewApp,
		NewStaticLibrary,
		NewDynamicLibrary,
		PythonModule,
		ImportExistingProject,
	}
}
