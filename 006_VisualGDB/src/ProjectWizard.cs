/*
 * Runs a project wizard. It checks that the edition enables the feature, then lets the subclass
 * fill a fresh _State through ConfirmSettings. It then writes the settings from
 * CreateProjectSettings as a .vgdbproj file in the chosen directory, passes that path to the
 * collector and opens a sample source file.
 */
using System;
using System.Linq;
using System.IO;
using GalleRio;
using VisualGDB;

public abstract class ProjectWizard<_State> : ProjectWizardBase where _State : ProjectState2, new()
{
    protected abstract VisualGDBProjectSettings2 CreateProjectSettings(_State state, string projectDirectory);
    /// <summary>
    /// Only true continues; false or null cancels by throwing OperationCanceledException.
    /// </summary>
    protected abstract bool? ConfirmSettings(_State state);

	public override IVCProject DoRunWizardOrThrowException(IProjectService collector, string projectDirectoryToBeCreated, string projectName)
	{
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Reader, false))
		{
             MessageDialogs.ShowError("Your edition of VisualKernel does not support embedded projects.");
			throw new OperationCanceledException();
		}

		_State state = new _State();
		state.VSProjectDirectory = projectDirectoryToBeCreated;
		state.projectName = projectName;
		if (ConfirmSettings(state) != true)
            throw new OperationCanceledException();

        // The confirm step may change the directory; null keeps the one passed in.
        if (state.VSProjectDirectory != null)
            projectDirectoryToBeCreated = state.VSProjectDirectory;
        Directory.CreateDirectory(projectDirectoryToBeCreated);
		string projectPath = projectDirectoryToBeCreated + "\\" + projectName + ".vgdbproj";
        VisualGDBProjectSettings2 settings = CreateProjectSettings(state, projectDirectoryToBeCreated);

		settings.SaveAsOrThrow(projectPath, true);
		collector.Find(projectPath);

        // Open the first source file
        try
        {
            // A .cpp file is preferred, then a .c file. Any failure here, such as a missing sample
            // directory, is ignored because the project is already saved.
            var sourceFile = Directory.GetFiles(state.sampleDirectory, "*.cpp").FirstOrDefault();
            if (sourceFile == null)
                sourceFile = Directory.GetFiles(state.sampleDirectory, "*.c").FirstOrDefault();
            if (sourceFile != null)
                HostHelpers.AppServices.ProjectRegistry.OpenFile(sourceFile, -1, -1, ExportFlags.Default);
        }
        catch { }

		// Null is returned after a successful run as well.
		return null;
	}
}
