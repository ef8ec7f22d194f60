/*
 * Supplies inter-line adornment taggers for editor views and keeps a registry of them keyed by
 * file path, so that over-line providers registered through AddTrackedItem reach every open
 * tagger. CreateTagger builds one tagger per qualifying view, enables every provider already
 * registered, stores it under its path and drops it again when the view closes. AddTrackedItem and
 * RemoveTrackedItem update the shared provider set and push the change to each stored tagger, so
 * taggers created before and after a registration see the same set. The project document
 * subscription is there so a file rename moves the registry entry to the new path; every other
 * project event returns success without acting.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;

[Export(typeof(IViewTaggerProvider))]
[Export(typeof(CodeAnnotationManager2))]
[ContentType("text")]
[ContentType("Disassembly")]
[TagType(typeof(Microsoft.VisualStudio.Text.Editor.InterLineAdornmentTag))]
[Name("VisualKernel Adornment Tagger")]
public class AdornmentTaggerProvider : IViewTaggerProvider, IVsTrackProjectDocumentsEvents2, CodeAnnotationManager2
{
    /// <summary>
    /// Open taggers keyed by file path, compared ignoring case; a tagger with no path is stored
    /// under the empty string, and a later tagger for the same path replaces the earlier entry.
    /// </summary>
    Dictionary<string, OverLineAdornmentTagger> _managers = new Dictionary<string, OverLineAdornmentTagger>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Providers currently registered, kept so a tagger created later can be switched on for all of
    /// them; the set rejects duplicates, which lets AddTrackedItem and RemoveTrackedItem skip
    /// repeated calls.
    /// </summary>
    HashSet<IOverLineProvider> _pendingFiles = new HashSet<IOverLineProvider>();

    [ImportingConstructor]
    public AdornmentTaggerProvider([Import(typeof(SVsServiceProvider))]IServiceProvider serviceProvider)
    {
        // Subscribes to project document events only if the service exists and implements
        // IVsTrackProjectDocuments2; the returned cookie is discarded, so no unadvise happens
        // here.
        if (serviceProvider.GetService(typeof(Microsoft.VisualStudio.Shell.Interop.SVsTrackProjectDocuments)) is Microsoft.VisualStudio.Shell.Interop.IVsTrackProjectDocuments2 tracker)
            tracker.AdviseTrackProjectDocumentsEvents(this, out var tmp);
    }

    public ITagger<T> CreateTagger<T>(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer buffer) where T : ITag
    {
        try
        {
            string contentType = buffer.ContentType.TypeName;
            // The export attributes cover the broad text and Disassembly types, so this narrows
            // creation to the one C/C++ content type and Disassembly; any other buffer gets no
            // tagger.
            if (contentType != "C/C++ (VisualKernel)" && contentType != "Disassembly")
                return default(ITagger<T>);

            var manager = new OverLineAdornmentTagger(textView, buffer);
            // A new tagger starts with tracking enabled for each provider registered before its
            // view opened.
            foreach (var file in _pendingFiles)
                manager.SetOverLineTracking(file, true);
            _managers[manager.FilePath ?? ""] = manager;
            // The close handler removes by the path current at close time, which differs from the
            // path at creation if OnAfterRenameFiles changed FilePath in between.
            textView.Closed += (s, e) =>
            {
                _managers.Remove(manager.FilePath ?? "");
                manager.UntrackAll();
            };

            // Yields null when the tagger type is not compatible with the requested T.
            return manager as ITagger<T>;
        }
        catch (Exception ex)
        {
            // A failure is logged and yields no tagger instead of propagating into the editor.
            Diagnostics2.EditorExtensionLog.h(ex, "failed to create adornment manager");
            return null;
        }
    }

    #region IVsTrackProjectDocumentsEvents2 Members
    public int OnQueryAddFiles(Microsoft.VisualStudio.Shell.Interop.IVsProject pProject, int cFiles,
        string[] rgpszMkDocuments,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYADDFILEFLAGS[] rgFlags,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYADDFILERESULTS[] pSummaryResult,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYADDFILERESULTS[] rgResults)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnAfterAddFilesEx(int cProjects, int cFiles, Microsoft.VisualStudio.Shell.Interop.IVsProject[] rgpProjects,
        int[] rgFirstIndices, string[] rgpszMkDocuments, Microsoft.VisualStudio.Shell.Interop.VSADDFILEFLAGS[] rgFlags)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnAfterAddDirectoriesEx(int cProjects, int cDirectories, Microsoft.VisualStudio.Shell.Interop.IVsProject[] rgpProjects,
        int[] rgFirstIndices, string[] rgpszMkDocuments, Microsoft.VisualStudio.Shell.Interop.VSADDDIRECTORYFLAGS[] rgFlags)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnAfterRemoveFiles(int cProjects, int cFiles, Microsoft.VisualStudio.Shell.Interop.IVsProject[] rgpProjects,
        int[] rgFirstIndices, string[] rgpszMkDocuments, Microsoft.VisualStudio.Shell.Interop.VSREMOVEFILEFLAGS[] rgFlags)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnAfterRemoveDirectories(int cProjects, int cDirectories, Microsoft.VisualStudio.Shell.Interop.IVsProject[] rgpProjects,
        int[] rgFirstIndices, string[] rgpszMkDocuments, Microsoft.VisualStudio.Shell.Interop.VSREMOVEDIRECTORYFLAGS[] rgFlags)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnQueryRenameFiles(Microsoft.VisualStudio.Shell.Interop.IVsProject pProject, int cFiles, string[] rgszMkOldNames,
        string[] rgszMkNewNames, Microsoft.VisualStudio.Shell.Interop.VSQUERYRENAMEFILEFLAGS[] rgFlags,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYRENAMEFILERESULTS[] pSummaryResult,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYRENAMEFILERESULTS[] rgResults)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    /// <summary>
    /// Moves the registry entry of each renamed file that has an open tagger and updates that
    /// tagger's path, so later lookups and the close handler use the new name. For example, a
    /// tagger stored under "A.c" is found by the old name "a.c" because keys ignore case, and is
    /// re-keyed under the new name.
    /// </summary>
    public int OnAfterRenameFiles(int cProjects, int cFiles, Microsoft.VisualStudio.Shell.Interop.IVsProject[] rgpProjects,
        int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, Microsoft.VisualStudio.Shell.Interop.VSRENAMEFILEFLAGS[] rgFlags)
    {
        try
        {
            // Both name arrays are read by position up to cFiles; renamed files with no open
            // tagger are skipped.
            if (cFiles > 0 && rgszMkNewNames != null && rgszMkOldNames != null)
            {
                for (int i = 0; i < cFiles; i++)
                {
                    if (_managers.TryGetValue(rgszMkOldNames[i], out var manager))
                    {
                        _managers.Remove(rgszMkOldNames[i]);
                        _managers[rgszMkNewNames[i]] = manager;
                        manager.FilePath = rgszMkNewNames[i];
                    }
                }
            }
        }
        catch
        {
        }
        // Errors are swallowed and success is returned either way, so a failed re-key never blocks
        // the rename itself.
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnQueryRenameDirectories(Microsoft.VisualStudio.Shell.Interop.IVsProject pProject, int cDirs, string[] rgszMkOldNames,
        string[] rgszMkNewNames, Microsoft.VisualStudio.Shell.Interop.VSQUERYRENAMEDIRECTORYFLAGS[] rgFlags,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYRENAMEDIRECTORYRESULTS[] pSummaryResult,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYRENAMEDIRECTORYRESULTS[] rgResults)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnAfterRenameDirectories(int cProjects, int cDirs, Microsoft.VisualStudio.Shell.Interop.IVsProject[] rgpProjects,
        int[] rgFirstIndices, string[] rgszMkOldNames, string[] rgszMkNewNames, Microsoft.VisualStudio.Shell.Interop.VSRENAMEDIRECTORYFLAGS[] rgFlags)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnQueryAddDirectories(Microsoft.VisualStudio.Shell.Interop.IVsProject pProject, int cDirectories,
        string[] rgpszMkDocuments,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYADDDIRECTORYFLAGS[] rgFlags,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYADDDIRECTORYRESULTS[] pSummaryResult,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYADDDIRECTORYRESULTS[] rgResults)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnQueryRemoveFiles(Microsoft.VisualStudio.Shell.Interop.IVsProject pProject, int cFiles,
        string[] rgpszMkDocuments,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYREMOVEFILEFLAGS[] rgFlags,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYREMOVEFILERESULTS[] pSummaryResult,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYREMOVEFILERESULTS[] rgResults)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnQueryRemoveDirectories(Microsoft.VisualStudio.Shell.Interop.IVsProject pProject, int cDirectories,
        string[] rgpszMkDocuments,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYREMOVEDIRECTORYFLAGS[] rgFlags,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYREMOVEDIRECTORYRESULTS[] pSummaryResult,
        Microsoft.VisualStudio.Shell.Interop.VSQUERYREMOVEDIRECTORYRESULTS[] rgResults)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }

    public int OnAfterSccStatusChanged(int cProjects, int cFiles, Microsoft.VisualStudio.Shell.Interop.IVsProject[] rgpProjects,
        int[] rgFirstIndices, string[] rgpszMkDocuments, uint[] rgdwSccStatus)
    {
        return Microsoft.VisualStudio.VSConstants.S_OK;
    }
    #endregion

    /// <summary>
    /// Does nothing for a provider already in the set; otherwise enables it on every open tagger.
    /// </summary>
    public void AddTrackedItem(IOverLineProvider underlyingFile)
    {
        if (!_pendingFiles.Add(underlyingFile))
            return;
        foreach (var manager in _managers.Values)
            manager.SetOverLineTracking(underlyingFile, true);
    }

    /// <summary>
    /// Acts only on a provider that was registered, disabling it on every open tagger.
    /// </summary>
    public void RemoveTrackedItem(IOverLineProvider underlyingFile)
    {
        if (!_pendingFiles.Remove(underlyingFile))
            return;
        foreach (var manager in _managers.Values)
            manager.SetOverLineTracking(underlyingFile, false);
    }
}
