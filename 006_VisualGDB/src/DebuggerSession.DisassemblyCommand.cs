/*
 * Reads disassembly by sending a GDB "x/Ni" examine command through the CLI, joins output lines
 * split by "Reading in symbols for" notices, and parses each remaining line with a regex into
 * DisassembledInstruction records. Also asks GDB for a variable object's path expression and
 * exposes the disassembly switch kept in Settings.
 */
using System;
using System.Collections.Generic;
using GDBController;

public partial class DebuggerSession : GdbSessionBase
{
    private DisassembledInstruction[] ReadDisassembly(ulong address, int count)
    {
        MiResponse response = this.ExecuteCliCommand("x/{0}i 0x{1:x}", new object[]
        {
            count,
            address
        });
        if (response == null)
        {
            return null;
        }
        List<DisassembledInstruction> list = new List<DisassembledInstruction>();
        // Stops one short of the last line because a merge appends line i+1; i-- rescans the
        // merged line in case it holds another notice.
        for (int i = 0; i < response.OutputLines.Count - 1; i++)
        {
            string text = response.OutputLines[i];
            int start = text.IndexOf("Reading in symbols for");
            if (start != -1)
            {
                int num = text.IndexOf("...", start);
                if (num != -1)
                {
                    // Keeps the text before the notice and the text after "..." (leading CR/LF
                    // dropped), then appends the next line, which is removed below.
                    response.OutputLines[i] = text.Substring(0, start) + text.Substring(num + "...".Length).TrimStart(new char[]
                    {
                        '\r',
                        '\n'
                    }) + response.OutputLines[i + 1];
                    response.OutputLines.RemoveAt(i + 1);
                    i--;
                }
            }
        }
        foreach (string current in response.OutputLines)
        {
            RegexMatch match = this.OutputPatterns.b.Match(current);
            if (!match.Success)
            {
                continue;
            }
            ulong num2;
            if (!GDBWorkaroundDatabase.ParseAddr(match.Groups[2].ToString(), out num2))
            {
                continue;
            }
            string text2 = match.Groups[3].ToString();
            // Angle brackets are stripped only when something lies between them, so "<>" is left
            // as is.
            if (text2.Length > 2 && text2[0] == '<' && text2[text2.Length - 1] == '>')
            {
                text2 = text2.Substring(1, text2.Length - 2);
            }
            int num4 = 0;
            // For "main+12" this gives text2 "main" and Level 12; if the part after '+' is not an
            // int, the '+' stays and Level stays 0.
            int num5 = text2.IndexOf('+');
            if (num5 != -1 && int.TryParse(text2.Substring(num5 + 1), out num4))
            {
                text2 = text2.Substring(0, num5);
            }
            if (text2 == "")
            {
                text2 = null;
            }
            string text3 = match.Groups[4].ToString().Trim();
            DisassembledInstruction instruction = new DisassembledInstruction
            {
                Address = num2,
                Function = text3,
                Arguments = text2,
                Level = num4
            };
            // A nameValueRegex match fills Module and File from groups 1 and 2; otherwise text
            // with no space or tab becomes Module by itself.
            match = this.nameValueRegex.Match(text3);
            if (match.Success)
            {
                instruction.Module = match.Groups[1].ToString();
                instruction.File = match.Groups[2].ToString();
            }
            else if (text3.IndexOfAny(new char[]
            {
                ' ',
                '\t'
            }) == -1)
            {
                instruction.Module = text3.Trim();
            }
            list.Add(instruction);
        }
        // Null only when nothing parsed and the command failed; a successful reply with no
        // matching lines gives an empty array.
        if (list.Count == 0 && !response.Succeeded)
        {
            return null;
        }
        return list.ToArray();
    }

    protected virtual bool TryParseLine(ref string line)
    {
        return false;
    }

    public string GetPathExpression(VariableObject variable)
    {
        // Dynamic nodes return null without sending a command to GDB.
        if (variable.IsDynamicNode)
        {
            return null;
        }
        MiResultParser.MiRecord record = this.ExecuteDoneCommand("-var-info-path-expression {0}", new object[]
        {
            variable.DisplayName
        });
        if (record == null)
        {
            return null;
        }
        return record.Results.GetValueText("path_expr");
    }

    /// <summary>
    /// Stored in Settings, so reads and writes go straight through to that object.
    /// </summary>
    public bool DisassemblyDisabled
    {
        get
        {
            return this.Settings.DisableDisassembly;
        }
        set
        {
            this.Settings.DisableDisassembly = value;
        }
    }
}
