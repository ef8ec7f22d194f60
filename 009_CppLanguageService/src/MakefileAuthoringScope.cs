/*
 * Builds the completion list of makefile variable names. The parser fills Root with a tree of
 * scanned files and the variables they assign. It also sets CompletionPrefix and IsInParentheses
 * from the text before the caret. CreateCompletionSource then collects matching names from the
 * whole tree and formats each one as a variable reference.
 */
using System;
using System.Collections.Generic;

using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices;

using static System.String;

public class MakefileAuthoringScope : LanguageServiceProviders.ICompletionSourceProvider
{
    public IncludedFile Root;
    public string CompletionPrefix;
    public bool IsInParentheses;

    private readonly MakefileLanguageService _Service;
    public MakefileAuthoringScope(MakefileLanguageService service) { _Service = service; }
    /// <summary>
    /// Walks the file tree depth first and adds each name that starts with filter, ignoring case; a
    /// null or empty filter takes every name. Keying the dictionary by name merges a variable
    /// assigned in several files into one entry. There is no cycle check here, because ParseLines
    /// puts each file into the tree at most once.
    /// </summary>
    private static void GetAllVariables(IncludedFile variables, string filter,  ref Dictionary<string, bool> flatVariables)
        {
        if (variables.Variables != null)
        {
            foreach (var variable in variables.Variables)
            {
                if (IsNullOrEmpty(filter) || variable.StartsWith(filter, StringComparison.InvariantCultureIgnoreCase))
                    flatVariables[variable] = true;
            }
        }

        if (variables.Includes != null)
        {
            foreach (var include in variables.Includes)
            {
                GetAllVariables(include, filter, ref flatVariables);
            }
        }
    }

    public ICompletionSource CreateCompletionSource(
        IVsTextView view, int line, int column, ITextBuffer buffer)
    {
        // A null CompletionPrefix means the caret does not follow a variable reference, and in
        // that case Parse never builds Root.
        if (Root == null || CompletionPrefix == null)
            return new CompletionListSource(new List<CompletionItem>());

        Dictionary<string,bool> names=new Dictionary<string, bool>();
        GetAllVariables(Root,CompletionPrefix,ref names);
        var compEntries = new List<CompletionItem>();
        foreach (var name in names.Keys)
        {
            // For the name CC: inside parentheses the text is CC), otherwise it is $(CC), or (CC)
            // when IsVS2010OrOlder is set.
            compEntries.Add(new CompletionItem()
            {
                Text = $"{((IsInParentheses || _Service.IsVS2010OrOlder) ? "" : "$")}{(IsInParentheses ? "" : "(")}{name})",
                Description = name,
                Tooltip = "",
                ImageIndex=42
            });
        }

        return new CompletionListSource(compEntries);
    }

    public class IncludedFile
    {
        public MakefileDocument.MakefileLine SourceLine;
        public string FilePath;
        public IList<string> Variables;
        public IList<IncludedFile> Includes;
    }
}
