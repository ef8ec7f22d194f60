/*
 * Runs a disassembly command through the CLI and turns its text output into instruction records.
 * The shared isLoaded flag decides whether "-F intel" is sent. When any reply line mentions
 * "flavor", the flag is set and the command is rerun without the option, so later calls skip it
 * too. Each reply entry is split into lines, and header lines set a value that is carried onto
 * every instruction after them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UDT = GDBController.GDBWorkaroundDatabase;

public partial class DebuggerSession : GdbSessionBase
{
    private DisassembledInstruction[] ReadInstructions(ulong address, int count)
    {
        string a42 = isLoaded ? "" : "-F intel";
        MiResponse a0 = ExecuteCliCommand("di -s 0x{0:x} -c {1} " + a42, new object[] { address, count });
        // A failed or empty reply yields null rather than an empty array.
        if (a0 == null || !a0.Succeeded || a0.OutputLines == null)
            return null;

        if (a0.OutputLines.FirstOrDefault(IsFlavorHeader) != null)
        {
            isLoaded = true;
            a42 = "";
            a0 = ExecuteCliCommand("di -s 0x{0:x} -c {1} " + a42, new object[] { address, count });
            if (a0 == null || !a0.Succeeded || a0.OutputLines == null)
                return null;
        }

        List<DisassembledInstruction> a1 = new List<DisassembledInstruction>();
        string a2 = null;
        foreach (string a3 in a0.OutputLines.SelectMany(SplitLines))
        {
            // A line with a backtick but no bracket counts as a header. Its captured text becomes
            // Arguments for the instructions that follow, up to the next header.
            if (a3.Contains("`") && !a3.Contains("["))
            {
                RegexMatch a4 = OutputPatterns.a.Match(a3);
                if (a4.Success)
                    a2 = a4.Groups[1].a;
            }
            else
            {
                RegexMatch a5 = OutputPatterns.f.Match(a3);
                if (a5.Success)
                {
                    string a51 = a5.Groups[2].a;
                    // An address written inside brackets, such as "main[0x400]", is cut down to
                    // "0x400" before parsing.
                    int a52 = a51.IndexOf('[');
                    if (a52 != -1)
                        a51 = a51.Substring(a52 + 1).TrimEnd(']');
                    ulong a6;
                    // Lines whose address does not parse are skipped.
                    if (UDT.ParseAddr(a51, out a6))
                    {
                        int a7 = int.Parse(a5.Groups[3].a);
                        string a8 = a5.Groups[4].ToString().Trim();
                        DisassembledInstruction a9 = new DisassembledInstruction() { Address = a6, Function = a8, Arguments = a2, Level = a7 };
                        a5 = nameValueRegex.Match(a8);
                        if (a5.Success)
                        {
                            a9.Module = a5.Groups[1].ToString();
                            a9.File = a5.Groups[2].ToString();
                        }
                        a1.Add(a9);
                    }
                }
            }
        }
        return a1.ToArray();
    }
    // LLDB names the disassembly flavor in its complaint about a "-F" option it does not take.
    private static bool IsFlavorHeader(string line)
    {
        return line != null && line.IndexOf("flavor", System.StringComparison.OrdinalIgnoreCase) != -1;
    }

    // An output entry may hold several lines.
    private static IEnumerable<string> SplitLines(string text)
    {
        return text.Split('\n').Select(line => line.TrimEnd('\r'));
    }
}
