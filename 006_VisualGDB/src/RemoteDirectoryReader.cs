/*
 * Builds shell commands that list a remote directory or stat one path, and parses each output line
 * into a StatEntry. The form of each command depends on a ShellDialect, which the static
 * DetectDialect finds by running probe commands through a caller-supplied runner before a reader
 * is created. The reader keeps that dialect and the session, using the session only to get a sudo
 * prefix for listings. Every generated stat command prints lines tagged "StatEntryL:|" (GNU -c
 * format) or "StatEntryB:|" (BSD -f format) with '|'-separated fields, the layout ParseStatLine
 * expects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ManagedLibSSH2;

public class RemoteDirectoryReader
{
    private readonly ShellDialect _type;
    private readonly RemoteSession _session;

    public RemoteDirectoryReader(ShellDialect type, RemoteSession session)
    {
        _type = type;
        _session = session;
    }

    /// <summary>
    /// Runs a command remotely and returns its output lines; DetectDialect reads a null result as a
    /// failed command.
    /// </summary>
    public delegate IEnumerable<string> CommandRunner(string command);
    /// <summary>
    /// Probe order matters: GNU stat is tried first, and only if it prints a "path=" line are the
    /// xargs variants tested, from "-d" to "-0" to plain. Otherwise BSD stat -f is tried, and if
    /// neither prints "path=" the result is Unknown.
    /// </summary>
    public static ShellDialect DetectDialect(CommandRunner runner, string dir = ".")
    {
        var gnuOutput = runner("stat -c \"path=%N\" \"" + EscapeForDoubleQuotes(dir) + "\"");
        if (gnuOutput != null && gnuOutput.FirstOrDefault(o => o.StartsWith("path=")) != null)
        {
            var xargs = runner(@"echo | xargs -d ""\n"" echo");
            if (xargs != null)
                return ShellDialect.GnuNewlineXargs;
            xargs = runner("echo | xargs -0 echo");
            if (xargs != null)
                return ShellDialect.NullXargs;
            return ShellDialect.PlainXargs;
        }

        var freebsdOutput = runner("stat -f \"path=%N\" \"" + EscapeForDoubleQuotes(dir) + "\"");
        if (freebsdOutput != null && freebsdOutput.FirstOrDefault(o => o.StartsWith("path=")) != null)
            return ShellDialect.BsdStat;

        return ShellDialect.Unknown;
    }

    public ShellDialect Dialect
    {
        get { return _type; }
    }

    private static string EscapeForDoubleQuotes(string value)
    {
        if (value == null)
            return null;
        // Backslashes are doubled first so the ones added before '"', '$' and '`' are not doubled
        // again. Example: a"b$c becomes a\"b\$c, which the shell reads back unchanged inside
        // double quotes. Null stays null.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
    }

    /// <summary>
    /// Each form cds into the directory, lists its entries and feeds them to stat; resolveLinks
    /// adds L to ls and stat, or -L to find.
    /// </summary>
    public string BuildListCommand(string dir, bool resolveLinks = false)
    {
        string followMarker = resolveLinks ? "L" : "";
        string followParameter = resolveLinks ? "-L" : "";

        string sudoPrefix = RemoteFileSystem.GetSudoPrefix(_session);
        dir = EscapeForDoubleQuotes(dir);

        // ls -1A includes hidden entries but not "." and "..". tr turns newlines into NULs for
        // xargs -0, and the trailing "." also stats the directory itself.
        if (Dialect == ShellDialect.BsdStat)
            return sudoPrefix + "cd \"" + dir + "\" && ls -1A" + followMarker + " | tr '\\n' '\\0' | xargs -0 stat -" + followMarker + "f \"StatEntryB:|%N|%Dm|%d|%z|%Xp|%Y\" .";
        // find . -maxdepth 1 prints "." and "./name" entries; ParseStatLine removes the "./"
        // prefix.
        if(Dialect == ShellDialect.NullXargs)
            return sudoPrefix + "cd \"" + dir + "\" && find . " + followParameter + " -maxdepth 1 -print0 | xargs -0 stat -" + followMarker + "c \"StatEntryL:|%N|%Y|%d|%s|%f\"";
        if (Dialect == ShellDialect.PlainXargs)
            return sudoPrefix + "cd \"" + dir + "\" && find . " + followParameter + " -maxdepth 1 -print | xargs stat -" + followMarker + "c \"StatEntryL:|%N|%Y|%d|%s|%f\"";

        // GnuNewlineXargs and Unknown both get this form, which splits ls output on newlines only.
        return sudoPrefix + "cd \"" + dir + "\" && ls -1A" + followMarker + " | xargs -d \"\\n\" stat -" + followMarker + "c \"StatEntryL:|%N|%Y|%d|%s|%f\" .";
    }

    public string BuildStatCommand(string path, bool resolveLinks)
    {
        string followParameter = resolveLinks ? " -L" : "";
        path = EscapeForDoubleQuotes(path);
        // Any dialect other than BsdStat gets the GNU -c format.
        if (Dialect == ShellDialect.BsdStat)
            return "stat" + followParameter + " -f \"StatEntryB:|%N|%Dm|%d|%z|%Xp|%Y\" \"" + path + "\"";
        return "stat" + followParameter + " -c \"StatEntryL:|%N|%Y|%d|%s|%f\" \"" + path + "\"";
    }

    /// <summary>
    /// Returns a default StatEntry (null Name, Unknown kind, zero numbers) when the line is shorter
    /// than 6 characters, has too few fields or a number fails to parse. In both formats field 1 is
    /// the name, and fields 2 to 5 go to ModifiedTime, Mode, Size and the raw mode, which is read
    /// as hex.
    /// </summary>
    public StatEntry ParseStatLine(string line)
    {
        StatEntry result = new StatEntry();
        if (line.Length < 6)
            return new StatEntry();
        var parts = line.Split('|');
        if (parts.Length < 6)
            return new StatEntry();
        if (!long.TryParse(parts[2], out result.ModifiedTime))
            return new StatEntry();
        if(!int.TryParse(parts[3], out result.Mode))
            return new StatEntry();
        if (!long.TryParse(parts[4], out result.Size))
            return new StatEntry();
        int rawTypes;
        if(!int.TryParse(parts[5], NumberStyles.HexNumber, null, out rawTypes))
            return new StatEntry();

        // Bits 12 to 15 of the mode hold the file type. Example: "81a4" is 0x81A4, shifted and
        // masked to 0x8, RegularFile; "41ed" gives 0x4, Directory. Any other value leaves Kind as
        // Unknown.
        rawTypes = (rawTypes >> 12) & 0xF;
        switch (rawTypes)
        {
            case 0x8: result.Kind = EntryKind.RegularFile; break;
            case 0x4: result.Kind = EntryKind.Directory; break;
            case 0xA: result.Kind = EntryKind.Symlink; break;
        }

        if (line.StartsWith("StatEntryL:|"))
        {
            if (parts.Length != 6)
                return new StatEntry();
            // GNU %N quotes names and shows symlinks as 'name' -> 'target', so the field is split
            // at "->", and spaces and single quotes are trimmed from each side.
            var arrow = parts[1].IndexOf("->");
            if (arrow == -1)
                result.Name = parts[1].Trim(' ', '\'');
            else
            {
                result.Name = parts[1].Substring(0, arrow).Trim(' ', '\'');
                result.LinkTarget = parts[1].Substring(arrow + 2).Trim(' ', '\'');
            }
        }
        else if (line.StartsWith("StatEntryB:|"))
        {
            // The BSD format has a seventh field, %Y, which is stored as the link target.
            if (parts.Length != 7)
                return new StatEntry();
            result.Name = parts[1];
            result.LinkTarget = parts[6];
        }
        // A line with neither tag keeps a null Name; otherwise the "./" prefix from find is
        // removed.
        if (result.Name?.StartsWith("./") ?? false)
            result.Name = result.Name.Substring(2);

        return result;
    }

    public struct StatEntry
    {
        public EntryKind Kind;
        public string Name;
        public string LinkTarget;
        public long Size;
        public long ModifiedTime;
        public int Mode;

        /// <summary>
        /// Plain narrowing cast of the 64-bit time.
        /// </summary>
        public int ModifiedTimeInt32 { get { return (int)ModifiedTime; } }

        public override string ToString()
        {
            return Name;
        }
    }

    public enum EntryKind
    {
        Unknown, RegularFile, Directory, Symlink
    }

    public enum ShellDialect
    {
        /// <summary>
        /// Unknown is handled like GnuNewlineXargs when building list commands and like any non-BSD
        /// dialect for stat.
        /// </summary>
        Unknown, GnuNewlineXargs, BsdStat, NullXargs, PlainXargs
    }
}
