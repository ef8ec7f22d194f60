/*
 * Backs a properties editor that lists a project's configurations and keeps one
 * ProjectPropertiesEditModel for the selected one. The constructor fills the list and selects the
 * entry matching project.Kind, or else the first entry. Switching configurations asks whether to
 * save unsaved edits, and cancelling aborts by exception. Adding and deleting configurations take
 * the project's edit context as a write lock while changing settings, then refresh the list and
 * re-select. Only one model is alive at a time; replacing it disposes the old one.
 */
using GalleRio;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.IO;

namespace VisualGDB.Common_GUI.Configuration_editors
{
  internal class MultipleProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
  {
    readonly ObservableCollection<ConfigurationItem> m_Configurations = new ObservableCollection<ConfigurationItem>();
    public string VariablesHint => "View VisualKernel project variables for this configuration";

    public readonly IProjectConfiguration project;
    string m_ProjectFileName;
    protected readonly IWindowCloseRequest editContext;
    ProjectPropertiesEditModel m_ActiveConfigurationModel;

    public ProjectPropertiesEditModel ActiveConfigurationModel
    {
      get { return m_ActiveConfigurationModel; }
      private set
      {
        if (m_ActiveConfigurationModel != value)
        {
          // The previous model is disposed here, so callers must not keep using a model after
          // replacing it.
          m_ActiveConfigurationModel?.Dispose();
          m_ActiveConfigurationModel = value;
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveConfiguration"));
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveConfigurationModel"));
        }
      }
    }

    public ObservableCollection<ConfigurationItem> Configurations => m_Configurations;
    ConfigurationItem m_ConfigurationListEntry;
    public ConfigurationItem ActiveConfiguration
    {
      get { return m_ConfigurationListEntry; }
      set
      {
        if (value == null || value == m_ConfigurationListEntry)
          return;

        // Yes commits before switching. No drops the edits, because the new model replaces the old
        // one and the old one is disposed. Cancel throws before the field changes, so the
        // selection stays as it was.
        if (ActiveConfigurationModel?.Unsaved ?? false)
        {
          switch (MessageDialogs.AskYesNoCancel("The configuration settings have been changed. Do you want to save them?"))
          {
            case DialogResult.Yes:
              ActiveConfigurationModel.CommitChanges(true, null, null, null);
              break;
            case DialogResult.No:
              break;
            default:
              throw new OperationCanceledException();
          }
        }

        m_ConfigurationListEntry = value;
        ActiveConfigurationModel = CreateConfigurationModel(m_ConfigurationListEntry.Configuration);
      }
    }

    public string ShortProjectName => project.DisplayName;

    public event PropertyChangedEventHandler PropertyChanged;

    public MultipleProjectPropertiesEditModel(IProjectConfiguration project, IWindowCloseRequest relatedActions)
    {
      this.project = project;
      this.editContext = relatedActions;
      m_ProjectFileName = project.OutputPath;
      RefreshConfigurations(false);
    }

    protected virtual ConfigurationItem DoPopulateConfigurationList()
    {
      IProjectConfigurationView[] configurations = project.ConfigurationList;
      // For example, Debug|Win32 plus Debug|x64 gives two distinct platforms, so each entry's
      // label includes its platform.
      bool needPlatformInUI = configurations.Select(x => x.Project.PlatformName).Distinct().Count() > 1;

      var activeConfigurationName = project.Kind;

      ConfigurationItem activeConfigurationListEntry = null;
      Configurations.Clear();
      foreach (var cfg in project.ConfigurationList)
      {
        var newCfg = new ConfigurationItem(cfg, needPlatformInUI);
        Configurations.Add(newCfg);
        // The returned entry is the last one matching project.Kind, or null if none matches.
        if (ConfigurationId.Compare(cfg.Project, activeConfigurationName))
          activeConfigurationListEntry = newCfg;
      }

      return activeConfigurationListEntry;
    }

    protected void RefreshConfigurations(bool quiet = false)
    {
      var configurationListEntry = DoPopulateConfigurationList();
      // With quiet set, the list is rebuilt but the selection and model are left alone;
      // AddConfiguration relies on this so it can set its own entry.
      if (!quiet)
        ActiveConfiguration = configurationListEntry ?? Configurations.FirstOrDefault();
    }

    public void DeleteConfiguration()
    {
      var currentConfiguration = ActiveConfiguration;
      // At least one configuration must remain, so deletion needs a selection and two or more
      // entries.
      if (currentConfiguration == null || Configurations.Count < 2)
        throw new Exception("Cannot delete the last configuration");

      if (!MessageDialogs.AskYesNo("Are you sure to permanently delete the current configuration?"))
        return;

      var removedConfigName = ActiveConfiguration.Configuration.Project;
      using (var writeLock = project.GetEditContext(null))
      {
        var intellisenseSettingsName = Path.Combine(Path.GetDirectoryName(m_ProjectFileName), BuildProjectContext.GetIntelliSenseSettingsFileName(currentConfiguration.Configuration.Project.Name));
        ProcessKiller.RenameToBackup(intellisenseSettingsName);

        // After the backup rename, a file that still exists gets a delete loop. Retry tries again,
        // Abort cancels the whole deletion, and Ignore gives up on the file. When ShowDiagnostics
        // is on, it gives up without prompting.
        if (File.Exists(intellisenseSettingsName))
        {
          for (; ; )
          {
            try
            {
              File.Delete(intellisenseSettingsName);
              break;
            }
            catch (Exception ex)
            {
              if (HostHelpers.AppServices.ShowDiagnostics)
                break;

              switch (MessageDialogs.ShowException("Failed to delete IntelliSense settings file: {0}", ex, MessageBoxButtons.AbortRetryIgnore))
              {
                case DialogResult.Abort:
                  throw new OperationCanceledException();
                case DialogResult.Retry:
                  continue;
                case DialogResult.Ignore:
                  break;
              }
            }
            break;
          }
        }


        var oldModel = ActiveConfigurationModel.GetCurrentSettings();
        // The current settings must be covered by this write lock before the configuration is
        // removed and saved.
        oldModel.VerifyLockIsActive(writeLock);
        currentConfiguration.Configuration.Settings.Remove();
        currentConfiguration.Configuration.Save();
        Configurations.Remove(currentConfiguration);
      }

      if (HostHelpers.AppServices.Major2 >= 15)
        project.Unload();

      // Clearing the model first disposes the deleted configuration's model. The setter below then
      // sees no unsaved changes and does not prompt. The stale selection differs from
      // Configurations[0], so the switch goes ahead.
      ActiveConfigurationModel = null;
      ActiveConfiguration = Configurations[0];

      // The solution configuration is looked up by the removed configuration's name with a null
      // platform.
      var solutionCfg = HostHelpers.AppServices.ProjectRegistry.ProjectCollection.FindConfiguration(new ConfigurationId(removedConfigName.Name, null));
      if (solutionCfg != null && MessageDialogs.AskYesNo("Do you also want to delete the corresponding solution configuration?"))
        solutionCfg.Refresh();
    }

