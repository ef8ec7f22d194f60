/*
 * A modal WPF dialog for a source file the debugger cannot find, letting the user either point at
 * a local copy (typed directly or found by a background directory search) or ignore the missing
 * path for the session. Run builds the window, which owns a ControllerImpl holding all state.
 * Property setters raise change notifications for dependent properties such as GeneralError and
 * SearchStatus and, where the resolved path changes, rebuild the suggested path mappings. After
 * the dialog closes with a true result, Run returns the Result snapshot, whose shape depends on
 * LocateFile.
 */
using Microsoft.Win32;
using MeldeTia;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using VisualGDB.GUI.WPF;
using VisualGDB.WPF.Wizards.PathRepair;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF
{
  /// <summary>
  /// Interaction logic for MissingSourceFileWindow.xaml
  /// </summary>
  internal partial class MissingSourceFileWindow : Window
  {
    public MissingSourceFileWindow(Parameters parameters)
    {
      // Controller is assigned before InitializeComponent so it is already set when the markup
      // loads.
      Controller = new ControllerImpl(parameters);
      InitializeComponent();
      AdvancedMessageBox.FixWindowParent(this);
      CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.ConfigurationManagerKey, WindowLocationKeys.ConfigurationWindowKey);
    }

    public ControllerImpl Controller { get; }

    public struct Parameters
    {
      public readonly string ExecutableName;
      public readonly string SourceFilePath;
      public Parameters(string executableName, string sourceFilePath)
      {
        ExecutableName = executableName;
        SourceFilePath = sourceFilePath;
      }
    }

    /// <summary>
    /// Holds all dialog state; computed properties such as GeneralError, SearchStatus and Result
    /// are re-evaluated from the current field values on each read.
    /// </summary>
    public class ControllerImpl : NotifyPropertyChangedImpl
    {
      public ControllerImpl(Parameters parameters)
      {
        ExecutableName = parameters.ExecutableName;
        SourceFilePath = parameters.SourceFilePath;

        // Builds ignore scopes starting from the full source path, replacing it each step with
        // PathHelper.GetPathWithoutFinalSlash of itself until that yields null or empty; only the
        // entry equal to SourceFilePath is marked as a specific file.
        for (string path = SourceFilePath; !string.IsNullOrEmpty(path) && path.Length > 0; path = PathHelper.GetPathWithoutFinalSlash(path))
          IgnoreScopes.Add(new IgnoreScope(path, parameters.SourceFilePath == path));
        // A null prefix is the ignore-all-missing-sources entry, always added last; the first
        // entry, the full path, is selected by default.
        IgnoreScopes.Add(new IgnoreScope(null, false));
        SelectedIgnoreScope = IgnoreScopes[0];
      }

      public string ExecutableName { get; }
      public string SourceFilePath { get; }
      public class IgnoreScope
      {
        public readonly string Prefix;
        public readonly bool IsSpecificFile;

        public IgnoreScope(string prefix, bool isSpecificFile)
        {
          Prefix = prefix;
          IsSpecificFile = isSpecificFile;
        }

        public override string ToString()
        {
          if (Prefix == null)
            return "Ignore all missing sources until the end of the debug session";
          else if (!IsSpecificFile)
            return "Ignore " + Prefix + "* until the end of the debug session";
          else
            return "Ignore " + Prefix + " until the end of the debug session";
        }
      }

      public List<IgnoreScope> IgnoreScopes { get; } = new List<IgnoreScope>();
      private IgnoreScope _SelectedIgnoreScope;

      public IgnoreScope SelectedIgnoreScope
      {
        get => _SelectedIgnoreScope;
        set { _SelectedIgnoreScope = value; OnPropertyChanged(nameof(SelectedIgnoreScope)); }
      }

      /// <summary>
      /// Either the typed path or the file picked from search results, depending on
      /// SpecifyExactPath.
      /// </summary>
      public string EffectiveResolvedPath
      {
        get
        {
          if (!SpecifyExactPath)
            return SelectedFile;
          return ExactPath;
        }
      }

      public string SuggestionText => "VisualKernel can try locating the file and creating a source path mapping entry that will cover other similar files.";
      private bool _SpecifyExactPath = true;
      public bool SpecifyExactPath
      {
        get => _SpecifyExactPath;
        set
        {
          _SpecifyExactPath = value;
          OnPropertyChanged("SpecifyExactPath");
          OnPropertyChanged(nameof(SearchStatus));
          OnPropertyChanged(nameof(GeneralError));
          // Switching mode changes which path is effective, so the mapping suggestions are rebuilt
          // from it.
          PopulateSuggestedMappingList(EffectiveResolvedPath);
        }
      }

      private bool _LocateFile = true;

      public bool LocateFile
      {
        get => _LocateFile;
        set
        {
          _LocateFile = value;
          OnPropertyChanged(nameof(LocateFile));
          OnPropertyChanged(nameof(IgnoreFile));
          OnPropertyChanged(nameof(SearchStatus));
          OnPropertyChanged(nameof(GeneralError));
        }
      }

      public bool IgnoreFile
      {
        get => !LocateFile;
        set
        {
          LocateFile = !value;
        }
      }

      private string _ExactPath;
      public string ExactPath
      {
        get => _ExactPath;
        set
        {
          _ExactPath = value;
          OnPropertyChanged("ExactPath");
          OnPropertyChanged(nameof(GeneralError));
          PopulateSuggestedMappingList(value);
        }
      }
      private string _DirectoryToSearch;
      public string DirectoryToSearch
      {
        get => _DirectoryToSearch;
        set
        {
          _DirectoryToSearch = value;
          OnPropertyChanged("DirectoryToSearch");
          OnPropertyChanged(nameof(CanSearch));
        }
      }
      /// <summary>
      /// Only reports in search mode, checked in priority order: running search, failed search,
      /// search with zero matches, no search yet; returns null once there are matches or outside
      /// search mode.
      /// </summary>
      public BasicStatusMessage SearchStatus
      {
        get
        {
          if (LocateFile && !SpecifyExactPath)
          {
            var progress = SearchProgress;
            if (progress != null)
              return new BasicStatusMessage(progress);

            if (_SearchException != null)
              return new BasicStatusMessage(_SearchException);

            if (FoundFiles != null)
            {
              if (FoundFiles.Length == 0)
                return new BasicStatusMessage(StatusReportType.Warning, "Could not find any matching files. Please try another directory.");
            }
            else
              return new BasicStatusMessage(StatusReportType.Info, "Please specify the search directory and click the 'search' button.");
          }

          return null;
        }
      }

      private string _SearchProgress;
      public string SearchProgress
      {
        get => _SearchProgress;
        set
        {
          _SearchProgress = value;
          OnPropertyChanged("CanSearch");
          OnPropertyChanged("SearchStatus");
          OnPropertyChanged("SearchProgress");
        }
      }

      /// <summary>
      /// Searching is disabled while a search runs, since SearchProgress is non-null until
      /// SearchThread finishes.
      /// </summary>
      public bool CanSearch => SearchProgress == null && !string.IsNullOrEmpty(DirectoryToSearch);

      private string[] _FoundFiles;
      public string[] FoundFiles
      {
        get => _FoundFiles;
        private set
        {
          _FoundFiles = value;
          OnPropertyChanged(nameof(FoundFiles));
          // A single match is selected automatically; any other count, or null, clears the
          // selection, which also rebuilds the suggestions from null.
          if (value != null && value.Length == 1)
            SelectedFile = value[0];
          else
            SelectedFile = null;
        }
      }

      private string _SelectedFile;
      public string SelectedFile
      {
        get => _SelectedFile;
        set
        {
          _SelectedFile = value;
          OnPropertyChanged(nameof(SelectedFile));
          OnPropertyChanged(nameof(GeneralError));
          PopulateSuggestedMappingList(value);
        }
      }

      /// <summary>
      /// Returns the first problem that should block confirming the dialog, or null when ignoring
      /// the file or when all inputs are valid; any exception thrown while checking becomes the
      /// message text.
      /// </summary>
      public string GeneralError
      {
        get
        {
          try
          {
            if (LocateFile)
            {
              if (SpecifyExactPath)
              {
                if (string.IsNullOrEmpty(ExactPath))
                  return "Please specify the file path on the Windows machine";
                if (!System.IO.File.Exists(ExactPath))
                  return ExactPath + " does not exist";
              }
              else if (SelectedFile == null)
                return "Please locate the file on the Windows machine";

              // Once a path is valid, a mapping must also be picked if the user asked to create
              // one.
              if (CreatePathMappingEntry && SelectedPathMapping == null)
                return "Please select the path mapping entry that covers most of the source files";
            }
          }
          catch (Exception e)
          {
            return e.Message;
          }

          return null;
        }
      }

      private bool _DisableSourceLocation;
      public bool DisableSourceLocation
      {
        get => _DisableSourceLocation;
        set
        {
          _DisableSourceLocation = value;
          OnPropertyChanged(nameof(DisableSourceLocation));
        }
      }

      private bool _CreatePathMappingEntry = true;

      public bool CreatePathMappingEntry
      {
        get => _CreatePathMappingEntry;
        set
        {
          _CreatePathMappingEntry = value;
          OnPropertyChanged(nameof(CreatePathMappingEntry));
          OnPropertyChanged(nameof(GeneralError));
        }
      }

      private PathRepairWizard.SuggestedPathMapping[] _SuggestedMappings;

      public PathRepairWizard.SuggestedPathMapping[] SuggestedMappings
      {
        get => _SuggestedMappings;
        private set { _SuggestedMappings = value; OnPropertyChanged(nameof(SuggestedMappings)); }
      }

      private PathRepairWizard.SuggestedPathMapping _SelectedPathMapping;
      public PathRepairWizard.SuggestedPathMapping SelectedPathMapping
      {
        get => _SelectedPathMapping;
        set
        {
          _SelectedPathMapping = value;
          OnPropertyChanged(nameof(SelectedPathMapping));
          OnPropertyChanged(nameof(GeneralError));
        }
      }


      /// <summary>
      /// When locating, the mapping is included only if CreatePathMappingEntry is set; when
      /// ignoring, a null prefix from the ignore-all scope is returned as an empty string.
      /// </summary>
      public Result Result
      {
        get
        {
          if (LocateFile)
            return new Result { ResolvedPath = EffectiveResolvedPath, SuggestedMapping = CreatePathMappingEntry ? SelectedPathMapping : null };
          else
            return new Result { IgnoredPath = SelectedIgnoreScope?.Prefix ?? "", DisableSourceLocation = DisableSourceLocation };
        }
      }

      /// <summary>
      /// Suggestions are derived by pairing the chosen local path with the original SourceFilePath.
      /// </summary>
      private void PopulateSuggestedMappingList(string mappedPath)
      {
        SuggestedMappings = new PathRepairWizard.SuggestedPathMapping(mappedPath, SourceFilePath).ComputeGenericSuggestions();
      }

      private Exception _SearchException;

      /// <summary>
      /// Recurses depth-first, adding the full path of every file whose name matches nameToFind
      /// case-insensitively; the sort puts plain files before subdirectories so a folder's own
      /// files are checked before descending.
      /// </summary>
      private void SearchDirectoryRecursively(InstallPath uncPath, string nameToFind, List<string> results)
      {
        // The cancel check sits outside the try, so at the top level it escapes to SearchThread;
        // in nested calls it is caught and logged by the parent's handler, which ends that
        // parent's loop.
        if (_CancelSearch)
          throw new OperationCanceledException();

        try
        {
          foreach (var entry in FileOperationRunner.Enumerate(uncPath, false).OrderBy(e => e.HasAttribute(System.IO.FileAttributes.Directory) ? 1 : 0))
          {
            if (entry.HasAttribute(System.IO.FileAttributes.Directory))
              SearchDirectoryRecursively(uncPath.Combine(entry.Name), nameToFind, results);
            else if (StringComparer.InvariantCultureIgnoreCase.Compare(entry.Name, nameToFind) == 0)
              results.Add(uncPath.Combine(entry.Name).FullPath);
          }
        }
        catch(Exception e)
        {
          Logger.Logger6.LogException(e, "failed to enumerate files in " + uncPath);
        }
      }
      /// <summary>
      /// Runs on a worker thread started by StartSearch and searches for the leaf name of
      /// SourceFilePath under DirectoryToSearch.
      /// </summary>
      void SearchThread()
      {
        try
        {
          string fileName = PathHelper.GetLeafFileName(SourceFilePath);
          var results = new List<string>();
          SearchDirectoryRecursively(InstallPath.FromPath(DirectoryToSearch ?? throw new Exception("Please specify the directory to search")), fileName, results);
          // Assigning FoundFiles also updates SelectedFile and the suggested mappings.
          FoundFiles = results.ToArray();
        }
        catch(Exception e)
        {
          // Stored before the finally block clears SearchProgress, so the SearchStatus refresh it
          // triggers shows the error.
          _SearchException = e;
        }
        finally
        {
          // Clearing progress re-enables searching and refreshes SearchStatus, whether the search
          // finished, failed or was cancelled.
          SearchProgress = null;
        }
      }

      /// <summary>
      /// Resets the previous error, cancel flag and results before marking the search as running,
      /// then starts SearchThread on a new thread.
      /// </summary>
      public void StartSearch()
      {
        _SearchException = null;
        _CancelSearch = false;
        FoundFiles = null;
        SearchProgress = "Seaching...";
        new System.Threading.Thread(SearchThread).Start();
      }

      private bool _CancelSearch;

      public void CancelSearch()
      {
        _CancelSearch = true;
      }
    }

    public struct Result
    {
      public string ResolvedPath;
      public PathRepairWizard.SuggestedPathMapping SuggestedMapping;
      public string IgnoredPath;
      public bool DisableSourceLocation;
    }

    /// <summary>
    /// Any dialog outcome other than true is reported as OperationCanceledException; otherwise the
    /// controller's Result is read after the window closes.
    /// </summary>
    public static Result Run(Parameters parameters)
    {
      var w = new MissingSourceFileWindow(parameters);
      if (HostHelpers.ShowWindowDialog(w) != true)
        throw new OperationCanceledException();
      return w.Controller.Result;
    }

    private void BeginSearch_Click(object sender, RoutedEventArgs e)
    {
      Controller.StartSearch();
    }

    private void FolderSelector_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Pressing Return in the folder box starts a search and marks the key handled.
      if(e.Key == Key.Return)
      {
        Controller.StartSearch();
        e.Handled = true;
      }
    }

    private void EnableSearchMode_Click(object sender, RoutedEventArgs e)
    {
      Controller.SpecifyExactPath = false;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      base.OnClosing(e);
      // Sets the cancel flag so a search still running stops at its next directory step after the
      // window closes.
      Controller.CancelSearch();
    }

    private void OpenDocumentation_Click(object sender, RoutedEventArgs e)
    {
      HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.PathRepairWizard);
    }
  }
}
