/*
 * Turns include and exclude rules into compiled regular expressions, each tagged with an Include
 * or Exclude action, and tests paths against them. Rules arrive in one of three forms: as raw
 * regexes with an optional leading "-" (Parse), as glob-style filters handed to GlobPattern
 * (FromIgnoreRule and the list helpers built on it), or as a list of directories and files to keep
 * (CreateIncludeMasks). The constructor precomputes two shortcuts that Matches uses: a regex for
 * patterns that only concern the last path component, and a flag for patterns that match anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;

public struct PathMask
{
    public readonly Regex Pattern;
    public readonly QuickSyncAction Action;
    private readonly Regex NameOnlyMask;
    private readonly bool MatchesEverything;

    /// <summary>
    /// Exclude masks are written with a leading "-", the same form Parse reads back.
    /// </summary>
    public override string ToString()
    {
        if (Action == QuickSyncAction.Include)
            return Pattern.ToString();
        else
            return "-" + Pattern;
    }

    public static PathMask Parse(string mask, bool ignoreCase)
    {
        if (mask == null)
            throw new ArgumentException("mask");

        var action = QuickSyncAction.Include;
        // Only one leading "-" is consumed; the rest of the text is used verbatim as the regex.
        if (mask.StartsWith("-"))
        {
            action = QuickSyncAction.Exclude;
            mask = mask.Substring(1);
        }
        return new PathMask(new Regex(mask, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None), action);
    }

    public static PathMask FromIgnoreRule(string mask, bool ignoreCase)
    {
        if (mask == null)
            throw new ArgumentException("mask");

        // Backslashes become forward slashes so Windows-style separators in the rule line up with
        // the '/'-separated paths being matched.
        var glob = GlobPattern.ParseFilter(mask.Replace('\\', '/'), ignoreCase);
        return new PathMask(glob.Regex, glob.IsInclude ? QuickSyncAction.Include : QuickSyncAction.Exclude);
    }

    static public readonly PathMask MatchAll = new PathMask(new Regex(".*"), QuickSyncAction.Include);
    static public readonly PathMask[] DefaultMasks = new[] { MatchAll };


    public PathMask(Regex mask, QuickSyncAction action)
    {
        Pattern = mask;
        Action = action;

        string maskString = mask.ToString();
        if (maskString.StartsWith(@"(^|.*/)") && maskString.IndexOf('/', @"(^|.*/)".Length) == -1)
            NameOnlyMask = new Regex("^" + maskString.Substring(@"(^|.*/)".Length), mask.Options);
        else
            NameOnlyMask = null;

        // Only these two exact strings count; an equivalent regex such as "^.*" still goes through
        // Regex.IsMatch.
        MatchesEverything = (maskString == ".*" || maskString == "^.*$");
    }

    public static PathMask[] CreateIncludeMasks(IEnumerable<string> dirs, bool ignoreCase)
    {
        var parents = new HashSet<string>();
        var exactFiles = new HashSet<string>();
        var dirContents = new HashSet<string>();
        bool includesAll = false;

        foreach (var d in dirs)
        {
            if (string.IsNullOrEmpty(d))
                continue;

            string localDir = d.Replace('\\', '/');
            if (localDir == "*")
                includesAll = true;
            else if(localDir.EndsWith("/*"))
                dirContents.Add(localDir.Substring(0, localDir.Length - 2));
            else
                exactFiles.Add(localDir);

            // Climbs one level at a time until PathHelper returns null or empty; the HashSet drops
            // ancestors shared by several entries.
            for (string parent = PathHelper.GetParentDirectoryForUnixRelativePath(localDir); !string.IsNullOrEmpty(parent); parent = PathHelper.GetParentDirectoryForUnixRelativePath(parent))
                parents.Add(parent);
        }

        var result = new List<PathMask>();

        if (parents.Count > 0)
            result.Add(new PathMask(new Regex("^(" + string.Join("|", parents.ArraySelect(Regex.Escape)) + ")$"), QuickSyncAction.Include));

        if (exactFiles.Count > 0)
            result.Add(new PathMask(new Regex("^(" + string.Join("|", exactFiles.ArraySelect(Regex.Escape)) + ")($|/.*)"), QuickSyncAction.Include));

        if (dirContents.Count > 0)
            result.Add(new PathMask(new Regex(@"^(" + string.Join("|", dirContents.ArraySelect(Regex.Escape)) + @")/\.$"), QuickSyncAction.Include));

        if (includesAll)
            result.Add(new PathMask(new Regex(@"^\.$"), QuickSyncAction.Include));

        return result.ToArray();
    }


    public static PathMask[] ParseList(string v, bool ignoreCase, char separator = ';')
    {
        // Null input and input made only of separators both give null, not an empty array.
        if (v == null)
            return null;
        var masks = v.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
        if (masks.Length == 0)
            return null;

        return FromRules(masks, ignoreCase);
    }

    /// <summary>
    /// Joins each run of consecutive rules with the same polarity into one ';'-separated filter for
    /// FromIgnoreRule, keeping the original order. The "-" is stripped from each rule and put back
    /// once in front of its run. Example: "a", "b", "-c", "d" become "a;b", "-c" and "d", three
    /// masks.
    /// </summary>
    public static PathMask[] FromRules(IEnumerable<string> masks, bool ignoreCase)
    {
        if (masks == null)
            return null;
        List<string> list = new List<string>();

        bool curAction = false;

        var result = new List<PathMask>();
        foreach (var mask in masks)
        {
            var include = !mask.StartsWith("-");
            var curMask = include ? mask : mask.Substring(1);
            // curAction starts false, but the list is still empty on the first rule, so nothing is
            // flushed before it.
            if (list.Count > 0 && include != curAction)
            {
                result.Add(FromIgnoreRule((curAction ? "" : "-") + string.Join(";", list.ToArray()), ignoreCase));
                list.Clear();
            }
            list.Add(curMask);
            curAction = include;
        }
        // Flushes the last run, which the loop never closes.
        if (list.Count > 0)
            result.Add(FromIgnoreRule((curAction ? "" : "-") + string.Join(";", list.ToArray()), ignoreCase));
        return result.ToArray();
    }


    public bool Matches(string name)
    {
        // A default-constructed PathMask has a null Pattern and matches nothing.
        if (Pattern == null || name == null)
            return false;
        if (MatchesEverything)
            return true;

        if (NameOnlyMask != null)
        {
            var slashIndex = name.LastIndexOf('/');
            if (slashIndex != -1)
                name = name.Substring(slashIndex + 1);

            return NameOnlyMask.IsMatch(name);
        }

        return Pattern.IsMatch(name);
    }

    /// <summary>
    /// Every path becomes a "-" rule and "*" is appended, so FromRules yields one mask from all the
    /// paths followed by one from "*"; null gives null.
    /// </summary>
    public static PathMask[] ExcludeAllExcept(string[] paths, bool ignoreCase)
    {
        if (paths == null)
            return null;
        return FromRules(paths.Select(p => "-" + p).AppendSlow("*"), ignoreCase);
    }
}
