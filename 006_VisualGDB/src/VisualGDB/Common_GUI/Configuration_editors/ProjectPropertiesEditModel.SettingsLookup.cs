/*
 * Finds the settings file for a project configuration and returns it in an EditContext, either
 * loaded from disk or newly created. Android projects take their own path: an existing settings
 * file has its document frame closed and is then loaded, and otherwise settings are built from the
 * project file. Make-based configurations may name a .vkrnlsettings file as their main executable.
 * Other configurations read it from the VisualGDBSettingsFile macro. If none of these yields a
 * path, the default name derived from the project path is used.
 */
using MeldeTia.Tools;
using System;
using System.ComponentModel;
using System.IO;
using GalleRio;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        protected virtual EditContext LookupSettingsFile(IProjectConfigurationView configuration)
        {
            var vcConfiguration = configuration?.Settings;
            var solutionDir = Path.GetDirectoryName(configuration.Item.FullPath);

            EditContext result = default(EditContext);
            // Default name is the project file name without extension, a dash, and the target
            // component, in the project's directory; for C:\p\App.vcxproj with component Debug
            // this gives C:\p\App-Debug.vkrnlsettings.
            result.fileName = Path.Combine(Path.GetDirectoryName(configuration.Item.FullPath), Path.GetFileNameWithoutExtension(configuration.Item.FullPath) + "-" + configuration.Project.SimpleTargetFilenameComponent + ".vkrnlsettings");

            if (configuration.Item.FullPath.EndsWith(".androidproj", StringComparison.InvariantCultureIgnoreCase) || configuration.Project.TargetFriendlyName == "Android")
            {
                ProjectSettingsFileInfo settingsInfo = configuration.Item.GetSettingsFile(null);
                if (!string.IsNullOrEmpty(settingsInfo.SettingsFile))
                    result.savedNameFallback = settingsInfo.SettingsFile;

                if (settingsInfo.SettingsFileExists)
                {
                    // If the open frame for the settings file cannot be closed, the whole lookup
                    // is aborted by throwing, and nothing is loaded.
                    if (HostHelpers.AppServices.ProjectRegistry.CloseDocumentFrame(settingsInfo.SettingsFile, null) == CloseDocumentResult.Failed)
                        throw new OperationCanceledException();
                    result.projectSettings = SettingsSerializers.LoadProjectSettings(settingsInfo);
                }
                else
                {
                    var options = new GDBSessionLaunchOptions();
                    options.ExternalAndroidProjectFile = configuration.Item.FullPath;
                    result.projectSettings = DebugSession.CreateAndroidSettings(options);
                }
                return result;
            }

            string rawSettingsFile;
            var makeConfiguration = vcConfiguration as IMakeConfiguration;
            if (makeConfiguration != null)
            {
                rawSettingsFile = vcConfiguration.ExpandMacros(makeConfiguration.MainExecutable);
                // A main executable counts as a settings file only if it ends in .vkrnlsettings; a
                // relative path is resolved against the directory of the item's path.
                if (rawSettingsFile != null && rawSettingsFile.EndsWith(".vkrnlsettings", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!Path.IsPathRooted(rawSettingsFile))
                        rawSettingsFile = Path.Combine(solutionDir, rawSettingsFile);
                }
                else
                    rawSettingsFile = null;

                result.isSaved = !CheckMakeConfiguration(makeConfiguration);
                result.isEnabled = DataExtensions.IsNullOrEmpty(rawSettingsFile);
                if (!string.IsNullOrEmpty(rawSettingsFile))
                    result.fileName = rawSettingsFile;
            }
            else
            {
                rawSettingsFile = vcConfiguration.ExpandMacros("$(VisualGDBSettingsFile)");
                if (!string.IsNullOrEmpty(rawSettingsFile) && !Path.IsPathRooted(rawSettingsFile))
                    rawSettingsFile = Path.Combine(solutionDir, rawSettingsFile);

                // A non-empty macro value returns here even when the file is missing, giving
                // default settings; fileName keeps the derived name and savedNameFallback holds
                // the macro path.
                if (!string.IsNullOrEmpty(rawSettingsFile))
                {
                    result.savedNameFallback = rawSettingsFile;
                    if (File.Exists(rawSettingsFile))
                        result.projectSettings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(rawSettingsFile, configuration.Item.FullPath));
                    else
                        result.projectSettings = SettingsSerializers.CreateDefaultSettings();
                    return result;
                }
            }

            // Only make configurations and non-make ones with an empty macro reach this line, and
            // none of them sets savedNameFallback, so fileName is the path that gets checked.
            var settingsFile = result.savedNameFallback ?? result.fileName;
            if (File.Exists(settingsFile))
                result.projectSettings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(settingsFile, configuration.Item.FullPath));
            else
                result.projectSettings = SettingsSerializers.CreateDefaultSettings();
            return result;
        }
    }
}
