/*
 * Parses makefile text for the editor, once per request. Parse first decides whether the caret
 * follows a variable reference. If it does, it scans the buffer and every file it includes,
 * recursively, into the IncludedFile tree used for completion. It then optionally pairs brackets
 * and builds collapsible regions. The returned scope wraps a MakefileAuthoringScope that holds the
 * completion state. SpanGroups and Markers are created only when their flag asks for them, and the
 * later loops rely on that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dravidor.LanguageServices;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor.LanguageServices.Interfaces;

public class MakefileParser : IParserProvider
{
    private readonly MakefileLanguageService _Service;
    public MakefileParser(MakefileLanguageService service) { _Service = service; }
    /// <summary>
    /// Looks at the text before desiredPosition and at its last '$'. Returns null when the position
    /// is past the line end, when there is no '$', or when '$' is followed by something other than
    /// '('. Returns "" when the text ends at '$', or when something other than letters follows
    /// '$('. Otherwise returns the letters after '$(' and sets wrapIfDeclaration. Example: "X =
    /// $(CF" at position 8 gives dollarPos 4, then 6 after skipping "$(", and returns "CF" with the
    /// flag set; "$(" alone returns "" with the flag set.
    /// </summary>
    public string ParseVariableReference(string line, int desiredPosition, out bool wrapIfDeclaration)
    {
        wrapIfDeclaration = false;
        if (desiredPosition > line.Length)
        {
            return null;
        }

        var subLine = line.Substring(0, desiredPosition);
        int dollarPos = subLine.LastIndexOf("$");
        if (dollarPos >= 0)
        {
            if (dollarPos + "$".Length == subLine.Length)//$ at the end
            {
                return "";
            }

            if (subLine[dollarPos + "$".Length] == '(')
            {
                dollarPos += "$".Length + 1;
            }
            else
            {
                return null;
            }
            for (int i = dollarPos; i < subLine.Length; i++)
            {
                if (!char.IsLetter(subLine[i]))
                {
                    return "";
                }
            }

            wrapIfDeclaration = true;
            return subLine.Substring(dollarPos);
        }
        return null;
    }

    /// <summary>
    /// Returns null for a path that does not exist. ReadAllLines can throw; the call in ParseLines
    /// sits inside a try block that absorbs the exception.
    /// </summary>
    protected MakefileAuthoringScope.IncludedFile ParseFile(string fileName, Dictionary<string, bool> alreadyScannedFiles)
    {
        if (!File.Exists(fileName))
            return null;
        var lines = File.ReadAllLines(fileName);
        return ParseLines(fileName, lines, alreadyScannedFiles);
    }

    /// <summary>
    /// Returns null for a fileName already in alreadyScannedFiles. A file included twice, or
    /// included back by one of its own includes, is therefore scanned once, and include cycles end.
    /// Keys are compared as exact strings, so two spellings of the same path count as different
    /// files.
    /// </summary>
    protected MakefileAuthoringScope.IncludedFile ParseLines(string fileName, string[] lines, Dictionary<string, bool> alreadyScannedFiles)
    {
        if (alreadyScannedFiles.ContainsKey(fileName))
            return null;
        alreadyScannedFiles.Add(fileName, true);
        var r = new MakefileAuthoringScope.IncludedFile();
        r.Includes = new List<MakefileAuthoringScope.IncludedFile>();
        var variables = new Dictionary<string, bool>();
        for (int i = 0; i < lines.Length; i++)
        {
            string newLine;
            // i takes the index that ReadContinuedLine returns, and the loop's i++ steps on from
            // there.
            i = MakefileDocument.MakefileLine.ReadContinuedLine(i, ref lines, out newLine);
            if (MakefileDocument.AssignmentLine.IsAssignment(newLine))
            {
                MakefileDocument.AssignmentLine vLine = new MakefileDocument.AssignmentLine(newLine, i, i);
                // One entry per name, even when a variable is assigned more than once.
                variables[vLine.Name] = true;
            }
            else
            {
                MakefileDocument.DirectiveKind lType;
                if (MakefileDocument.DirectiveLine.TryParseDirective(newLine, out lType))
                {
                    if (lType == MakefileDocument.DirectiveKind.Include || lType == MakefileDocument.DirectiveKind.IncludeOptional ||
                        lType == MakefileDocument.DirectiveKind.SInclude)
                    {
                        // An exception anywhere in this block abandons the remaining names on this
                        // include line, but scanning of later lines carries on.
                        try
                        {
                            MakefileDocument.DirectiveLine parsedLine = new MakefileDocument.DirectiveLine(newLine, i, i);
                            string includes = parsedLine.GetArgument();
                            if (string.IsNullOrEmpty(includes))
                                continue;
                            // The argument is split on spaces with empty entries dropped, so "a.mk
                            // b.mk" yields two files. Relative names are resolved against the
                            // directory of the including file, not the working directory.
                            foreach (var includeValue in includes.Split(new string[] { " " },
                                StringSplitOptions.RemoveEmptyEntries))
                            {
                                string fileToInclude = includeValue;
                                if (!Path.IsPathRooted(fileToInclude))
                                    fileToInclude = Path.Combine(Path.GetDirectoryName(fileName),
                                        fileToInclude);
                                var includeVariable = ParseFile(fileToInclude, alreadyScannedFiles);
                                // Missing, repeated or unreadable includes add no child, so
                                // Includes never holds null.
                                if (includeVariable != null)
                                    r.Includes.Add(includeVariable);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
        r.Variables = new List<string>(variables.Keys);
        return r;
    }

    public LanguageServiceProviders Parse(
        IParseContext request, bool needFunctions, bool needRegions)
    {
        MakefileAuthoringScope variables = new MakefileAuthoringScope(_Service);
        var scope = new LanguageServiceProviders(variables);
        if (needFunctions)
            scope.SpanGroups = new List<LineColumnRange[]>();
        if (needRegions)
            scope.Markers = new List<LanguageServiceProviders.MarkerEntry>();
        // Splitting on "\n" alone leaves a trailing '\r' on CRLF lines; the TrimEnd calls below
        // keep it out of the region end indexes.
        var lines = request.SourceText.Split(new string[] { "\n" }, StringSplitOptions.None);
        // The line is picked by request.ChangeNumber, and the position within it by
        // request.LineNumber.
        variables.CompletionPrefix = ParseVariableReference(lines[request.ChangeNumber], request.LineNumber,
            out variables.IsInParentheses);
        // The include tree is built only when there is a prefix, since CreateCompletionSource
        // returns an empty list without one. The editor's current lines are parsed under
        // request.FileName, and relative includes resolve against that file's directory.
        if (variables.CompletionPrefix != null)
        {
            Dictionary<string, bool> alreadyParsedFiles = new Dictionary<string, bool>();
            variables.Root = ParseLines(request.FileName, lines, alreadyParsedFiles);
        }

        if (needFunctions)
        {
            // One stack across all lines pairs each closing bracket with the most recent opener of
            // any bracket kind. Closers met with an empty stack are dropped, and openers left on
            // the stack at the end yield no pair. Each pair added is [opener range, closer range]:
            // the bracket's column j goes into EndLine and EndColumn (j + 1), and the line index i
            // goes into StartLine and StartColumn.
            Stack<LineColumnRange> functions = new Stack<LineColumnRange>();
            char[] chars = new char[] { '[', ']', '(', ')', '{', '}' };
            for (int i = 0; i < lines.Length; i++)
            {
                var line = lines[i];
                if (MakefileDocument.CommentLine.IsCommentOrBlank(line))
                    continue;
                int start = 0;
                int j = start;
                while (start < line.Length && (j = line.IndexOfAny(chars, start)) > 0)
                {
                    switch (line[j])
                    {
                        case '(':
                        case '[':
                        case '{':
                            functions.Push(new LineColumnRange {EndLine = j, EndColumn = j + 1, StartLine = i, StartColumn = i});
                            break;
                        case ')':
                        case ']':
                        case '}':
                            if (functions.Count > 0)
                            {
                                scope.SpanGroups.Add(new[] { functions.Pop(), new LineColumnRange() { EndLine = j, EndColumn = j + 1, StartLine = i, StartColumn = i } });
                            }
                            break;
                    }
                    start = j + 1;
                }
            }
        }

        if (needRegions)
        {
            // Two region kinds are tracked. defBlock covers a run of consecutive comment lines and
            // collapses to its first line plus " ...". simpleComment covers a rule line and the
            // recipe lines after it, and collapses to "..." starting after the target.
            LanguageServiceProviders.MarkerEntry simpleComment = null, defBlock = null;
            for (int i = 0; i < lines.Length; i++)
            {
                var fromLine = i;
                string text;
                i = MakefileDocument.MakefileLine.ReadContinuedLine(i, ref lines, out text);
                if (MakefileDocument.CommentLine.IsCommentOrBlank(text))
                {
                    var comment = new MakefileDocument.CommentLine(text, fromLine, i);
                    // A comment-or-blank line whose Comment is null ends the current comment run,
                    // and the run is kept only when it spans more than one line.
                    if (comment.Comment == null)
                    {
                        if (defBlock != null)
                        {
                            if (defBlock.Span.iEndLine > defBlock.Span.iStartLine)
                            {
                                scope.Markers.Add(defBlock);
                                defBlock = null;
                            }
                            else
                                defBlock = null;
                        }
                        continue;
                    }

                    if (defBlock == null)
                    {
                        defBlock = new LanguageServiceProviders.MarkerEntry
                        {
                            Span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan
                            {
                                iStartIndex = 0, iStartLine = fromLine,
                                iEndIndex = lines[i].TrimEnd().Length, iEndLine = i
                            },
                            Text = lines[fromLine] + " ..."
                        };
                    }
                    else
                    {
                        // Extends the open run to the last physical line of this logical line.
                        defBlock.Span.iEndLine = i;
                        defBlock.Span.iEndIndex = lines[i].TrimEnd().Length;
                    }
                }
                else
                {
                    if (defBlock != null)
                    {
                        if (defBlock.Span.iEndLine > defBlock.Span.iStartLine)
                        {
                            scope.Markers.Add(defBlock);
                            defBlock = null;
                        }
                        else
                        {
                            defBlock = null;
                        }
                    }
                    // Tab-prefixed recipe lines extend the open rule region. Comment lines between
                    // recipe lines take the branch above and leave this region open.
                    if (MakefileDocument.RecipeLine.IsRecipeLine(text, "\t") && simpleComment != null)
                    {
                        simpleComment.Span.iEndLine = i;
                        simpleComment.Span.iEndIndex = lines[i].TrimEnd().Length;
                        continue;
                    }
                    if (simpleComment != null)
                    {
                        scope.Markers.Add(simpleComment);
                        simpleComment = null;
                    }

                    // Directive lines are excluded first, so a directive that also passes
                    // IsDefinitionLine does not start a rule region. The region starts one column
                    // past the end of the indent plus the target.
                    if (!MakefileDocument.DirectiveLine.IsDirectiveLine(text) && MakefileDocument.RuleLine.IsDefinitionLine(text))
                    {
                        MakefileDocument.RuleLine vLine = new MakefileDocument.RuleLine(text, fromLine, i);
                        simpleComment = new LanguageServiceProviders.MarkerEntry
                        {
                            Span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan
                            {
                                iStartIndex = vLine.Indent.Length + vLine.Target.Length + 1,
                                iStartLine = fromLine,
                                iEndIndex = lines[i].TrimEnd().Length,
                                iEndLine = i
                            },
                            Text = "..."
                        };
                    }
                }
            }

            // Regions still open when the text ends are added here; the comment run is added
            // without the more-than-one-line test used above.
            if (simpleComment != null)
            {
                scope.Markers.Add(simpleComment);
            }

            if (defBlock != null)
            {
                scope.Markers.Add(defBlock);
            }
        }

        return scope;
    }
}
