using System;
using System.Collections.Generic;
using System.IO;
using VisualGDBExtensibility;

class QtProjectMakeFile : IUpdateableMakeFile
{
	readonly Makefile mfile;
	readonly string relativePathForGeneratedFiles;

	public QtProjectMakeFile(string makeFileFullPath, string makeFileContent, string relativePathForGeneratedFiles = null)
	{
		this.relativePathForGeneratedFiles = relativePathForGeneratedFiles;
		// The file is read from its path with null passed as the second argument; makeFileContent
		// is not used.
		mfile = new Makefile(makeFileFullPath, (string[])null);
		// Record where each Qt list variable sits; if a name appears more than once, the last line
		// wins. A variable never found keeps index -1 and is skipped by UpdateItemGroup.
		for (int i = 0; i < mfile.Lines.Count; i++)
		{
			Makefile.VariableLine variable = mfile.Lines[i] as Makefile.VariableLine;
			if (variable == null)
				continue;

			switch (variable.Name)
			{
			case "SOURCES":
				sourcesListIndex = i;
				break;
			case "HEADERS":
				headersListIndex = i;
				break;
			case "FORMS":
				formsListIndex = i;
				break;
			case "LIBS":
				linkedLibsListIndex = i;
				break;
			case "RESOURCES":
				resourcesListIndex = i;
				break;
			}
		}
	}

	//Whether this project supports project-level dependencies (ex: referencing other projects in Visual Studio)
	public bool SupportsProjectReferences { get { return false; } }
	//Whether this project supports excluded source files (for some architectures it may be impossible to use excluded files due to how build works)
	public bool SupportsExcludedSources { get { return true; } }

	//Try updating a list - returns false if no changes are required
	protected bool UpdateItemGroup(int listIndex, List<string> folders, int maxLineLen)
	{
		if (listIndex < 0 || listIndex >= mfile.Lines.Count)
			return false;

		// The index came from a VariableLine match in the constructor, so the cast is expected to
		// succeed; indexes left at -1 were rejected above.
		string[] items = (mfile.Lines[listIndex] as Makefile.VariableLine).GetValueWords();
		// Only rewrite the variable when its current words differ from the new list, so an
		// unchanged project leaves the file untouched.
		bool changesNeeded = !CollectionUtilities.SequenceEqual(items, folders);
		if (changesNeeded)
			(mfile.Lines[listIndex] as Makefile.VariableLine).SetValue(MakefileFormatter.JoinItems(folders, maxLineLen));

		return changesNeeded;
	}

	//This method is executed by VisualGDB every time it opens a project that uses this makefile format.
	//If you return true, the makefile will be updated automatically before building the project.
	//You only need to call the makefile serialization method if you return true.
	//This prevents VisualGDB from making any changes to the file unless needed.
	public bool UpdateIfNeeded(List<string> allSourceFiles, List<string> excludedSourceFiles, List<Object> explicitlyAddedReferencedProjects, List<string> allExcludedFiles)
	{
		//Handle failure
		if (mfile == null)
			return false;

		List<string> headers = new List<string>();
		List<string> sources = new List<string>();
		List<string> forms = new List<string>();
		List<string> resources = new List<string>();

		string generatedFolder = null;
		if(!string.IsNullOrEmpty(relativePathForGeneratedFiles))
			generatedFolder = relativePathForGeneratedFiles + "/";

		//Process the files, partition them by extension
		foreach (string s in allSourceFiles)
		{
			//Excluded
			if (excludedSourceFiles.Contains(s))
				continue;

			//Add to the list based on extension
			switch (Path.GetExtension(s))
			{
			case ".h":
				headers.Add(s);
				break;
			case ".ui":
				forms.Add(s);
				break;
			case ".qrc":
				resources.Add(s);
				break;
			default:
				// Files under the generated-files folder are left out of SOURCES only; generated
				// headers, forms and resources still reach their lists. The match ignores case,
				// and the trailing slash keeps "GeneratedFilesX/a.cpp" from matching
				// "GeneratedFiles".
				if(generatedFolder == null || !s.StartsWith(generatedFolder, StringComparison.InvariantCultureIgnoreCase))
					sources.Add(s);
				break;
			}
		}

		//Try updating project files
		bool hadChanges = false;
		RegistryStore settings = new RegistryStore("Settings");
		// Defaults to 0 when the setting is absent; the value is passed unchanged to the list
		// formatter.
		int maxLineLen = settings.GetIntValue("MaxMakefileItemsPerLine", 0);
		// Use |= rather than || so every list is updated even after an earlier one changed.
		hadChanges |= UpdateItemGroup(headersListIndex, headers, maxLineLen);
		hadChanges |= UpdateItemGroup(sourcesListIndex, sources, maxLineLen);
		hadChanges |= UpdateItemGroup(formsListIndex, forms, maxLineLen);
		hadChanges |= UpdateItemGroup(resourcesListIndex, resources, maxLineLen);

		if (!hadChanges)
			return false;

		//Save file if changes were made
		if (DiagnosticLineReceived != null)
			DiagnosticLineReceived("Updating " + mfile.FilePath);

		mfile.Save();
		return true;
	}

