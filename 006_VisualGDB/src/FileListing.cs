/*
 * Turns long-format directory listings into ListingEntry values and builds the ls command that
 * produces them. BuildListingCommand asks for all entries, with type suffixes and full timestamps.
 * ParseLine reads one output line at a time: it takes the size, modification time and name, and
 * turns the trailing suffix into EntryFlagKind bits.
 */
using System;
using System.Text.RegularExpressions;
public static class FileListing
{
    public struct ListingEntry
    {
        public string EntryName;
        public long EntrySize;
        public System.DateTime ModifiedTime;
        public FileListing.EntryFlagKind EntryFlags;
        public bool IsDirectory{get{return (this.EntryFlags & FileListing.EntryFlagKind.Directory) == FileListing.EntryFlagKind.Directory;}}
        public bool IsLink{get{return (this.EntryFlags & FileListing.EntryFlagKind.Symlink) == FileListing.EntryFlagKind.Symlink;}}
    }
    public static class ListingParser
    {
        /// <summary>
        /// Capture groups: 1 is the size, 2-4 the date, 5-7 the time with the fraction dropped, 8
        /// the offset and 9 the name. The first four fields are skipped.
        /// </summary>
        static readonly Regex listingLineRegex = new Regex("^[^ ]+ +[^ ]+ +[^ ]+ +[^ ]+ +([0-9]+) +([0-9]{4})-([0-9]{2})-([0-9]{2}) +([0-9]{2}):([0-9]{2}):([0-9]{2})\\.[0-9]+ +([0-9+\\-]+) +([^ ].*)$");
        public static FileListing.ListingEntry ParseLine(string line)
        {
            Match match = listingLineRegex.Match(line);
            // A line that does not match, such as a total line, gives a default entry whose
            // EntryName is null.
            if (!match.Success)
                return default(FileListing.ListingEntry);
            string name = match.Groups[9].Value;
            bool hasSuffix = true;
            bool isExecutable = false;
            FileListing.EntryFlagKind flags = FileListing.EntryFlagKind.None2;
            // The name can't be empty here, because the regex requires a non-space first
            // character.
            switch (name[name.Length - 1])
            {
                case '/' : flags = FileListing.EntryFlagKind.Directory;
                    break;
                case '*': isExecutable = true;
                    break;
                // '=', '@' and '|' all set Symlink. '*' only adds Executable, so that entry has no
                // other flag.
                case '=': case '@': case '|': flags = FileListing.EntryFlagKind.Symlink;
                    break;
                default: hasSuffix = false;
                    break;
            }
            if (hasSuffix)
                name = name.Substring(0, name.Length - 1);
            if (isExecutable)
                flags |= FileListing.EntryFlagKind.Executable;
            // The offset in group 8 is not used, so the resulting DateTime has Kind Unspecified.
            System.DateTime modified = new System.DateTime(int.Parse(match.Groups[2].Value), int.Parse(match.Groups[3].Value), int.Parse(match.Groups[4].Value), int.Parse(match.Groups[5].Value), int.Parse(match.Groups[6].Value), int.Parse(match.Groups[7].Value));
            // The link target is cut off after the suffix is removed. For example, "lib ->
            // /usr/lib/" first gets the Directory flag and then becomes "lib".
            int arrowIndex = name.IndexOf(" -> ");
            if (arrowIndex != -1)
                name = name.Substring(0, arrowIndex);
            return new FileListing.ListingEntry(){EntryName = name, EntrySize = long.Parse(match.Groups[1].Value), EntryFlags = flags, ModifiedTime = modified};
        }
        public static string BuildListingCommand(string path, bool dereferenceLinks, bool recursive, bool useMacPortsLs = false)
        {
            // Each single quote becomes '\'' to close the quoting, add an escaped quote and reopen
            // it, so it's becomes 'it'\''s'. A null path gives empty quotes.
            string quotedPath = path?.Replace("'", "'\\''");
            if (useMacPortsLs)
                return string.Format("/opt/local/bin/gls -a{0}Fl{1} --full-time '{2}'", dereferenceLinks ? "L" : "", recursive ? "R" : "", quotedPath);
            return string.Format("ls -a{0}Fl{1} --full-time '{2}'", dereferenceLinks ? "L" : "", recursive ? "R" : "", quotedPath);
        }
    }
    public enum EntryFlagKind: int
    {
        None2 = 0,
        Directory = 1,
        Symlink = 2,
        Executable = 4,
    }
}
