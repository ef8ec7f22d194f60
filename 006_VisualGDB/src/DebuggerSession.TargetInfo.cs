/*
 * Gathers target details from the debugger and sets up a stop hook. Symbol info comes from parsing
 * the text output of the "info target" CLI command. A name list is built from the path map and the
 * source-file list. Before the session is initialized, feature detection also creates a breakpoint
 * on the configured entry and subscribes Resolve to AfterStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia;

public partial class DebuggerSession : GdbSessionBase
{
    //call "info target" and return the symbol file name and the revision of the running image. if the target command is not supported or gives no output, returns an empty result.
    public virtual SourceLocation ParseSymbolInfo()
    {
        // Without target-command support, the default result, with a null File and a zero Line, is
        // returned.
        if (!Settings.Features.SupportTargetCommand)
            return default(SourceLocation);
        MiResponse infoTextLines = ExecuteCliCommandChecked("info target", new object[0]);
        if (infoTextLines == null || infoTextLines.OutputLines == null)
            return default(SourceLocation);

        SourceLocation result = default(SourceLocation);
        var symbolFileExpression = new Regex(@"^[ \t]*Symbols from (.*)\.$");
        var imageExpression = new Regex(@"^[ \t]*Using the running image .* ([0-9]+|[0-9]+\.0x[0-9a-fA-F]+)\.$");
        foreach (string rawInfoLine in infoTextLines.OutputLines)
        {
            Match m;
            // Only the first matching "Symbols from" line is kept, with quotes and whitespace
            // trimmed, so "Symbols from 'app.elf'." gives app.elf.
            m = symbolFileExpression.Match(rawInfoLine); if (m.Success && result.File == null) { result.File=m.Groups[1].ToString().Trim('\'', '"', ' ', '\t'); }
            m = imageExpression.Match(rawInfoLine);
            if (m.Success && result.Line == 0)
            {
                // Text from the first dot on is dropped, so 42.0x1f parses as 42. A failed parse
                // leaves Line at 0, so a later line can still match.
                string nn = m.Groups[1].ToString(); int p = nn.IndexOf('.'); if (p != -1) nn = nn.Substring(0, p);
                int.TryParse(nn, out result.Line);
            }
        }
        return result;
    }

    public List<string> GetVariableNames()
    {
        List<string> allVars = new List<string>();

        RefreshSourceFiles();

        // Entries beginning with '<' are skipped in both loops, and duplicates between the two
        // sources stay in the list.
        foreach (KeyValuePair<string, string> virtualRegister in FullPathMap)
            if (!string.IsNullOrEmpty(virtualRegister.Value) && virtualRegister.Value[0] != '<')
                allVars.Add(virtualRegister.Value);

        foreach (string name in SourceFiles)
            if (!string.IsNullOrEmpty(name) && name[0] != '<')
                allVars.Add(name);

        return allVars;
    }

    protected override void DetectGdbFeatures()
    {
        base.DetectGdbFeatures();
        if (!Initialized)
            EnsureStepIntoBreakpoint();
    }

    public void EnsureStepIntoBreakpoint()
    {
        if (string.IsNullOrEmpty(Settings.StepIntoNewInstanceEntry))
            return;

        // The breakpoint is created once and cached in current, so later calls only re-subscribe
        // the handler.
        if (current == null)
        {
            string err;
            current = Options.TryCreateBreakpoint(Settings.StepIntoNewInstanceEntry, out err, false);

            // A breakpoint with no locations counts as a failure. It is deleted and current is
            // cleared, so the next call tries again.
            if (current == null || !current.HasLocations)
            {
                HandleAsyncRecord("Warning: could not set a breakpoint on " + Settings.StepIntoNewInstanceEntry + ". 'Step into new instance' will not work.", true, TokenKind.EndOfInput, null, DateTime.MinValue);
                if (current != null)
                {
                    Options.DeleteBreakpoint(current);
                    current = null;
                }
                return;
            }
        }

        // This runs on every call that gets this far; any earlier subscription is removed first so
        // Resolve is subscribed only once.
        AfterStop -= new GdbStopHandler(Resolve);
        AfterStop += new GdbStopHandler(Resolve);
    }
}
