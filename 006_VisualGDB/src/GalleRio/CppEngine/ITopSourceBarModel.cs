/*
 * Defines the models behind bars shown above a source file. These are a base model with periodic
 * updates, a provider that finds the model for a file, and specialized models for advanced fixes,
 * declaration search and header discovery. Every model is disposable. The search and discovery
 * models expose status text and cancellation so the UI can show long-running work and stop it.
 * Header discovery moves from missing headers to discovered directories, which are then added to
 * the build settings under a chosen add context.
 */
using System;
using System.ComponentModel;

namespace GalleRio.CppEngine
{
	public interface ITopSourceBarModel : IDisposable
	{
		/// <summary>
		/// Called repeatedly by the host so the model can refresh its state.
		/// </summary>
		void DoPeriodicUpdates();
	}

	public interface IGlobalTopBarModelProvider
	{
		ITopSourceBarModel TryGetModelForSourceFile(string fullPath);
	}

	public interface ITopBarButton : ITopBarControl
	{
		string Text { get; }
		void HandleClick();
	}

	public interface IAdvancedTopBarFixModel : ITopSourceBarModel, IDisposable
	{
		string Text { get; }
		ITopBarControl[] Controls { get; }
	}

	/// <summary>
	/// A declaration search starts as Searching and ends in one of three outcomes.
	/// </summary>
	public enum DeclarationSearchState { Searching, FoundSingleSuggestion, FoundMultipleSuggestions, FoundNothing }

	/// <summary>
	/// Raises property changes as the search progresses. IncludeFile takes one of the Suggestions.
	/// </summary>
	public interface IDeclarationSearchBarModel : ITopSourceBarModel, IDisposable, INotifyPropertyChanged
	{
		string StatusText { get; }
		double SearchProgress { get; }
		void Cancel();
		DeclarationSearchState State { get; }
		string MissingSymbolName { get; }
		bool IsRelevant { get; }
		PossibleIncludedFile[] Suggestions { get; }
		void IncludeFile(PossibleIncludedFile specificFile);
	}

	/// <summary>
	/// How Cancel treats a running discovery: stop this run, turn discovery off for the project, or
	/// let it continue in the background.
	/// </summary>
	public enum HeaderDiscoveryCancelMode { StopActiveRun, DisableForProject, RunInBackground }
	public enum HeaderDiscoveryMode { Enabled, Silent, Disabled }
	public enum HeaderDiscoveryViewMode { RemoteItems, Files, Directories }

	public interface IHeaderDiscoveryBarModel : ITopSourceBarModel, IDisposable
	{
		string StatusText { get; }
		bool IsActiveSearchInProgress { get; }
		string ReviewButtonText { get; }
		HeaderDiscoveryViewMode ViewMode { get; set; }
		void Cancel(HeaderDiscoveryCancelMode mode);
		void IgnoreSourceFiles(string fileNameIfIgnoringSpecificFile, bool persistent);
		void ResetCacheAndRetry();
		void AddNewSearchDirectory(string dir, bool recursive);
		void IgnoreDirectory(string originalDirectory, bool persistent);
		/// <summary>
		/// The context must be one of those offered by DirectoryAddContexts.
		/// </summary>
		void AddSelectedDirectoriesToSettings(DiscoveredHeaderDirectoryAddContext context);
		void CommitSuggestions();
		DiscoveredHeaderDirectoryAddContext[] DirectoryAddContexts { get; }
		MissingHeaderFileList MissingHeaders { get; }
		DiscoveredHeaderDirectoryList DiscoveredDirectories { get; }
		IHighLevelHeaderDiscoveryTip HighLevelTip { get; }
	}

	public interface IHighLevelHeaderDiscoveryTip
	{
		string Text { get; }
		string ButtonText { get; }
		void Execute();
		event EventHandler HighLevelFixAttempted;
	}

	public interface IHighLevelHeaderDiscoveryTipProvider : IBuildSettingsAccesor
	{
		IHighLevelHeaderDiscoveryTip TryGetHighLevelHeaderDiscoveryTip(MissingHeaderFile[] missingHeaders, bool headersChangedSinceLastCall);
	}
}
