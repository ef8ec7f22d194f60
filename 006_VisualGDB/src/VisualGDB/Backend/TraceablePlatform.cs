/*
 * Describes a traceable platform by name, ELF machine ID and pointer size, with register lists
 * kept as strings. It can expand such a list into an array indexed by slot. ExpandRegisterList
 * reads semicolon-separated entries, each a single name or an ascending range such as r0-r3,
 * optionally preceded by an index and "=". FormattedRegister splits a register name into prefix,
 * number and suffix so that ranges can be enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Wizard;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.Backend
{
    public class TraceablePlatform
    {
        public string Name;
        public int ELFMachineID;
        public int PointerSize;

        public string
            DWARFRegisters,
            FunctionArgumentRegisters,
            FrameRelatedRegisters;

        public static string[] ExpandRegisterList(string list)
        {
            // Null, empty or whitespace-only input gives null rather than an empty array.
            list = list?.Trim();
            if (string.IsNullOrEmpty(list))
                return null;
            var result = new List<string>();

            // current is the next slot to fill. An index entry moves it, and each name advances it
            // by one, so "r0-r2;5=pc" yields r0, r1, r2, null, null, pc.
            int current = 0;
            foreach (var part in list.Split(';'))
            {
                var parts = SizeFormatter.SplitString(part, '=', null, part);
                if (parts.Key != null)
                {
                    var idx = SizeFormatter.ParseNumber(parts.Key);
                    if (!idx.HasValue)
                        throw new Exception("Invalid index: " + parts.Key);
                    current = (int)idx.Value;
                }

                parts = SizeFormatter.SplitString(parts.Value, '-', parts.Value, null);
                if (parts.Value == null)
                {
                    // Skipped slots are padded with null. Jumping back to a lower index overwrites
                    // the names already placed there.
                    while (result.Count <= current)
                        result.Add(null);
                    result[current++] = parts.Key;
                }
                else
                {
                    var start = new FormattedRegister(parts.Key, part);
                    var end = new FormattedRegister(parts.Value, part);
                    // Both ends must share prefix and suffix, and the end must not be lower than
                    // the start, so "r3-r1" or "r0-x2" throws.
                    if (start.Prefix != end.Prefix || start.Suffix != end.Suffix || end.Number < start.Number)
                        throw new Exception("Invalid range: " + parts.Key + "-" + parts.Value);
                    // The loop steps the number inside the local start copy and rebuilds each name
                    // from prefix, number and suffix.
                    for (; start.Number <= end.Number; start.Number++)
                    {
                        while (result.Count <= current)
                            result.Add(null);
                        result[current++] = start.ToString();
                    }
                }
            }

            return result.ToArray();
        }

        private struct FormattedRegister
        {
            public string Prefix, Suffix;
            public int Number;
            static readonly char[] Digits = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };

            public FormattedRegister(string value, string originalRange)
            {
                // The prefix ends at the first digit and the number at the last digit, so "q12h"
                // gives "q", 12 and "h". A name with no digit throws.
                var digit = value.IndexOfAny(Digits);
                if (digit == -1)
                    throw new Exception("Invalid range: " + originalRange);

                Prefix = value.Substring(0, digit);

                value = value.Substring(digit);
                digit = value.LastIndexOfAny(Digits);
                if (digit == -1)
                    throw new Exception("Invalid range: " + originalRange);
                
                Suffix = value.Substring(digit + 1).NullIfEmpty();
                value = value.Substring(0, digit + 1);
                // Non-digits between the first and last digit, as in "a1b2", make the parse fail
                // and throw.
                if (!int.TryParse(value, out Number))
                    throw new Exception("Invalid range: " + originalRange);
            }

            public override string ToString()
            {
                // The number is printed without leading zeros, so a range starting at "r01"
                // expands to r1, r2 and so on.
                return string.Format("{0}{1}{2}", Prefix, Number, Suffix);
            }
        }
    }
}
