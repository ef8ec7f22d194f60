/*
 * Parses debugger machine-interface output lines into a tree of tuples, lists, constants, bare
 * words and named values, and uses that tree in a debugger session that mostly runs CLI commands
 * whose text and reply parsers come from a workaround database chosen by debugger version.
 * ParseRecord tokenizes a line with the lexer and then ParseTuple, ParseList and ParseValue call
 * one another over token index ranges, using each opening delimiter's PairIndex to skip nested
 * groups. GdbSessionBase must have run DetectGdbFeatures before its lookup methods, because they
 * read command formats from the loaded database. It caches address-to-line and address-to-symbol
 * results until the next attach, and keeps a map from short source names to full paths.
 * GDBFeatures turns a version string into capability flags, and GDBSettings holds the per-session
 * options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// One parser instance owns one lexer, built once with the rules below and reused for every record
/// parsed through it.
/// </summary>
public class MiResultParser {
    public MiOutputLexer Lexer {
        get {
            return this.lexer;
        }
    }

    /// <summary>
    /// The first character becomes Kind. Text up to the first comma becomes Payload, and everything
    /// after it is parsed as one tuple. For example, ^done,value="1" gives Kind '^', Payload "done"
    /// and a tuple holding value. With no comma, Results stays null.
    /// </summary>
    public MiResultParser.MiRecord ParseRecord(string line, bool keepEscapes, bool tolerant) {
        if (string.IsNullOrEmpty(line)) {
            return null;
        }
        // The payload is cut at the first comma, so a payload can never contain a comma.
        int comma = line.IndexOf(',');
        if (comma == -1) {
            return new MiResultParser.MiRecord() {
                Kind = line[0], 
                Payload = line.Substring(1)
            };
        }
        MiResultParser.MiRecord record = new MiResultParser.MiRecord() {
            Kind = line[0], 
            Payload = line.Substring(1, comma - 1)
        };
        // Only the part after the comma goes to the lexer, so PairIndex values and ranges below
        // index that token array, not the line.
        string rest = line.Substring(comma + 1);
        bool hasErrors = false;
        // The flag reaches the lexer inverted: with true, as the session passes it, constants come
        // out decoded. A null token array means the lexer gave up, and the whole record is dropped.
        MiOutputLexer.Token[] tokens = this.lexer.Tokenize(rest, ref hasErrors, !keepEscapes, tolerant);
        if (tokens == null) {
            return null;
        }
        // An empty token array makes last -1, so the loop in ParseTuple never runs and Results is
        // an empty tuple rather than null.
        record.Results = this.ParseTuple(tokens, 0, tokens.Length - 1, ref hasErrors);
        return record;
    }

    /// <summary>
    /// Splits the inclusive range [first, last] at each comma returned by FindTopLevel and turns
    /// every segment into a named or unnamed value. Segments it cannot read set hasErrors and are
    /// skipped, so later segments are still parsed.
    /// </summary>
    private MiResultParser.MiTuple ParseTuple(MiOutputLexer.Token[] tokens, int first, int last, ref bool hasErrors) {
        MiResultParser.MiTuple tuple = new MiResultParser.MiTuple();
        int next;
        // next is always set to a comma index plus one or to last + 1, so the loop ends after the
        // last segment.
        for (int pos = first; pos <= last && pos != -1; pos = next) {
            next = MiOutputLexer.FindTopLevel(tokens, pos, last, ",");
            int end;
            if (next != -1) {
                // Example: for tokens a = 1 , b = 2 at indexes 0 to 6, the comma at 3 gives end 2
                // and next 4, and the second pass finds no comma, so end becomes 6.
                end = next - 1;
                next++;
            } else {
                next = last + 1;
                end = last;
            }
            string name;
            MiResultParser.MiValue value;
            // A segment that is exactly one braced group, with the brace's PairIndex at the
            // segment end, is kept as an unnamed tuple value.
            if (tokens[pos].IsPunctuationChar('{') && tokens[pos].PairIndex == end) {
                name = null;
                value = this.ParseValue(tokens, pos, end, ref hasErrors);
            } else if (pos == end) {
                name = null;
                value = this.ParseValue(tokens, pos, end, ref hasErrors);
            } else {
                // A named result needs a name token of kind e followed by at least two more
                // tokens, '=' and a value, before the tuple's last index.
                if (tokens[pos].Kind != MiOutputLexer.TokenKind.e || pos + 2 > last) {
                    hasErrors = true;
                    continue;
                }
                if (!tokens[pos + 1].IsPunctuation("=")) {
                    hasErrors = true;
                    continue;
                }
                // The name is taken from the token text as the lexer produced it.
                name = tokens[pos].Text;
                value = this.ParseValue(tokens, pos + 2, end, ref hasErrors);
            }
            // Null values are dropped silently here, with no change to hasErrors.
            if (value != null) {
                tuple.OrderedPairs.Add(new MiResultParser.MiNamedValue(name, value));
                if (name != null) {
                    // Entries is keyed by name, so a repeated name keeps only its last value
                    // there. OrderedPairs keeps every pair in order, including repeats and unnamed
                    // ones.
                    tuple.Entries[name] = value;
                }
            }
        }
        return tuple;
    }

    /// <summary>
    /// Splits the range at commas the same way ParseTuple does, but every element is parsed as a
    /// value, so name=value elements become MiNamedValue items instead of tuple entries.
    /// </summary>
    private MiResultParser.MiList ParseList(MiOutputLexer.Token[] tokens, int first, int last, ref bool hasErrors) {
        MiResultParser.MiList list = new MiResultParser.MiList();
        int next;
        for (int pos = first; pos <= last && pos != -1; pos = next) {
            // The comma-matching delegate is created on first use and stored in a static field, so
            // later calls reuse it.
            next = MiOutputLexer.FindTopLevelMatch(tokens, pos, last, MiResultParser.DelimiterHelpers.Matcher ?? (MiResultParser.DelimiterHelpers.Matcher = new MiOutputLexer.TokenMatcher(MiResultParser.DelimiterHelpers.Instance.IsComma)));
            int end;
            if (next != -1) {
                end = next - 1;
                next++;
            } else {
                next = last + 1;
                end = last;
            }
            // An element that yields null is left out of Items, so the list can be shorter than
            // the number of elements in the text.
            MiResultParser.MiValue value = this.ParseValue(tokens, pos, end, ref hasErrors);
            if (value != null) {
                list.Items.Add(value);
            }
        }
        return list;
    }

    /// <summary>
    /// Reads values one after another across [first, last]. A single value is returned as is. Two
    /// or more are wrapped in an MiList in reading order, so "a" "b" comes back as [a, b].
    /// </summary>
    private MiResultParser.MiValue ParseValue(MiOutputLexer.Token[] tokens, int first, int last, ref bool hasErrors) {
        MiResultParser.MiValue result = null;
        MiResultParser.MiList combined = null;
        int next;
        for (int pos = first; pos != -1 && pos <= last; pos = next) {
            MiResultParser.MiValue value;
            // A brace or bracket is parsed as one nested group, and next jumps to the token after
            // its closing partner.
            if (tokens[pos].IsPunctuationChar('{')) {
                if (tokens[pos].PairIndex == -1) {
                    hasErrors = true;
                    return null;
                }
                // An opening delimiter without a partner (PairIndex -1) aborts the whole value
                // with null and marks hasErrors.
                next = tokens[pos].PairIndex + 1;
                value = this.ParseTuple(tokens, pos + 1, tokens[pos].PairIndex - 1, ref hasErrors);
            } else if (tokens[pos].IsPunctuationChar('[')) {
                if (tokens[pos].PairIndex == -1) {
                    hasErrors = true;
                    return null;
                }
                next = tokens[pos].PairIndex + 1;
                value = this.ParseList(tokens, pos + 1, tokens[pos].PairIndex - 1, ref hasErrors);
            } else {
                // The case is chosen by the kind of the range's first token; kind e starts a name
                // or bare word, and kinds g and h are taken as constants.
                switch (tokens[first].Kind) {
                    case MiOutputLexer.TokenKind.e: {
                        int equalsPos = pos + 1;
                        // equalsPos < last makes sure at least one token follows the '='. Only
                        // then is the rest read as a named value.
                        if (equalsPos < last && tokens[equalsPos].IsPunctuation("=")) {
                            MiResultParser.MiValue inner = this.ParseValue(tokens, equalsPos + 1, last, ref hasErrors);
                            if (inner == null) {
                                return null;
                            }
                            value = new MiResultParser.MiNamedValue(tokens[pos].Text, inner);
                            // A named value swallows everything up to last, because its inner
                            // ParseValue has already read that span.
                            next = last + 1;
                        } else {
                            // Without a following '=' the name token stands alone as a bare word,
                            // and reading goes on with the next token.
                            next = pos + 1;
                            value = new MiResultParser.MiBareWord(tokens[pos].Text);
                        }
                        break;
                    }
                    case MiOutputLexer.TokenKind.g:
                    case MiOutputLexer.TokenKind.h:
                        next = pos + 1;
                        value = new MiResultParser.MiConstant(tokens[pos].Text);
                        break;
                    default:
                        // Any other token kind discards the whole value, including values already
                        // read earlier in this range.
                        return null;
                }
            }
            if (value == null) {
                hasErrors = true;
            } else if (result == null) {
                result = value;
            } else {
                // The second value turns the single result into a list. That list then collects
                // each further value.
                if (combined == null) {
                    combined = new MiResultParser.MiList();
                    combined.Items = new List<MiResultParser.MiValue>() {
                        result
                    };
                    result = combined;
                }
                combined.Items.Add(value);
            }
        }
        return result;
    }

    /// <summary>
    /// The lexer is built from LexerRules, so names may contain only the characters listed there,
    /// and only braces and brackets pair up.
    /// </summary>
    private MiOutputLexer lexer = new MiOutputLexer(new MiResultParser.LexerRules());

    /// <summary>
    /// Base of the value tree. AsString returns null unless a subclass holds plain text, so callers
    /// that need text get null for tuples, lists and named values.
    /// </summary>
    public class MiValue {
        public virtual string AsString() {
            return null;
        }
    }

    public class MiTuple : MiResultParser.MiValue {
        /// <summary>
        /// Prints only Entries, so unnamed pairs and overwritten repeats in OrderedPairs do not
        /// appear.
        /// </summary>
        public override string ToString() {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, MiResultParser.MiValue> entry in this.Entries) {
                parts.Add(entry.Key.ToString() + " = " + entry.Value.ToString());
            }
            return "{" + string.Join(", ", parts.ToArray()) + "}";
        }

        /// <summary>
        /// Walks a dot-separated path through nested tuples by entry name; "frame.addr" reads frame
        /// and then its addr entry. It returns null as soon as a step is missing or the current
        /// value is not a tuple, so list contents cannot be reached this way.
        /// </summary>
        public MiResultParser.MiValue GetByPath(string path) {
            MiResultParser.MiValue current = this;
            MiResultParser.MiValue found = null;
            foreach (string part in path.Split(new char[] {
                '.'
            })) {
                MiResultParser.MiTuple tuple = current as MiResultParser.MiTuple;
                if (tuple == null) {
                    return null;
                }
                tuple.Entries.TryGetValue(part, out found);
                current = found;
            }
            return found;
        }

        /// <summary>
        /// Returns text only when the path ends at a constant or bare word. Any other value gives
        /// null through AsString.
        /// </summary>
        public string GetValueText(string path) {
            MiResultParser.MiValue value = this.GetByPath(path);
            if (value == null) {
                return null;
            }
            return value.AsString();
        }

        /// <summary>
        /// For a tuple, the tuple's own OrderedPairs list is returned, so changes to it change the
        /// tuple. For a list, a new list is built, and items without a name are wrapped with a null
        /// Name.
        /// </summary>
        public List<MiResultParser.MiNamedValue> GetResultsByPath(string path) {
            MiResultParser.MiValue value = this.GetByPath(path);
            if (value == null) {
                return null;
            }
            if (value is MiResultParser.MiTuple) {
                // This hands back the field itself, not a copy.
                return (value as MiResultParser.MiTuple).OrderedPairs;
            }
            if (value is MiResultParser.MiList) {
                // Items that are already MiNamedValue are added as they are, keeping their names.
                List<MiResultParser.MiNamedValue> results = new List<MiResultParser.MiNamedValue>();
                foreach (MiResultParser.MiValue item in (value as MiResultParser.MiList).Items) {
                    if (item is MiResultParser.MiNamedValue) {
                        results.Add(item as MiResultParser.MiNamedValue);
                    } else {
                        results.Add(new MiResultParser.MiNamedValue(null, item));
                    }
                }
                return results;
            }
            return null;
        }

        /// <summary>
        /// Returns the values without names: pair values for a tuple, or the list's own Items for a
        /// list. Any other value or a missing path gives null.
        /// </summary>
        public IEnumerable<MiResultParser.MiValue> GetItemsByPath(string path) {
            MiResultParser.MiValue value = this.GetByPath(path);
            if (value == null) {
                return null;
            }
            if (value is MiResultParser.MiTuple) {
                List<MiResultParser.MiValue> items = new List<MiResultParser.MiValue>();
                foreach (MiResultParser.MiNamedValue pair in (value as MiResultParser.MiTuple).OrderedPairs) {
                    items.Add(pair.Value);
                }
                return items;
            }
            if (value is MiResultParser.MiList) {
                return (value as MiResultParser.MiList).Items;
            }
            return null;
        }

        /// <summary>
        /// Missing text and text that int.TryParse rejects both give defaultValue. Hex text such as
        /// "0x10" is rejected and also gives the default.
        /// </summary>
        public int GetIntOrDefault(string path, int defaultValue) {
            string text = this.GetValueText(path);
            if (text == null) {
                return defaultValue;
            }
            int result;
            if (!int.TryParse(text, out result)) {
                return defaultValue;
            }
            return result;
        }

        /// <summary>
        /// Parse failures leave 0, so a missing value cannot be told apart from a real zero here.
        /// </summary>
        public ulong GetULong(string path) {
            ulong result;
            this.TryGetULong(path, out result);
            return result;
        }

        /// <summary>
        /// Only a lowercase "0x" prefix switches to hex: "0x1000" gives 4096, while "4096" is read
        /// as decimal. A "0X" prefix fails both parses.
        /// </summary>
        public bool TryGetULong(string path, out ulong value) {
            string text = this.GetValueText(path);
            value = 0;
            if (text == null) {
                return false;
            }
            // The prefix is cut off because AllowHexSpecifier accepts hex digits only, without a
            // prefix.
            if (text.StartsWith("0x")) {
                return ulong.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, null, out value);
            }
            return ulong.TryParse(text, out value);
        }

        /// <summary>
        /// Name lookup used by GetByPath. For each name it holds only the last value parsed.
        /// </summary>
        public Dictionary<string, MiResultParser.MiValue> Entries = new Dictionary<string, MiResultParser.MiValue>();
        /// <summary>
        /// Every pair in source order, including unnamed values, for callers that need order or
        /// repeated names.
        /// </summary>
        public List<MiResultParser.MiNamedValue> OrderedPairs = new List<MiResultParser.MiNamedValue>();
    }

    public class MiList : MiResultParser.MiValue {
        public override string ToString() {
            List<string> parts = new List<string>();
            foreach (MiResultParser.MiValue item in this.Items) {
                parts.Add(item.ToString());
            }
            return "[" + String.Join(", ", parts.ToArray()) + "]";
        }

        public List<MiResultParser.MiValue> Items = new List<MiResultParser.MiValue>();
    }

    /// <summary>
    /// Holds a constant's text as the lexer returned it; whether escapes were decoded depends on
    /// the keepEscapes flag given to ParseRecord.
    /// </summary>
    public class MiConstant : MiResultParser.MiValue {
        public MiConstant(string text) {
            this.Text = text;
        }

        public override string ToString() {
            return this.Text;
        }

        public override string AsString() {
            return this.Text;
        }

        public string Text;
    }

    /// <summary>
    /// Holds a name token that had no '=' after it.
    /// </summary>
    public class MiBareWord : MiResultParser.MiValue {
        public MiBareWord(string text) {
            this.Text = text;
        }

        public override string ToString() {
            return this.Text;
        }

        public override string AsString() {
            return this.Text;
        }

        public string Text;
    }

    /// <summary>
    /// A name paired with a value. It is created for named elements inside lists and values, and as
    /// the pair type in MiTuple.OrderedPairs.
    /// </summary>
    public class MiNamedValue : MiResultParser.MiValue {
        public MiNamedValue(string name, MiResultParser.MiValue value) {
            this.Name = name;
            this.Value = value;
        }

        public override string ToString() {
            return string.Format("{0} = {1}", this.Name, this.Value.ToString());
        }

        /// <summary>
        /// A named value has no plain text of its own, so GetValueText on it returns null.
        /// </summary>
        public override string AsString() {
            return null;
        }

        public string Name;
        public MiResultParser.MiValue Value;
    }

    /// <summary>
    /// Results stays null for records without a comma or when the lexer returned no tokens.
    /// GetResult checks for that before it walks a path.
    /// </summary>
    public class MiRecord {
        public MiResultParser.MiValue GetResult(string path) {
            if (this.Results == null) {
                return null;
            }
            return this.Results.GetByPath(path);
        }

        /// <summary>
        /// First character of the line, as split off by ParseRecord.
        /// </summary>
        public char Kind;
        public string Payload;
        public MiResultParser.MiTuple Results;
    }
    
    /// <summary>
    /// Character sets given to the lexer for names and for paired delimiters.
    /// </summary>
    private class LexerRules : MiOutputLexer.ILexerRules {
        public string AllowedNameChars {
            get {
                // Letters, digits, underscore and hyphen, so names such as thread-id stay one
                // token.
                return "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-";
            }
        }
        public string OpenDelimiters {
            get {
                return "{[";
            }
        }

        public string CloseDelimiters {
            get {
                return "}]";
            }
        }
    }
    
    /// <summary>
    /// Holds one shared instance and a lazily created matcher, so ParseList does not build a new
    /// delegate on every call.
    /// </summary>
    [Serializable]
    private sealed class DelimiterHelpers {
        public static readonly MiResultParser.DelimiterHelpers Instance = new MiResultParser.DelimiterHelpers();
        public static MiOutputLexer.TokenMatcher Matcher;

        /// <summary>
        /// Matches only a punctuation token whose text is ",".
        /// </summary>
        internal bool IsComma(MiOutputLexer.Token token) {
            return token.IsPunctuation(",");
        }
    }
}
/// <summary>
/// A debugger session that resolves symbols, lines, frames, signals, catchpoints, typedefs and
/// section checks mostly by running CLI commands. The command text and reply parsing come from the
/// workaround database. Results from address lookups are kept in a LookupCache that is cleared on
/// every attach.
/// </summary>
public abstract class GdbSessionBase : MiSession {
    /// <summary>
    /// Loaded in DetectGdbFeatures for the detected version; most lookup methods read their command
    /// formats from it, so they need that call to have run first.
    /// </summary>
    private GDBController.GDBWorkaroundDatabase workarounds;
    /// <summary>
    /// Set only after a refresh that got a files result, and reset on attach, so the file list is
    /// fetched at most once per attach.
    /// </summary>
    private bool sourceFilesLoaded;
    private GdbSessionBase.LookupCache lookupCache = new GdbSessionBase.LookupCache();
    
    public IEnumerable<KeyValuePair<string, string>> FullPathMap {
        get {
            return this.fullPaths;
        }
    }
    /// <summary>
    /// A new attach may load a different program, so the file list is marked stale and all cached
    /// lines and symbols are dropped.
    /// </summary>
    protected override void OnAttached() {
        this.sourceFilesLoaded = false;
        this.lookupCache.Clear();
    }

    public IEnumerable<string> SourceFiles {
        get {
            return this.sourceFiles;
        }
    }
    
    /// <summary>
    /// Lets derived sessions store a location they already know, so a later GetLineForAddress for
    /// that address needs no debugger command.
    /// </summary>
    protected void CacheLocation(string file, int line, ulong address) {
        this.lookupCache.AddLine(file, line, address);
    }

    /// <summary>
    /// Stores a known symbol and offset for an address; the offset is kept in the entry's Address
    /// field.
    /// </summary>
    protected void CacheSymbol(ulong address, string name, uint offset) {
        this.lookupCache.AddSymbol(address, name, offset);
    }
    
    /// <summary>
    /// Maps a source name as the debugger reports it to its full path. RefreshSourceFiles swaps in
    /// a new dictionary instead of editing this one.
    /// </summary>
    private Dictionary<string, string> fullPaths = new Dictionary<string, string>();
    
    /// <summary>
    /// Only holds files reported without a full name; files that have one go to fullPaths instead.
    /// </summary>
    private List<string> sourceFiles = new List<string>();
    
    /// <summary>
    /// Runs -file-list-exec-source-files once per attach and reads its files result, which may come
    /// as a list or a tuple of entries with file and fullname. Early returns leave
    /// sourceFilesLoaded false, so a later call tries again.
    /// </summary>
    protected virtual void RefreshSourceFiles() {
        // With relative paths only, no list is fetched and HasRegister returns names unchanged
        // unless fullPaths already holds them.
        if (this.sourceFilesLoaded || this.Settings.UseRelativePathsOnly) {
            return;
        }
        MiResultParser.MiRecord record = this.ExecuteDoneCommand("-file-list-exec-source-files", new object[0]);
        if (record == null) {
            return;
        }
        MiResultParser.MiValue files = record.GetResult("files");
        if (files == null) {
            return;
        }
        // The list is emptied only after a files result arrived; a failed command keeps the
        // previous list.
        this.sourceFiles.Clear();
        // Starts from a copy of the old map, so names mapped earlier stay mapped and a newer full
        // name replaces an older one.
        Dictionary<string, string> newFullPaths = new Dictionary<string, string>(this.fullPaths);
        Dictionary<string, bool> seen = new Dictionary<string, bool>();
        MiResultParser.MiList fileList = files as MiResultParser.MiList;
        if (fileList != null) {
            foreach (MiResultParser.MiValue item in fileList.Items) {
                MiResultParser.MiTuple entry = item as MiResultParser.MiTuple;
                if (entry != null) {
                    string file = entry.GetValueText("file");
                    string fullName = entry.GetValueText("fullname");
                    if (file != null) {
                        // Files without a full name are listed once each; seen removes repeats
                        // within this response.
                        if (fullName == null) {
                            if (!seen.ContainsKey(file)) {
                                seen[file] = true;
                                this.sourceFiles.Add(file);
                            }
                        } else {
                            // A repeated file name keeps the last full name in the response.
                            newFullPaths[file] = fullName;
                        }
                    }
                }
            }
        } else {
            // The same entry handling as above, for a response where files is a tuple whose pair
            // values are the entries.
            MiResultParser.MiTuple fileTuple = files as MiResultParser.MiTuple;
            if (fileTuple != null) {
                foreach (MiResultParser.MiNamedValue pair in fileTuple.OrderedPairs) {
                    MiResultParser.MiTuple entry = pair.Value as MiResultParser.MiTuple;
                    if (entry != null) {
                        string file = entry.GetValueText("file");
                        string fullName = entry.GetValueText("fullname");
                        if (file != null) {
                            if (fullName == null) {
                                if (!seen.ContainsKey(file)) {
                                    seen[file] = true;
                                    this.sourceFiles.Add(file);
                                }
                            } else {
                                newFullPaths[file] = fullName;
                            }
                        }
                    }
                }
            }
        }
        // The new map is assigned only after parsing is complete, so a reader sees either the old
        // map or the finished new one.
        this.sourceFilesLoaded = true;
        this.fullPaths = newFullPaths;
    }
    
    /// <summary>
    /// Returns the full path mapped to a file name. On a miss it refreshes the source list once per
    /// attach and tries again, and if still unknown it returns the name unchanged.
    /// </summary>
    protected string HasRegister(string file) {
        string fullPath;
        if (this.fullPaths.TryGetValue(file, out fullPath)) {
            return fullPath;
        }
        this.RefreshSourceFiles();
        if (this.fullPaths.TryGetValue(file, out fullPath)) {
            return fullPath;
        }
        return file;
    }

    /// <summary>
    /// After the base detection has set Version, loads the workaround database from a
    /// WorkaroundDatabase folder next to the running assembly.
    /// </summary>
    protected override void DetectGdbFeatures() {
        base.DetectGdbFeatures();
        this.workarounds = GDBController.GDBWorkaroundDatabase.Load(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\WorkaroundDatabase", this.Version);
    }
    
    /// <summary>
    /// Joins all output lines with spaces and turns newlines into spaces, so the database parser
    /// sees one line of text. Any exception, including a missing database, gives false with address
    /// 0.
    /// </summary>
    public bool TryGetSymbolAddress(string symbol, out ulong address) {
        address = 0;
        try {
            MiResponse response = this.ExecuteCliCommandChecked(this.workarounds.GetSymbolAddr.CommandFormat, new object[] {
                symbol
            });
            if (response == null) {
                return false;
            }
            string text = string.Join(" ", response.OutputLines.ToArray()).Replace('\n', ' ');
            return this.workarounds.GetSymbolAddr.Parse(text, out address);
        } catch (Exception) {
            return false;
        }
    }
    
    /// <summary>
    /// transientFailure stays true unless a response arrived. It is true on a null response or an
    /// exception, which tells the cache not to store the result and to ask again next time.
    /// </summary>
    private string LookupSymbolByAddress(ulong address, out ulong offset, out bool transientFailure) {
        offset = 0;
        transientFailure = true;
        try {
            MiResponse response = this.ExecuteCliCommandChecked(this.workarounds.FindSymbolByAddr.CommandFormat, new object[] {
                address
            });
            if (response == null) {
                return null;
            }
            string text = string.Join(" ", response.OutputLines.ToArray()).Replace('\n', ' ');
            // From here on a null result is a real answer from the debugger and will be cached.
            transientFailure = false;
            return this.workarounds.FindSymbolByAddr.Parse(address, text, out offset);
        } catch (Exception) {
            return null;
        }
    }

    /// <summary>
    /// Served from the cache when possible; offset is the distance from the symbol start that was
    /// stored with it.
    /// </summary>
    public string GetSymbolName(ulong address, out ulong offset) {
        return this.lookupCache.GetSymbolCached(address, out offset, this.LookupSymbolByAddress);
    }
    
    /// <summary>
    /// Gives the start and end address of code for a source line; zero addresses and false on any
    /// failure.
    /// </summary>
    public virtual bool TryGetLineAddress(string file, int line, out ulong startAddress, out ulong endAddress) {
        startAddress = 0;
        endAddress = 0;
        try {
            MiResponse response = this.ExecuteCliCommandChecked(this.workarounds.GetLineAddr.CommandFormat, new object[] {
                file, line
            });
            if (response == null) {
                return false;
            }
            string text = string.Join(" ", response.OutputLines.ToArray()).Replace('\n', ' ');
            return this.workarounds.GetLineAddr.Parse(text, out startAddress, out endAddress);
        } catch (Exception) {
            return false;
        }
    }
    
    /// <summary>
    /// Any exception becomes a default FileAndLine. GetLineCached stores that result as well, so a
    /// failed lookup is not repeated until the cache is cleared.
    /// </summary>
    private VisualGDBExtensibility.FileAndLine LookupLineByAddress(ulong address) {
        try {
            MiResponse response = this.ExecuteCliCommandChecked(this.workarounds.FindLineByAddr.CommandFormat, new object[] {
                address
            });
            return this.ParseLineResponse(response);
        } catch {
            return default(VisualGDBExtensibility.FileAndLine);
        }
    }
    
    /// <summary>
    /// The file name from the reply is passed through HasRegister, so callers get a full path when
    /// the source list has one.
    /// </summary>
    private VisualGDBExtensibility.FileAndLine ParseLineResponse(MiResponse response) {
        if (response == null) {
            return default(VisualGDBExtensibility.FileAndLine);
        }
        string text = string.Join(" ", response.OutputLines.ToArray()).Replace('\n', ' ');
        string file;
        int line;
        if (!this.workarounds.FindLineByAddr.Parse(text, out file, out line)) {
            return default(VisualGDBExtensibility.FileAndLine);
        }
        file = this.HasRegister(file);
        return new VisualGDBExtensibility.FileAndLine(file, line);
    }

    public VisualGDBExtensibility.FileAndLine GetLineForAddress(ulong address) {
        return this.lookupCache.GetLineCached(address, this.LookupLineByAddress);
    }

    /// <summary>
    /// Tries "info line" with the given location text first. If that throws or gives an invalid
    /// result, it falls back to the cached lookup of fallbackAddress.
    /// </summary>
    public VisualGDBExtensibility.FileAndLine GetLocation(string location, ulong fallbackAddress) {
        try {
            MiResponse response = this.ExecuteCliCommandChecked("info line " + location, new object[0]);
            VisualGDBExtensibility.FileAndLine line = this.ParseLineResponse(response);
            if (line.IsValid) {
                return line;
            }
        } catch {
        }
        return this.GetLineForAddress(fallbackAddress);
    }
    
    /// <summary>
    /// Runs the database's module-list command and parses all output lines; null on a null response
    /// or any exception.
    /// </summary>
    public virtual List<MiSession.Symbol> ListModules() {
        try {
            MiResponse response = this.ExecuteCliCommandChecked(this.workarounds.ListModules.ListCommand, new object[0]);
            if (response == null) {
                return null;
            }
            return this.workarounds.ListModules.Parse(response.OutputLines.ToArray());
        } catch (Exception) {
            return null;
        }
    }
    
    /// <summary>
    /// Builds a level-0 frame from an address alone: function name from the symbol cache, file and
    /// line from the line cache. The symbol offset is not used.
    /// </summary>
    public override MiSession.StackFrame2 FrameFromAddress(ulong address) {
        ulong offset;
        MiSession.StackFrame2 frame = new MiSession.StackFrame2() {
            Address = address, 
            Function = this.GetSymbolName(address, out offset), 
            Level = 0
        };
        VisualGDBExtensibility.FileAndLine line = this.GetLineForAddress(address);
        frame.FullName = line.File;
        frame.Line = line.Line;
        return frame;
    }
    
    /// <summary>
    /// Selects the thread unless single-threaded mode is forced. It tries the database frame-info
    /// command while that is still marked supported. If that does not succeed, it evaluates $fp for
    /// the thread and frame and returns a frame with only Address set. Returns null when both fail.
    /// </summary>
    public GdbSessionBase.StackFrame2 GetFrame(int threadId, int frameIndex, bool resolveFunction = false) {
        try {
            if (!this.Settings.ForceSingleThreadedMode) {
                this.SelectThread(GdbSession.ThreadContext.FromExplicitId(threadId));
            }
            MiResponse response = null;
            // Once the $fp fallback has worked, this stays false for the rest of the session and
            // the frame-info command is not tried again.
            if (this.frameInfoCommandSupported) {
                response = this.ExecuteCliCommand(this.workarounds.GetFrameInfo.CommandTemplate, new object[] {
                    frameIndex
                });
            }
            if (response != null && response.Succeeded) {
                GdbSessionBase.StackFrame2 frame = this.workarounds.GetFrameInfo.Parse(response.OutputLines);
                // A nonzero Flags value is resolved as an address into FunctionName, but only when
                // the caller asked for it.
                if (frame.Flags != 0 & resolveFunction) {
                    ulong offset;
                    frame.FunctionName = this.GetSymbolName(frame.Flags, out offset);
                }
                return frame;
            }
            MiResultParser.MiRecord record = this.ExecuteDoneCommand("-data-evaluate-expression --thread {0} --frame {1} $fp", new object[] {
                threadId, frameIndex
            });
            if (record != null && record.Results != null) {
                ulong framePointer = record.Results.GetULong("value");
                if (framePointer != 0) {
                    // A fallback that gave a nonzero frame pointer switches off the frame-info
                    // command for later calls.
                    this.frameInfoCommandSupported = false;
                    return new GdbSessionBase.StackFrame2() {
                        Address = framePointer
                    };
                }
            }
        } catch {
        }
        return null;
    }
    
    /// <summary>
    /// One-way switch for the session: it starts true and only GetFrame ever sets it false.
    /// </summary>
    private bool frameInfoCommandSupported = true;
    
    /// <summary>
    /// Returns an empty array instead of null on a null response or any exception, so callers can
    /// loop over it without a check.
    /// </summary>
    protected GdbSessionBase.SignalInfo[] GetSignals() {
        try {
            MiResponse response = this.ExecuteCliCommandChecked(this.workarounds.InfoSignals.ListCommand, new object[0]);
            if (response != null) {
                return this.workarounds.InfoSignals.Parse(response.OutputLines);
            }
        } catch {
        }
        return new GdbSessionBase.SignalInfo[0];
    }
    
    internal bool SetSignalHandling(string signal, bool? stop, bool? print, bool? pass) {
        string command;
        // Version.IsTagged picks the LLDB-style "process handle -s/-n/-p" form over "handle ...
        // stop/print/pass"; options left null are not sent, so the debugger keeps its current
        // setting.
        if (!this.Version.IsTagged) {
            // Example: SIGINT with stop true, print null and pass false gives "handle SIGINT stop
            // nopass". The tagged form gives "process handle -s true -p false SIGINT".
            command = "handle " + signal;
            if (stop.HasValue) {
                command += stop.Value ? " stop" : " nostop";
            }
            if (print.HasValue) {
                command += print.Value ? " print" : " noprint";
            }
            if (pass.HasValue) {
                command += pass.Value ? " pass" : " nopass";
            }
        } else {
            command = "process handle";
            if (stop.HasValue) {
                command = command + " -s " + (stop.Value ? "true" : "false");
            }
            if (print.HasValue) {
                command = command + " -n " + (print.Value ? "true" : "false");
            }
            if (pass.HasValue) {
                command = command + " -p " + (pass.Value ? "true" : "false");
            }
            command = command + " " + signal;
        }
        // Uses the unchecked command call and reports success only from Succeeded; a null response
        // counts as failure.
        MiResponse response = this.ExecuteCliCommand(command, new object[0]);
        return response != null && response.Succeeded;
    }

    /// <summary>
    /// Returns the number captured by the first output line that matches the reply template's first
    /// group; -1 if nothing matches or anything throws, including an int.Parse failure.
    /// </summary>
    protected int CreateCatchpoint(string eventName) {
        try {
            MiResponse response = this.ExecuteCliCommandChecked(this.workarounds.CreateCatchpoint.Command, new object[] {
                eventName
            });
            if (response == null) {
                return -1;
            }
            foreach (string line in response.OutputLines) {
                Match match = this.workarounds.CreateCatchpoint.ReplyTemplate.Match(line);
                if (match.Success) {
                    return int.Parse(match.Groups[1].ToString());
                }
            }
        } catch {
        }
        return -1;
    }

    /// <summary>
    /// A null command in the database means the debugger cannot do this, so null is returned
    /// without running anything. Otherwise the first matching output line gives the trimmed text of
    /// the configured result group.
    /// </summary>
    public string ResolveTypedef(string typeName) {
        try {
            if (this.workarounds.ResolveTypedef.Command == null) {
                return null;
            }
            MiResponse response = this.ExecuteCliCommandCheckedWithToken(this.workarounds.ResolveTypedef.Command, new object[] {
                typeName
            });
            if (response == null) {
                return null;
            }
            foreach (string line in response.OutputLines) {
                Match match = this.workarounds.ResolveTypedef.ReplyTemplate.Match(line);
                if (match.Success) {
                    return match.Groups[this.workarounds.ResolveTypedef.idxResultGroupNumber].Value.Trim();
                }
            }
            return null;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Each output line is trimmed and then matched; lines that do not match are skipped. Returns
    /// null when the command is not defined, when the response is null or on any exception.
    /// </summary>
    public GdbSessionBase.SectionStatus[] CompareSections() {
        try {
            if (this.workarounds.CompareSections.Command == null) {
                return null;
            }
            MiResponse response = this.ExecuteCliCommandChecked(this.workarounds.CompareSections.Command, new object[0]);
            if (response == null) {
                return null;
            }
            List<GdbSessionBase.SectionStatus> sections = new List<GdbSessionBase.SectionStatus>();
            foreach (string line in response.OutputLines) {
                Match match = this.workarounds.CompareSections.SectionLineRegex.Match(line.Trim());
                if (match.Success) {
                    // A section counts as matching only when its status group is exactly the
                    // database's MatchStatus text.
                    sections.Add(new GdbSessionBase.SectionStatus() {
                        Name6 = match.Groups[this.workarounds.CompareSections.idxSectionName].Value, 
                        IsMatch = match.Groups[this.workarounds.CompareSections.idxStatus].Value == this.workarounds.CompareSections.MatchStatus
                    });
                }
            }
            return sections.ToArray();
        } catch {
            return null;
        }
    }

    protected GdbSessionBase(MiPatterns patterns) : base(patterns) {
    }

    /// <summary>
    /// Two address-keyed caches, one for source lines and one for symbols. AddLine and AddSymbol
    /// lock the dictionary they write to while adding.
    /// </summary>
    private class LookupCache {
        /// <summary>
        /// A dictionary is emptied entirely once it holds more than this, that is at 1025 entries
        /// on the next lookup; no single entry is evicted.
        /// </summary>
        private const int MaxEntries = 1024;

        public void Clear() {
            this.lines.Clear();
            this.symbols.Clear();
        }

        /// <summary>
        /// On a miss the result of lookup is stored whatever it is, including a default FileAndLine
        /// from a failed lookup.
        /// </summary>
        public VisualGDBExtensibility.FileAndLine GetLineCached(ulong address, Func<ulong, VisualGDBExtensibility.FileAndLine> lookup) {
            if (this.lines.Count > MaxEntries) {
                this.lines.Clear();
            }
            VisualGDBExtensibility.FileAndLine line;
            if (!this.lines.TryGetValue(address, out line)) {
                line = lookup(address);
                this.lines[address] = line;
            }
            return line;
        }

        /// <summary>
        /// On a miss it calls lookup and stores the result only when transientFailure is false, so
        /// null responses and exceptions are retried later. The offset comes from the entry's
        /// Address field.
        /// </summary>
        public string GetSymbolCached(ulong address, out ulong offset, GdbSessionBase.LookupCache.SymbolLookup lookup) {
            if (this.symbols.Count > MaxEntries) {
                this.symbols.Clear();
            }
            GdbSessionBase.LookupCache.SymbolEntry entry;
            if (!this.symbols.TryGetValue(address, out entry)) {
                bool transientFailure;
                // The offset is written straight into the struct's Address field.
                entry.Name4 = lookup(address, out entry.Address, out transientFailure);
                if (!transientFailure) {
                    this.symbols[address] = entry;
                }
            }
            offset = entry.Address;
            return entry.Name4;
        }

        public void AddLine(string file, int line, ulong address) {
            System.Collections.Generic.Dictionary<ulong, VisualGDBExtensibility.FileAndLine> syncRoot = this.lines;
            System.Threading.Monitor.Enter(syncRoot);
            try {
                this.lines[address] = new VisualGDBExtensibility.FileAndLine(file, line);
            } finally {
                System.Threading.Monitor.Exit(syncRoot);
            }
        }

        public void AddSymbol(ulong address, string name, uint offset) {
            System.Collections.Generic.Dictionary<ulong, GdbSessionBase.LookupCache.SymbolEntry> syncRoot = this.symbols;
            System.Threading.Monitor.Enter(syncRoot);
            try {
                this.symbols[address] = new GdbSessionBase.LookupCache.SymbolEntry() {
                    Name4 = name, 
                    Address = offset
                };
            } finally {
                System.Threading.Monitor.Exit(syncRoot);
            }
        }

        private Dictionary<ulong, VisualGDBExtensibility.FileAndLine> lines = new Dictionary<ulong, VisualGDBExtensibility.FileAndLine>();
        
        private Dictionary<ulong, GdbSessionBase.LookupCache.SymbolEntry> symbols = new Dictionary<ulong, GdbSessionBase.LookupCache.SymbolEntry>();
        
        /// <summary>
        /// Signature that LookupSymbolByAddress fits; transientFailure decides whether the result
        /// may be cached.
        /// </summary>
        public delegate string SymbolLookup(ulong address, out ulong offset, out bool transientFailure);
        
        /// <summary>
        /// Address here holds the offset from the symbol start, as both AddSymbol and
        /// GetSymbolCached use it.
        /// </summary>
        private struct SymbolEntry {
            public string Name4;
            public ulong Address;
        }
    }

    public struct SymbolLocation {
        public override string ToString() {
            // x8 pads to at least eight hex digits, so name argc at address 0x7ffe prints as "argc
            // at 0x00007ffe".
            return string.Format("{0} at 0x{1:x8}", this.Name5, this.Address);
        }

        public string Name5;
        public ulong Address;
    }

    public class StackFrame2 {
        /// <summary>
        /// Address minus FrameSize, clamped to 0: Address 0x1000 with FrameSize 0x100 gives 3840.
        /// </summary>
        public int Distance {
            get {
                if (this.Address <= this.FrameSize) {
                    return 0;
                }
                return (int) (this.Address - this.FrameSize);
            }
        }
        /// <summary>
        /// Taking one away before the minimum makes a zero limit wrap to ulong.MaxValue, so zero
        /// limits are ignored. CodeLimit 0, StackLimit 0x200 and DataLimit 0x100 give 0xFF + 1 =
        /// 0x100. With all three zero the sum wraps back to 0.
        /// </summary>
        public ulong FrameSize {
            get {
                return Math.Min(Math.Min(this.CodeLimit - 1, this.StackLimit - 1), this.DataLimit - 1) + 1;
            }
        }
        public ulong StartAddress {
            get {
                return this.Address;
            }
        }
        public override string ToString() {
            return string.Format("Frame at 0x{0:x}", this.Address);
        }

        /// <summary>
        /// True when any bit of the given flags is set, so passing None always gives false.
        /// </summary>
        public bool HasAttribute(GdbSessionBase.FrameAttributes attribute) {
            return (this.Attributes & attribute) != 0;
        }

        public ulong Address;
        public ulong CodeLimit;
        public ulong StackLimit;
        public ulong DataLimit;
        public ulong Offset;
        /// <summary>
        /// GetFrame treats a nonzero value here as an address to resolve into FunctionName.
        /// </summary>
        public ulong Flags;
        public GdbSessionBase.SymbolLocation[] Arguments;
        public GdbSessionBase.FrameAttributes Attributes;
        public string FunctionName;
    }

    public struct SignalInfo {
        /// <summary>
        /// For each of stop, print and pass, a value in change that differs is copied in and
        /// counted as a change. When selfIsPendingChange is false, the options change leaves alone
        /// are cleared to null, so only the differences remain. Example: Stop true merged with
        /// change Stop true clears Stop when false and keeps it when true. As a struct method it
        /// changes the variable it is called on.
        /// </summary>
        public bool MergeWith(GdbSessionBase.SignalInfo change, bool selfIsPendingChange) {
            bool changed = false;
            if (change.Stop.HasValue && change.Stop != this.Stop) {
                this.Stop = change.Stop;
                changed = true;
            } else if (!selfIsPendingChange) {
                this.Stop = null;
            }
            if (change.Print.HasValue && change.Print != this.Print) {
                this.Print = change.Print;
                changed = true;
            } else if (!selfIsPendingChange) {
                this.Print = null;
            }
            if (change.Pass.HasValue && change.Pass != this.Pass) {
                this.Pass = change.Pass;
                changed = true;
            } else if (!selfIsPendingChange) {
                this.Pass = null;
            }
            return changed;
        }

        public override string ToString() {
            return string.Format("{0}: stop = {1}, print = {2}, pass = {3}", new object[] {
                this.Name,
                this.Stop,
                this.Print,
                this.Pass,
            });
        }

        public string Name;
        public string Description;
        public bool? Stop;
        public bool? Print;
        public bool? Pass;
    }

    /// <summary>
    /// Result of CompareSections for one section: its name and whether its status matched.
    /// </summary>
    public struct SectionStatus {
        public override string ToString() {
            if (this.IsMatch) {
                return this.Name6 + " : match";
            }
            return this.Name6 + " : mismatch";
        }

        public string Name6;
        public bool IsMatch;
    }
    
    /// <summary>
    /// Bit flags, so a frame can be both Primary and Secondary; HasAttribute tests them.
    /// </summary>
    [Flags]
    public enum FrameAttributes {
        None = 0, 
        Primary = 1, 
        Secondary = 2
    }
}

namespace GDBController {
    /// <summary>
    /// Every field is set before the try, so any parse failure or a version with fewer than two
    /// dot-separated parts leaves the defaults: only PendingBreakpointsSupported is true.
    /// </summary>
    public struct GDBFeatures {
        public GDBFeatures(string version, bool isLLDB) {
            this.DisableAutoDetection = false;
            this.UseFrameParameter = false;
            this.SimpleValuesFlagSupported = false;
            this.ListLocalsSupported = false;
            this.ByteLevelMemoryCommandsAvailable = false;
            this.ThreadInfoSupported = false;
            this.SupportTargetCommand = false;
            this.PendingBreakpointsSupported = true;
            this.ReliableBreakpointNotifications = false;
            try {
                string[] parts = version.Split(new char[] {
                    '.'
                });
                if (parts.Length < 2) {
                    return;
                }
                // Major times 100 plus minor: "7.6.1" gives 706, which turns on every flag below,
                // while "6.8" gives 608, which turns on only SimpleValuesFlagSupported and
                // PendingBreakpointsSupported.
                int versionNumber = int.Parse(parts[0]) * 100 + int.Parse(parts[1]);
                if (isLLDB) {
                    // For LLDB, every threshold below is met, but the version text must still
                    // parse, because int.Parse runs before this check.
                    versionNumber = 10000;
                    this.ReliableBreakpointNotifications = true;
                } else {
                    this.ReliableBreakpointNotifications = versionNumber >= 705;
                }
                this.UseFrameParameter = versionNumber >= 700;
                this.SimpleValuesFlagSupported = versionNumber >= 604;
                this.ListLocalsSupported = versionNumber >= 701;
                this.ByteLevelMemoryCommandsAvailable = versionNumber >= 700;
                this.ThreadInfoSupported = versionNumber >= 700;
                this.PendingBreakpointsSupported = versionNumber >= 608;
                this.SupportTargetCommand = versionNumber >= 702;
            } catch (Exception) {
            }
        }

        public bool DisableAutoDetection;
        public bool UseFrameParameter;
        public bool SimpleValuesFlagSupported;
        public bool ListLocalsSupported;
        public bool ByteLevelMemoryCommandsAvailable;
        public bool ThreadInfoSupported;
        public bool PendingBreakpointsSupported;
        public bool SupportTargetCommand;
        public bool ReliableBreakpointNotifications;
    }
    
    /// <summary>
    /// Options for one session. The initializers make IgnoreModuleEventsWhileStepping,
    /// ExamineRegistersInRawFormat, AsyncModeSupportsBreakpoints and EnableVerboseMode true and
    /// StepIntoNewInstanceEntry "main"; every other option starts false or 0.
    /// </summary>
    public class GDBSettings {
        /// <summary>
        /// A memberwise copy: Features, being a struct, is copied by value, while reference-typed
        /// values are shared with the original.
        /// </summary>
        public GDBSettings Clone() {
            return (GDBController.GDBSettings) this.MemberwiseClone();
        }

        public bool FilterSpuriousStoppedNotifications {
            get;
            set;
        }
        public bool ForceSingleThreadedMode {
            get;
            set;
        }
        public bool UseAppleExtensions {
            get;
            set;
        }
        public bool CanAcceptCommandsWhileRunning {
            get;
            set;
        }
        public bool MakeLogFile {
            get;
            set;
        }
        public bool UseRelativePathsOnly {
            get;
            set;
        }
        public ExitAction ExitAction {
            get;
            set;
        }
        public bool DisableDisassembly {
            get;
            set;
        }
        public bool ExamineMemoryWithXCommand {
            get;
            set;
        }
        public bool IgnoreModuleEventsWhileStepping {
            get;
            set;
        } = true;
        public string StepIntoNewInstanceEntry {
            get;
            set;
        } = "main";
        public bool DisableSignals {
            get;
            set;
        }
        public bool EnableAsyncExecutionMode {
            get;
            set;
        }
        public int TemporaryBreakConsolidationTimeout {
            get;
            set;
        }
        public bool EnableNonStopMode {
            get;
            set;
        }
        public int MaxBreakpointLimit {
            get;
            set;
        }
        public bool ExamineRegistersInRawFormat {
            get;
            set;
        } = true;
        public bool AsyncModeSupportsBreakpoints {
            get;
            set;
        } = true;
        public bool EnablePrettyPrinters {
            get;
            set;
        }
        public bool EnableVerboseMode {
            get;
            set;
        } = true;
        /// <summary>
        /// A struct field, so changing Features on a clone leaves the original settings unchanged.
        /// </summary>
        public GDBFeatures Features;
        public bool EnableSmartStepping;
    }
}
