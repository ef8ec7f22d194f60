namespace VisualGDBExtensibility
{
	/// <summary>
	/// Finds and opens the make files of one kind (a build system) for updating.
	/// </summary>
	public interface IMakeFileUpdater
	{
		/// <summary>
		/// The make file name this build system uses; null when it has no fixed name.
		/// </summary>
		string MakeFileName { get; }

		bool IsSupportedMakeFile(string fileName);
		IUpdateableMakeFile BeginUpdating(string relativeMakeFile, string makeFileFullPath, string makeFileContent);

		/// <summary>
		/// True when paths written into the make file go through PerformPathSubstitution.
		/// </summary>
		bool PerformsPathSubstitution { get; }
		string PerformPathSubstitution(string pathToSubstitute);
		string TryFindMakefileForReferencedProject(object explicitlyAddedReference);
	}
}
