using System;
using System.ComponentModel;
using System.IO;
using GalleRio;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Adds a configuration named newName (on the same platform) to the project as a copy of
        /// the edited one and returns the model that edits it. The copy gets the settings as edited
        /// so far (the pending edits of the selected page included), written to a settings file of
        /// its own. writeLock is the edit context the caller holds while the project is changed.
        /// </summary>
        public ProjectPropertiesEditModel CloneAs(string newName, IProjectEditContext writeLock)
        {
            if (writeLock == null)
                throw new ArgumentNullException(nameof(writeLock));
            if (string.IsNullOrWhiteSpace(newName))
                throw new ArgumentException("The new configuration needs a name");

            IVCProject nativeProject = project.Item?.NativeProject ?? throw new Exception("The project has no configurations that can be copied");

            // Exports the pending edits of the selected page into the edited settings.
            GetCurrentSettings();

            IVCConfiguration newConfiguration;
            IMakeConfiguration newMakeConfiguration = null;
            if (project.Settings is IMakeConfiguration makeConfiguration)
            {
                newConfiguration = newMakeConfiguration = nativeProject.AddMakeConfiguration(makeConfiguration, newName);
                // The copied command lines still name the settings file of the original; the copy
                // looks for its own one.
                newMakeConfiguration.MainExecutable = "";
            }
            else
                newConfiguration = nativeProject.AddMSBuildConfiguration(newName);

            if (newConfiguration == null)
                throw new Exception("Failed to create the " + newName + " configuration");

            IProjectConfigurationView view = project.Item.GetConfiguration(new ConfigurationId(newConfiguration.Name, newConfiguration.PlatformName), true)
                ?? throw new Exception("Cannot find the new " + newConfiguration.NameIncludingPlatform + " configuration");

            var model = CreateModelForClonedConfiguration(view);
            string settingsFile = model.editContext.savedNameFallback ?? model.editContext.fileName;

            if (newMakeConfiguration != null)
            {
                newMakeConfiguration.MainExecutable = "$(ProjectDir)" + Path.GetFileName(settingsFile);
                model.editContext.isEnabled = false;
            }

            if (editContext.projectSettings != null)
            {
                // Written without making the file the original's own, then read back as the copy.
                editContext.projectSettings.SaveAsOrThrow(settingsFile, false);
                model.editContext.projectSettings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(settingsFile, view.Item.FullPath));
                model.UpdateStoredConfigurationName(model.editContext.projectSettings);
            }

            view.Save();
            return model;
        }
    }
}