    public virtual bool ManageConfigurations()
    {
      throw new NotSupportedException();
    }

    public static bool CopyConfigurationSettings(IVCProject project, IMakeConfiguration config)
    {
      // The result is true if at least one configuration with the same name but a different
      // platform got the build commands, paths and definitions copied. For example, Debug|ARM
      // settings go to Debug|x86.
      bool needsReinjection = false;
      foreach (var cfg in project.Configurations)
      {
        if (cfg.Name == config.Name && cfg.NameIncludingPlatform != config.NameIncludingPlatform)
        {
          var additionalCfg = cfg.ConvertToMakefileConfiguration();
          additionalCfg.BuildCommand = config.BuildCommand;
          additionalCfg.CleanCommand = config.CleanCommand;
          additionalCfg.MainExecutable = config.MainExecutable;
          additionalCfg.RebuildCommandLine = config.RebuildCommandLine;
          additionalCfg.IncludePaths = config.IncludePaths;
          additionalCfg.ForcedIncludes = config.ForcedIncludes;
          additionalCfg.PreprocessorDefinitions = config.PreprocessorDefinitions;
          needsReinjection = true;
        }
      }

      return needsReinjection;
    }

    protected virtual ProjectPropertiesEditModel CreateConfigurationModel(IProjectConfigurationView cfg)
    {
      return new ProjectPropertiesEditModel(cfg, true, this.editContext, null, null);
    }

    public void AddConfiguration()
    {
      var activeConfigurationModel = this.ActiveConfigurationModel;

      var activeCfg = this.ActiveConfiguration;
      if (activeConfigurationModel == null || activeCfg == null)
        return;

      var settings = activeConfigurationModel.GetCurrentSettings();
      var dlg = new NewConfigurationForm(settings, activeCfg.Configuration);
      if (dlg.ShowModal() != DialogResult.OK)
        return;

      ProjectPropertiesEditModel localNewModel;

      var newConfigTargetPlatform = dlg.TargetPlatform;
      using (var writeLock = this.project.GetEditContext(null))
      {
        // A null TargetPlatform means copy the current model under the new name; otherwise the
        // chosen resolver builds the configuration from the current settings.
        if (newConfigTargetPlatform == null)
          localNewModel = activeConfigurationModel.CloneAs(dlg.NewConfigurationName, writeLock);
        else
        {
          var newCfg = newConfigTargetPlatform.ResolveSettings(settings, writeLock, this.project, dlg.NewConfigurationName);
          localNewModel = CreateConfigurationModel(newCfg);
        }
      }

      if (localNewModel.Configuration.Settings is IMakeConfiguration makeConfig)
        CopyConfigurationSettings(this.project.NativeProject, makeConfig);

      HostHelpers.AppServices.ProjectRegistry.ProjectCollection.SetProjectBuildFlag(localNewModel.Configuration.Project, this.project, true, out _);
      RefreshConfigurations(true);
      // The backing field is set directly rather than through ActiveConfiguration. The setter
      // would prompt about unsaved edits and build a second model for the same configuration.
      // First throws if the refreshed list lacks the new configuration.
      m_ConfigurationListEntry = Configurations.First(x => ConfigurationId.Compare(x.Configuration.Project, localNewModel.Configuration.Project));
      ActiveConfigurationModel = localNewModel;
      // The model setter raises these only when the model changes; raising them here announces the
      // new selection regardless.
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveConfiguration"));
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ActiveConfigurationModel"));
    }

    public void Dispose()
    {
      // Only the active model is owned here; the project and edit context are not disposed.
      ActiveConfigurationModel?.Dispose();
    }

    public virtual bool SupportsEditingConfigurations => this.project.NativeProject != null;

    public class ConfigurationItem
    {
      public readonly IProjectConfigurationView Configuration;
      public readonly bool ShowPlatform;

      public ConfigurationItem(IProjectConfigurationView cfg, bool showPlatform)
      {
        this.Configuration = cfg;
        this.ShowPlatform = showPlatform;
      }

      /// <summary>
      /// The label includes the platform only when the list spans several platforms, e.g.
      /// "Debug|x64" instead of "Debug".
      /// </summary>
      public override string ToString()
      {
        if (ShowPlatform)
          return Configuration.Project.NameIncludingPlatform;
        return Configuration.Project.Name;
      }
    }

    public virtual bool UsesAdvancedConfigurationManager => false;
  }
}