	/// <summary>
	/// -1 marks a variable missing from the file; LIBS is located but never rewritten.
	/// </summary>
	readonly int sourcesListIndex = -1, headersListIndex = -1, formsListIndex = -1, linkedLibsListIndex = -1, resourcesListIndex = -1;

	//This method will be called by VisualGDB to check if given file with a certain extension should be included into the project.
	//The actual partitioning of extensions will be done in UpdateIfNeeded().
	public bool IsSourceExtension(string ext)
	{
		// Accepts a bare extension or a full file name; comparison is case-insensitive here,
		// unlike the case-sensitive partitioning in UpdateIfNeeded.
		string lowerCaseExt = Path.GetExtension(ext).ToLower();
		return lowerCaseExt == ".c" || lowerCaseExt == ".cpp" || lowerCaseExt == ".cxx" || lowerCaseExt == ".s" || lowerCaseExt == ".h" || lowerCaseExt == ".ui" || lowerCaseExt == ".qrc";
	}

	public bool ShouldTryOtherUpdaters { get { return false; } }

	public Object ExtractLibFromReferencedProject(string referencedProject, string referencingFileName)
	{
		return null;
	}

	//This should be set to a delegate that will be called whenever the code wants to output a diagnostic line to the VisualGDB build log
	public event BasicLineHandler DiagnosticLineReceived;

	//This method will dispose the makefile - it is called by VisualGDB when the makefile is no longer needed
	public void Dispose()
	{
	}

    public class QtMakeFileUpdater : IMakeFileUpdater
    {
		readonly string relativePathForGeneratedFiles;

        public string MakeFileName { get { return null; } }

		readonly string projectName = "";

        /// <summary>
        /// A null or empty helperProjectFile leaves projectName empty rather than null.
        /// </summary>
        public QtMakeFileUpdater(string helperProjectFile, string relativePathForGeneratedFiles = "GeneratedFiles")
        {
			if(!string.IsNullOrEmpty(helperProjectFile))
				projectName = Path.GetFileNameWithoutExtension(helperProjectFile);
			this.relativePathForGeneratedFiles = relativePathForGeneratedFiles;
        }

        public IUpdateableMakeFile BeginUpdating(string relativeMakeFile, string makeFileFullPath, string makeFileContent)
        {
            return new QtProjectMakeFile(makeFileFullPath, makeFileContent, relativePathForGeneratedFiles);
        }

        public bool IsSupportedMakeFile(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

			// Only the .pro file named after the helper project matches; with no helper project
			// the name is built from an empty string.
			return Path.GetExtension(fileName) == ".pro" && Path.GetFileName(fileName) == QMakeBuildSubsystem2.AppendProExtension(projectName);
        }

        public bool PerformsPathSubstitution { get { return false; } }
        public string PerformPathSubstitution(string pathToSubstitute) { return null; }
        public string TryFindMakefileForReferencedProject(Object explicitlyAddedReference) { return null; }
    }
}
