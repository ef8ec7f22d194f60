/*
 * Reads a makefile into an ordered list of typed entries, one per logical line (blank or comment,
 * directive, variable assignment, rule, recipe, or plain text), edits those entries, and writes
 * the list back out joined with CRLF. Each entry keeps its original text and its first and last
 * zero-based physical line numbers. Every insert or removal has to shift the numbers of all later
 * entries, because FindLineIndex maps line numbers back to list positions and every ranged lookup
 * depends on it. Tool-flag and application-flag methods map named variables to flag objects and
 * back, mostly by updating the first assignment of each name. Android modules are read as the span
 * from an "include $(CLEAR_VARS)" directive to the next include of a build token. Entries that are
 * never edited are saved with their text unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

class Makefile
{
    /// <summary>
    /// Maps to the operators "=", "+=", "?=" and ":=" in GetAssignmentOperator; a parsed
    /// VariableLine picks Simple, Conditional or Append from the ':', '?' or '+' right before the
    /// '=', and Recursive otherwise.
    /// </summary>
    public enum AssignmentKind
    {
        Recursive,
        Append,
        Conditional,
        Simple
    }

    /// <summary>
    /// GetDirectiveKeyword gives each value its keyword text; DirectiveLine walks these values in
    /// declaration order to find the kind of a parsed line.
    /// </summary>
    public enum DirectiveKind
    {
        IfEq,
        IfNeq,
        IfDef,
        IfNdef,
        Else,
        EndIf,
        Undefine,
        Define,
        EndDef,
        IncludeOptional,
        SInclude,
        Include
    }

    /// <summary>
    /// Path that Save writes to; set by either constructor and not changed afterwards.
    /// </summary>
    public readonly string FilePath = null;
    /// <summary>
    /// Used both to join the physical lines of one continued logical line and to end every entry in
    /// ToString, so a saved file always uses CRLF line ends.
    /// </summary>
    private const string NewLine = "\r\n";
    /// <summary>
    /// Name of the variable that holds extra test flags; ExtraTestFlags is a reference to it that
    /// SetApplicationFlags inserts into APP_CFLAGS and APP_CPPFLAGS and GetApplicationFlags strips
    /// back out.
    /// </summary>
    private const string Property_ExtraTestFlags = "TEST_FRAMEWORK_FLAGS";
    private const string ExtraTestFlags = "$(TEST_FRAMEWORK_FLAGS)";

    public int LastEndline
    {
        get
        {
            if (Lines == null || Lines.Count == 0)
                return 0;
            return Lines[Lines.Count - 1].Endline;
        }
    }

    /// <summary>
    /// Entries are in file order and their StartLine..Endline ranges follow each other without
    /// overlap; FindLineIndex and every ranged lookup assume this.
    /// </summary>
    public List<Line2> Lines = new List<Line2>();
    /// <summary>
    /// One-character prefix that marks a recipe line; a .RECIPEPREFIX assignment changes it, and
    /// only lines parsed after that assignment see the new prefix.
    /// </summary>
    private string m_RecipePrefix = "\t";

    /// <summary>
    /// When lines is given it is parsed instead of reading the file, but an empty or null path
    /// leaves Lines empty even then.
    /// </summary>
    public Makefile(string makefile, string[] lines = null)
    {
        FilePath = makefile;

        if (String.IsNullOrEmpty(makefile))
            return;

        // ReadAllLines drops the line terminators; ToString adds CRLF back after every entry.
        string[] rawLines = lines != null ? lines : System.IO.File.ReadAllLines(makefile);

        ParseLines(rawLines);
    }

    /// <summary>
    /// Groups continued physical lines into logical lines and classifies each with the first test
    /// that accepts it: blank or comment, directive, variable assignment, rule, recipe (only right
    /// after a rule), and finally plain text.
    /// </summary>
    private void ParseLines(string[] rawLines)
    {
        try
        {
            // True after a rule line and kept through recipe, blank, comment and directive lines;
            // only a variable assignment or a plain line clears it, so a prefixed line is a recipe
            // only inside a rule's body.
            bool prevTargetLine = false;
            for (int n = 0; n < rawLines.Length; ++n)
            {
                int startLine = n;
                string includedLine;
                // n moves to the last physical line this logical line used, so the loop's ++n
                // continues after it; includedLine holds all of those lines joined with CRLF,
                // backslashes kept.
                n = Line2.ReadLogicalLine(n, ref rawLines, out includedLine);

                // Blank and comment lines are tested first, so a tab-indented comment inside a
                // rule body is stored as a comment, not a recipe. Assignments are tested before
                // rules, so a line with a simple name before "=" or ":=" never becomes a rule; a
                // tab-indented "X=1" after a rule is also taken as an assignment and ends the
                // recipe run.
                if (BlankOrCommentLine.IsBlankOrComment(includedLine))
                    Lines.Add(new BlankOrCommentLine(includedLine, startLine, n));
                else if (DirectiveLine.IsDirectiveLine(includedLine))
                    Lines.Add(new DirectiveLine(includedLine, startLine, n));
                else if (VariableLine.IsVariableAssignment(includedLine))
                {
                    VariableLine tmpVar = new VariableLine(includedLine, startLine, n);
                    Lines.Add(tmpVar);
                    prevTargetLine = false;
                    if (tmpVar.Name == ".RECIPEPREFIX")
                    {
                        // Example: ".RECIPEPREFIX = >" gives the prefix ">"; an empty value puts
                        // the tab back. Only the first character of the value counts.
                        string recipePrefix = tmpVar.GetRawValue().TrimStart();
                        m_RecipePrefix = recipePrefix.Length > 0 ? recipePrefix[0].ToString() : "\t";
                    }
                }
                else if (RuleLine.IsRuleLine(includedLine))
                {
                    Lines.Add(new RuleLine(includedLine, startLine, n));
                    prevTargetLine = true;
                }
                else if (prevTargetLine && RecipeLine.IsRecipeLine(includedLine, m_RecipePrefix))
                    Lines.Add(new RecipeLine(includedLine, startLine, n));
                else
                {
                    Lines.Add(new PlainLine(includedLine, startLine, n));
                    prevTargetLine = false;
                }
            }
        } catch
        {
            for (int n = Lines.Count > 0 ? LastEndline + 1 : 0; n < rawLines.Length; ++n)
                Lines.Add(new PlainLine(rawLines[n], n, n));
        }
    }

    /// <summary>
    /// Wraps an existing entry list without parsing it and without copying it, so later edits
    /// change the caller's list too.
    /// </summary>
    public Makefile(List<Line2> l, string sourceFile)
    {
        Lines = l;
        FilePath = sourceFile;
    }

    /// <summary>
    /// Every entry, including the last, is followed by CRLF; a continued entry's text already
    /// contains CRLF between its physical lines.
    /// </summary>
    public override string ToString()
    {
        string rv = "";
        foreach (var l in Lines)
            rv += l.ToString() + NewLine;

        return rv;
    }

    #region Serialization
    public void Save()
    {
        SaveAs(FilePath);
    }

    /// <summary>
    /// Makes the target writable through the project registry when one is available, optionally
    /// keeps the previous file as "&lt;name&gt;.old" (replacing an older backup), then overwrites
    /// the file with ToString().
    /// </summary>
    public void SaveAs(string fn)
    {
        HostHelpers.AppServices.ProjectRegistry?.MakeFileWritable(fn);
        // The backup is made only when the debug flag is on and the file exists; File.Move fails
        // when its target already exists, hence the delete first.
        if (DebugOutputFlags.IsBackupMakefiles && !String.IsNullOrEmpty(fn) && System.IO.File.Exists(fn))
        {
            string old = fn + ".old";
            if (System.IO.File.Exists(old))
                System.IO.File.Delete(old);

            System.IO.File.Move(fn, old);
        }
        System.IO.File.WriteAllText(fn, ToString());
    }
    #endregion

    #region Util functions
    /// <summary>
    /// Maps a physical line number to an index in Lines. The search starts at index == line, capped at the last index, which
    /// works because each entry covers at least one physical line, so an entry's index is never
    /// greater than its StartLine. Out-of-range numbers map to Lines.Count, and an empty list gives
    /// 0.
    /// </summary>
    protected int FindLineIndex(int line)
    {
        if (Lines.Count == 0)
            return 0;

        if (line > LastEndline)
            return Lines.Count;

        for (int n = Math.Min(line, Lines.Count - 1); n >= 0; --n)
        {
            if (Lines[n].StartLine <= line && Lines[n].Endline >= line)
                return n;
        }

        // Reached when no entry covers the line, for example a negative number, which skips the
        // loop entirely; the result is then the first index.
        return 0;
    }
    #endregion

    #region Tool flags
    /// <summary>
    /// Each output is the raw value of the first assignment of that name, or null when none exists;
    /// ASFLAGS falls back to AFLAGS and LDFLAGS to LFLAGS only when the first name is absent.
    /// </summary>
    public void GetCompilerFlags(out string CFLAGS, out string ASFLAGS, out string LDFLAGS)
    {
        CFLAGS = GetVariableValue("CFLAGS");
        ASFLAGS = GetVariableValue("ASFLAGS");
        if (ASFLAGS == null)
            ASFLAGS = GetVariableValue("AFLAGS");
        LDFLAGS = GetVariableValue("LDFLAGS");
        if (LDFLAGS == null)
            LDFLAGS = GetVariableValue("LFLAGS");
    }
    /// <summary>
    /// List-valued variables are split on spaces and are null when the variable is absent; macros
    /// go through UnquoteMacro to undo the quoting that SetExtendedLinkerFlags adds with SafeQuote.
    /// </summary>
    public BSPEngine.ToolFlagsExtendedLinkerGroups GetExtendedLinkerFlags()
    {
        var rv = new BSPEngine.ToolFlagsExtendedLinkerGroups();
        rv.PreprocessorMacros = GetVariableWords("PREPROCESSOR_MACROS")?.Select(v => UnquoteMacro(v)).ToArray();
        rv.IncludeDirectories = GetVariableWords("INCLUDE_DIRS");
        rv.AdditionalLibraryDirectories = GetVariableWords("LIBRARY_DIRS");
        rv.AdditionalLibraries = GetVariableWords("LIBRARY_NAMES");
        rv.AdditionalLinkerInputs = GetVariableWords("ADDITIONAL_LINKER_INPUTS");
        rv.AdditionalFrameworks = GetVariableWords("MACOS_FRAMEWORKS");
        rv.LinuxPackages = GetVariableWords("LINUX_PACKAGES");
        rv.CFLAGS = GetVariableValue("CFLAGS");
        rv.CXXFLAGS = GetVariableValue("CXXFLAGS");
        rv.ASFLAGS = GetVariableValue("ASFLAGS");
        rv.LDFLAGS = GetVariableValue("LDFLAGS");
        rv.COMMONFLAGS = GetVariableValue("COMMONFLAGS");
        rv.LinkerScript = GetVariableValue("LINKER_SCRIPT");
        rv.START_GROUP = GetVariableValue("START_GROUP");
        rv.END_GROUP = GetVariableValue("END_GROUP");
        rv.MakeLinkerScriptExplicit();
        return rv;
    }

    /// <summary>
    /// Wraps a value in single quotes when it contains '|' and no single quote, so A|B becomes
    /// 'A|B'; anything else is returned as is, with null turned into "".
    /// </summary>
    private static string SafeQuote(string s)
    {
        if (s == null)
            s = "";

        if (s.Contains("|") && !s.Contains("'"))
            return "'" + s + "'";
        return s;
    }

    /// <summary>
    /// Inverse of SafeQuote: strips the outer quotes only when the text is quoted at both ends,
    /// contains '|', and has no other single quote, so 'A|B' gives A|B while 'A' and 'A'|'B' stay
    /// as they are.
    /// </summary>
    private static string UnquoteMacro(string s)
    {
        if (s == null)
            s = "";

        if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'' && s.Contains("|") && s.IndexOf('\'', 1) == s.Length - 1)
            return s.Substring(1, s.Length - 2);
        return s;
    }

    /// <summary>
    /// Writes back what GetExtendedLinkerFlags reads. The list variables and the plain flag
    /// variables are only updated where an assignment already exists, and a null list leaves its
    /// variable alone; only LINKER_SCRIPT is added as a ":=" line when it is missing.
    /// </summary>
    public void SetExtendedLinkerFlags(BSPEngine.ToolFlagsExtendedLinkerGroups flags)
    {
        if (flags == null)
            return;

        // Read from the registry, 0 when unset, and handed to Util.EscapeNewlinesIfNeeded for
        // every list variable.
        var maxLineSize = new RegistryStore("Settings").GetIntValue("MaxMakefileItemsPerLine", 0);

        SetWrappedItemsVariable("PREPROCESSOR_MACROS", flags.PreprocessorMacros?.Select(s => SafeQuote(s)).ToArray(), maxLineSize);
        SetWrappedItemsVariable("INCLUDE_DIRS", flags.IncludeDirectories, maxLineSize);
        SetWrappedItemsVariable("LIBRARY_DIRS", flags.AdditionalLibraryDirectories, maxLineSize);
        SetWrappedItemsVariable("LIBRARY_NAMES", flags.AdditionalLibraries, maxLineSize);
        SetWrappedItemsVariable("ADDITIONAL_LINKER_INPUTS", flags.AdditionalLinkerInputs, maxLineSize);
        SetWrappedItemsVariable("MACOS_FRAMEWORKS", flags.AdditionalFrameworks, maxLineSize);
        SetWrappedItemsVariable("LINUX_PACKAGES", flags.LinuxPackages, maxLineSize);
        // UpdateVariable does not skip null, so a null flag string empties the value of an
        // existing assignment.
        UpdateVariable("CFLAGS", flags.CFLAGS);
        UpdateVariable("CXXFLAGS", flags.CXXFLAGS);
        UpdateVariable("ASFLAGS", flags.ASFLAGS);
        UpdateVariable("LDFLAGS", flags.LDFLAGS);
        UpdateVariable("COMMONFLAGS", flags.COMMONFLAGS);
        SetVariable("LINKER_SCRIPT", flags.LinkerScript, AssignmentKind.Simple);
        UpdateVariable("START_GROUP", flags.StartGroup);
        UpdateVariable("END_GROUP", flags.EndGroup);
    }

    /// <summary>
    /// Every call goes through UpdateVariable, so only variables already present in the makefile
    /// change; LD is set to the literal "$(CXX)" rather than a tool path.
    /// </summary>
    internal void SetToolchain(VisualGDB.Wizard.Toolchains.ToolchainDefinition toolchain)
    {
        UpdateVariable("CC", toolchain.FixSlashesAndSubstituteRoot(toolchain.GCC, false));
        UpdateVariable("CXX", toolchain.FixSlashesAndSubstituteRoot(toolchain.GXX, false));
        UpdateVariable("CC", toolchain.FixSlashesAndSubstituteRoot(toolchain.GCC, false));
        UpdateVariable("LD", "$(CXX)");
        UpdateVariable("AR", toolchain.FixSlashesAndSubstituteRoot(toolchain.AR, false));
        UpdateVariable("OBJCOPY", toolchain.FixSlashesAndSubstituteRoot(toolchain.OBJCOPY, false));
    }

    /// <summary>
    /// Stores flags in the DEFINES, INCLUDEPATH, LIBS and QMAKE_* variables that GetToolFlags reads
    /// back. All of them go through SetVariable, which replaces the value of an existing assignment
    /// of that name and adds a "+=" line only when the name is absent; null values leave their
    /// variable alone.
    /// </summary>
    public void SetToolFlags(BSPEngine.ToolFlags flags)
    {
        if (flags == null)
            return;

        var maxLineSize = new RegistryStore("Settings").GetIntValue("MaxMakefileItemsPerLine", 0);

        SetWrappedVariable("DEFINES", flags.PreprocessorMacros, maxLineSize);
        SetWrappedVariable("INCLUDEPATH", flags.IncludeDirectories, maxLineSize);

        // LIBS is built as -L<dir> items, then -l<name> items, then other linker inputs unchanged,
        // the form SplitLibraryFlags splits again; a directory /opt/lib and a library m give the
        // items "-L/opt/lib" and "-lm".
        var libs = new List<string>();
        if (flags.AdditionalLibraryDirectories != null)
            foreach (var d in flags.AdditionalLibraryDirectories)
                libs.Add("-L" + d);

        if (flags.AdditionalLibraries != null)
            foreach (var l in flags.AdditionalLibraries)
                libs.Add("-l" + l);

        if (flags.AdditionalLinkerInputs != null)
            foreach (var l in flags.AdditionalLinkerInputs)
                libs.Add(l);

        SetWrappedVariable("LIBS", libs.ToArray(), maxLineSize);
        AppendVariable("QMAKE_CXXFLAGS", flags.CXXFLAGS);
        AppendVariable("QMAKE_CFLAGS", flags.CFLAGS);
        AppendVariable("COMMONFLAGS", flags.COMMONFLAGS);
        AppendVariable("QMAKE_LFLAGS", flags.LDFLAGS);
    }

    /// <summary>
    /// Despite the Append kind, an existing assignment of the name has its value replaced and keeps
    /// its own operator; the "+=" form is used only for a newly added line.
    /// </summary>
    public void AppendVariable(string entryName, string entryValue)
    {
        SetVariable(entryName, entryValue, AssignmentKind.Append);
    }

    /// <summary>
    /// Joins the items with sep and stores them through AppendVariable; a null array changes
    /// nothing.
    /// </summary>
    protected void SetJoinedVariable(string entryName, string[] entryValues, string sep = " ")
    {
        if (entryValues == null)
            return;
        var newVal = String.Join(sep, entryValues);
        AppendVariable(entryName, newVal);
    }

    /// <summary>
    /// Like SetJoinedVariable, but the items are combined by Util.EscapeNewlinesIfNeeded with the
    /// given per-line setting.
    /// </summary>
    protected void SetWrappedVariable(string entryName, string[] entryValues, int maxLineSize)
    {
        if (entryValues == null)
            return;
        var newVal = Util.EscapeNewlinesIfNeeded(entryValues, maxLineSize);
        AppendVariable(entryName, newVal);
    }

    /// <summary>
    /// Sorts linker words by their case-sensitive prefix: "-L/opt/lib" adds "/opt/lib" to LibDirs,
    /// "-lm" adds "m" to LibNames, and "foo.a" goes to OtherLibs; null items are skipped and a null
    /// sequence gives three empty lists.
    /// </summary>
    public static void SplitLibraryFlags(IEnumerable<string> l, out List<string> LibDirs, out List<string> LibNames, out List<string> OtherLibs)
    {
        LibDirs = new List<string>();
        LibNames = new List<string>();
        OtherLibs = new List<string>();

        if (l != null)
            foreach (string str in l)
                if (str != null)
                {
                    if (str.StartsWith("-L"))
                        LibDirs.Add(str.Substring(2));
                    else if (str.StartsWith("-l"))
                        LibNames.Add(str.Substring(2));
                    else
                        OtherLibs.Add(str);
                }
    }

    /// <summary>
    /// The three library arrays are always non-null, empty when LIBS is absent, while the other
    /// fields are null for missing variables.
    /// </summary>
    public BSPEngine.ToolFlags GetToolFlags()
    {
        var rv = new BSPEngine.ToolFlags();
        rv.PreprocessorMacros = GetVariableWords("DEFINES");
        rv.IncludeDirectories = GetVariableWords("INCLUDEPATH");
        List<string> LibDirs, LibNames, Rest;
        SplitLibraryFlags(GetVariableWords("LIBS"), out LibDirs, out LibNames, out Rest);
        rv.AdditionalLibraryDirectories = LibDirs.ToArray();
        rv.AdditionalLibraries = LibNames.ToArray();
        rv.AdditionalLinkerInputs = Rest.ToArray();
        rv.CXXFLAGS = GetVariableValue("QMAKE_CXXFLAGS");
        rv.LDFLAGS = GetVariableValue("QMAKE_LFLAGS");
        rv.CFLAGS = GetVariableValue("QMAKE_CFLAGS");
        rv.COMMONFLAGS = GetVariableValue("COMMONFLAGS");
        return rv;
    }
    #endregion

    #region Handling AndroidModule
    /// <summary>
    /// Scans the directive entries once. A module opens at the first "include $(CLEAR_VARS)" and
    /// closes at the next include of a token that IsModuleEnd accepts; further CLEAR_VARS includes
    /// before that close are ignored, and a CLEAR_VARS with no closing include yields no module.
    /// Its values are looked up only inside its physical line range.
    /// </summary>
    public List<VisualGDB.Android.AndroidModule> GetAndroidModules()
    {
        List<VisualGDB.Android.AndroidModule> rv = new List<VisualGDB.Android.AndroidModule>();
        bool hasClearVars = false;
        int pos = -1;
        foreach (Line2 b in Lines)
        {
            DirectiveLine d = b as DirectiveLine;
            // Only the plain "include" kind counts; "-include" and "sinclude" lines are passed
            // over.
            if (d != null && d.GetKind() == DirectiveKind.Include)
            {
                if (!hasClearVars)
                {
                    if (d.GetArgument() == "$(CLEAR_VARS)")
                    {
                        pos = d.StartLine;
                        hasClearVars = true;
                    }
                }
                else if (IsModuleEnd(d.GetArgument()))
                {
                    hasClearVars = false;

                    // The module spans from the CLEAR_VARS line to the last physical line of the
                    // closing include.
                    VisualGDB.Android.AndroidModule am = new VisualGDB.Android.AndroidModule(pos, d.Endline);

                    // The ranged lookups stop before the entry holding the module's last line,
                    // which is the closing include itself, so no module variable is left out.
                    am.Name = GetVariableValue("LOCAL_MODULE", am.StartLine, am.Endline);
                    am.LocalSourceFiles = GetVariableWords("LOCAL_SRC_FILES", " ", am.StartLine, am.Endline);
                    am.LocalExportIncludes = GetVariableWords("LOCAL_EXPORT_C_INCLUDES", " ", am.StartLine, am.Endline);
                    am.OutputType = GetModuleType(d.GetArgument());
                    am.Flags = GetModuleFlags(am.StartLine, am.Endline);

                    rv.Add(am);
                }
            }
        }
        return rv;
    }

    protected bool IsModuleEnd(string endToken)
    {
        return endToken == "$(BUILD_SHARED_LIBRARY)" ||
            endToken == "$(BUILD_STATIC_LIBRARY)" ||
            endToken == "$(PREBUILT_SHARED_LIBRARY)" ||
            endToken == "$(PREBUILT_STATIC_LIBRARY)" ||
            endToken == "$(BUILD_EXECUTABLE)";
    }

    /// <summary>
    /// Called only after IsModuleEnd accepted the token, so the default branch is not reached from
    /// GetAndroidModules.
    /// </summary>
    protected VisualGDB.Android.AndroidModuleType GetModuleType(string endToken)
    {
        switch (endToken)
        {
            case "$(BUILD_SHARED_LIBRARY)":
                return VisualGDB.Android.AndroidModuleType.BUILD_SHARED_LIBRARY;
            case "$(BUILD_STATIC_LIBRARY)":
                return VisualGDB.Android.AndroidModuleType.BUILD_STATIC_LIBRARY;
            case "$(PREBUILT_SHARED_LIBRARY)":
                return VisualGDB.Android.AndroidModuleType.PREBUILT_SHARED_LIBRARY;
            case "$(PREBUILT_STATIC_LIBRARY)":
                return VisualGDB.Android.AndroidModuleType.PREBUILT_STATIC_LIBRARY;
            case "$(BUILD_EXECUTABLE)":
                return VisualGDB.Android.AndroidModuleType.BUILD_EXECUTABLE;
            default:
                return VisualGDB.Android.AndroidModuleType.BUILD_SHARED_LIBRARY;
        }
    }

    /// <summary>
    /// Only prebuilt modules with at least one source file have a file name: the name part of the
    /// first LOCAL_SRC_FILES item, with directories removed; null otherwise.
    /// </summary>
    protected static string GetPrebuiltFileName(VisualGDB.Android.AndroidModule module)
    {
        if (module == null)
            return null;
        if (module.OutputType != VisualGDB.Android.AndroidModuleType.PREBUILT_SHARED_LIBRARY &&
            module.OutputType != VisualGDB.Android.AndroidModuleType.PREBUILT_STATIC_LIBRARY)
            return null;

        if (module.LocalSourceFiles == null || module.LocalSourceFiles.Length == 0)
            return null;

        string filename = System.IO.Path.GetFileName(module.LocalSourceFiles[0]);

        return filename;
    }

    /// <summary>
    /// Removes a leading "lib" and then one ".so" or ".a" suffix from that file name, so
    /// "prebuilt/libfoo.so" gives "foo" and "bar.a" gives "bar"; null for modules that are not
    /// prebuilt.
    /// </summary>
    public static string GetModuleLibraryName(VisualGDB.Android.AndroidModule module)
    {
        string rv = GetPrebuiltFileName(module);
        if (rv == null)
            return null;

        const string prefix = "lib";

        if (rv.StartsWith(prefix))
            rv = rv.Substring(prefix.Length);

        const string suffx_so = ".so", suffix_a = ".a";

        if (rv.EndsWith(suffx_so))
            rv = rv.Substring(0, rv.Length - suffx_so.Length);
        else if (rv.EndsWith(suffix_a))
            rv = rv.Substring(0, rv.Length - suffix_a.Length);

        return rv;
    }

    /// <summary>
    /// Makes the file's modules match the given list: existing modules get their flags rewritten,
    /// modules with no line range are appended, and modules in the file whose Name matches none of
    /// the given names are removed afterwards.
    /// </summary>
    public void SetAndroidModules(List<VisualGDB.Android.AndroidModule> modules)
    {
        // Working from the highest StartLine down means lines inserted into one module only shift
        // modules that were already written; modules with no line range, and null items, sort last
        // and are appended to the end of the file.
        foreach (var m in modules.OrderByDescending(x => x?.StartLine ?? -1))
        {
            WriteModule(m);
        }

        {
            // Read again from the updated list, so the line numbers include the lines just
            // inserted and newly appended modules are found by name and kept.
            var existingModules = GetAndroidModules();

            List<VisualGDB.Android.AndroidModule> toMerge = new List<VisualGDB.Android.AndroidModule>();
            foreach (var oldModule in existingModules)
            {
                bool found = false;
                foreach (var newModule in modules)
                {
                    // Names are compared exactly, case included.
                    if (newModule.Name == oldModule.Name)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                    toMerge.Add(oldModule);
            }

            // Removal runs from the last module back, so the line shifts it causes never touch
            // the modules still to be removed.
            foreach (var m in toMerge.OrderByDescending(x => x.StartLine))
                RemoveModule(m);
        }
    }

    /// <summary>
    /// Removes the module's entries and shifts the later entries back by the module's physical line
    /// count. When the removal leaves two blank lines next to each other, or a blank line at the
    /// end, one of them is also dropped, and the later entries shift back by that line too.
    /// </summary>
    protected void RemoveModule(VisualGDB.Android.AndroidModule module)
    {
        int start_line = FindLineIndex(module.StartLine);
        int end_line = FindLineIndex(module.Endline) ;
        int start_lines = end_line - start_line + 1;
        int num_lines = module.Endline - module.StartLine + 1;

        Lines.RemoveRange(start_line, start_lines);
        if (start_line < Lines.Count && start_line - 1 >= 0 && 
            Lines[start_line - 1].Text != null && Lines[start_line].Text != null &&
            Lines[start_line - 1].Text.Trim() == "" && Lines[start_line].Text.Trim() == "")
        {
            Lines.RemoveAt(start_line - 1);
            --start_line;
            ++num_lines;
        }
        else if (start_line == Lines.Count && start_line - 1 >= 0 &&
            Lines[start_line - 1].Text != null && Lines[start_line - 1].Text.Trim() == "")
        {
            // Nothing follows the dropped trailing blank, so no line numbers change for it.
            Lines.RemoveAt(start_line - 1);
        }

        for (int n = start_line; n < Lines.Count; ++n)
        {
            Lines[n].StartLine -= num_lines;
            Lines[n].Endline -= num_lines;
        }
    }

    /// <summary>
    /// Reads the LOCAL_* variables of one module from its line range; list variables are split on
    /// spaces and missing variables give null.
    /// </summary>
    protected VisualGDB.Android.AndroidModuleToolFlags GetModuleFlags(int start_line, int end_line)
    {
        var rv = new VisualGDB.Android.AndroidModuleToolFlags();
        rv.IncludeDirectories = GetVariableWords("LOCAL_C_INCLUDES", " ", start_line, end_line);
        rv.StaticLibraries = GetVariableWords("LOCAL_STATIC_LIBRARIES", " ", start_line, end_line);
        rv.SharedLibraries = GetVariableWords("LOCAL_SHARED_LIBRARIES", " ", start_line, end_line);
        rv.SystemLibraries = GetVariableWords("LOCAL_LDLIBS", " ", start_line, end_line);
        rv.CFLAGS = GetVariableValue("LOCAL_CFLAGS", start_line, end_line);
        rv.CXXFLAGS = GetVariableValue("LOCAL_CPPFLAGS", start_line, end_line);
        rv.LDFLAGS = GetVariableValue("LOCAL_LDFLAGS", start_line, end_line);
        rv.LOCAL_CPP_FEATURES = GetVariableValue("LOCAL_CPP_FEATURES", start_line, end_line);
        return rv;
    }

    /// <summary>
    /// For a module that already has a line range only its flag variables are written; LOCAL_MODULE
    /// and LOCAL_SRC_FILES are left as they are.
    /// </summary>
    protected void WriteModule(VisualGDB.Android.AndroidModule module)
    {
        if (module == null)
            return;

        //for Android.mk
        if (module.StartLine < 0 || module.Endline < 0)
        {
            WriteNewModule(module);
            return;
        }
        WriteModuleFlags(module);
    }

    /// <summary>
    /// Each non-null value replaces the first matching assignment inside the module or, when there
    /// is none, is inserted as a new ":=" line just before the module's closing include; null flags
    /// or null values are skipped.
    /// </summary>
    protected void WriteModuleFlags(VisualGDB.Android.AndroidModule module)
    {
        if (module == null)
            return;

        var flags = module.Flags;

        if (flags == null)
            return;

        WriteModuleList(module, "LOCAL_C_INCLUDES", flags.IncludeDirectories, " ");
        WriteModuleList(module, "LOCAL_STATIC_LIBRARIES", flags.StaticLibraries, " ");
        WriteModuleList(module, "LOCAL_SHARED_LIBRARIES", flags.SharedLibraries, " ");
        WriteModuleList(module, "LOCAL_LDLIBS", flags.SystemLibraries, " ");
        
        WriteModuleVariable(module, "LOCAL_CFLAGS", flags.CFLAGS);
        WriteModuleVariable(module, "LOCAL_CPPFLAGS", flags.CXXFLAGS);
        WriteModuleVariable(module, "LOCAL_LDFLAGS", flags.LDFLAGS);
        WriteModuleVariable(module, "LOCAL_CPP_FEATURES", flags.LOCAL_CPP_FEATURES);

        WriteModuleList(module, "LOCAL_EXPORT_C_INCLUDES", module.LocalExportIncludes, " ");
    }

    /// <summary>
    /// Appends addToken, after sep, to the first matching assignment inside the module, so
    /// "LOCAL_CFLAGS := -O2" plus "-g" becomes "-O2 -g"; if there is none, adds "varName :=
    /// addToken" inside the module. Returns true only in that second case, and false both after
    /// appending to an existing assignment and for any null argument.
    /// </summary>
    public bool TryAddModuleFlag(VisualGDB.Android.AndroidModule module, string varName, string addToken, string sep = " ")
    {
        if (addToken == null || varName == null || module == null || sep == null)
            return false;
        if (!AppendToVariable(varName, addToken, module.StartLine, module.Endline, sep))
        {
            InsertLineIntoModule(new VariableLine(varName, addToken, AssignmentKind.Simple, 0, 0), module);
            return true;
        }
        return false;
    }

    protected void WriteModuleList(VisualGDB.Android.AndroidModule module, string varName, string[] values, string sep = " ")
    {
        if (values == null)
            return;
        string newVal = String.Join(sep, values);
        WriteModuleVariable(module, varName, newVal);
    }

    protected void WriteModuleVariable(VisualGDB.Android.AndroidModule module, string varName, string value)
    {
        if (value != null && !UpdateVariable(varName, value, module.StartLine, module.Endline))
            InsertLineIntoModule(new VariableLine(varName, value, AssignmentKind.Simple, 0, 0), module);
    }

    /// <summary>
    /// The new line takes the closing include's line number, pushing that include and everything
    /// after it down by one; raising module.Endline keeps the include inside the module's range for
    /// later writes.
    /// </summary>
    protected void InsertLineIntoModule(Line2 newEntry, VisualGDB.Android.AndroidModule module)
    {
        InsertLine(newEntry, module.Endline);
        module.Endline++;
    }

    /// <summary>
    /// Appends a blank line, the CLEAR_VARS include, LOCAL_MODULE, LOCAL_SRC_FILES (empty when
    /// null), LOCAL_EXPORT_C_INCLUDES when given, and the closing include that matches OutputType;
    /// the module object's own line numbers are not updated. The directives become DirectiveLine
    /// entries of kind Include, which is what lets GetAndroidModules find this module afterwards.
    /// </summary>
    public void WriteNewModule(VisualGDB.Android.AndroidModule module)
    {
        AddLine(new BlankOrCommentLine("", 0, 0));
        AddLine(new DirectiveLine("include $(CLEAR_VARS)", 0, 0));
        AddLine(new VariableLine("LOCAL_MODULE", module.Name, AssignmentKind.Simple, 0, 0));
        AddLine(new VariableLine("LOCAL_SRC_FILES", module.LocalSourceFiles != null ? String.Join(" ", module.LocalSourceFiles) : "", AssignmentKind.Simple, 0, 0));

        if (module.LocalExportIncludes != null)
            AddLine(new VariableLine("LOCAL_EXPORT_C_INCLUDES", String.Join(" ", module.LocalExportIncludes), AssignmentKind.Simple, 0, 0));

        if (module.OutputType == VisualGDB.Android.AndroidModuleType.PREBUILT_SHARED_LIBRARY)
        {
            AddLine(new DirectiveLine("include $(PREBUILT_SHARED_LIBRARY)", 0, 0));
        }
        else if (module.OutputType == VisualGDB.Android.AndroidModuleType.PREBUILT_STATIC_LIBRARY)
        {
            AddLine(new DirectiveLine("include $(PREBUILT_STATIC_LIBRARY)", 0, 0));
        }
        else if (module.OutputType == VisualGDB.Android.AndroidModuleType.BUILD_SHARED_LIBRARY)
        {
            AddLine(new DirectiveLine("include $(BUILD_SHARED_LIBRARY)", 0, 0));
        }
        else if (module.OutputType == VisualGDB.Android.AndroidModuleType.BUILD_STATIC_LIBRARY)
        {
            AddLine(new DirectiveLine("include $(BUILD_STATIC_LIBRARY)", 0, 0));
        }
        else if (module.OutputType == VisualGDB.Android.AndroidModuleType.BUILD_EXECUTABLE)
        {
            AddLine(new DirectiveLine("include $(BUILD_EXECUTABLE)", 0, 0));
        }
    }

    /// <summary>
    /// The TEST_FRAMEWORK_FLAGS reference is removed from the C and C++ flags and their ends are
    /// trimmed, so "-O2 $(TEST_FRAMEWORK_FLAGS)" comes back as "-O2" while the test flags
    /// themselves are returned separately.
    /// </summary>
    public VisualGDB.Android.AndroidApplicationToolFlags GetApplicationFlags()
    {
        var rv = new VisualGDB.Android.AndroidApplicationToolFlags();
        rv.APP_ABI = GetVariableValue("APP_ABI");
        rv.NDK_TOOLCHAIN_VERSION = GetVariableValue("NDK_TOOLCHAIN_VERSION");
        rv.APP_STL = GetVariableValue("APP_STL");
        rv.CFLAGS = GetVariableValue("APP_CFLAGS");
        rv.CXXFLAGS = GetVariableValue("APP_CPPFLAGS");
        rv.LDFLAGS = GetVariableValue("APP_LDFLAGS");
        rv.TestFlags = GetVariableValue(Property_ExtraTestFlags);
        rv.CFLAGS = rv.CFLAGS?.Replace(ExtraTestFlags, "").Trim();
        rv.CXXFLAGS = rv.CXXFLAGS?.Replace(ExtraTestFlags, "").Trim();
        return rv;
    }

    /// <summary>
    /// Undoes GetApplicationFlags: when TestFlags is non-empty the reference is added back to the C
    /// and C++ flags unless it is already there. Null values leave their variables alone; existing
    /// assignments are updated in place and missing ones are added.
    /// </summary>
    public void SetApplicationFlags(VisualGDB.Android.AndroidApplicationToolFlags flags)
    {
        if (flags == null)
            return;

        SetVariableValue("APP_ABI", flags.APP_ABI, false);
        SetVariableValue("NDK_TOOLCHAIN_VERSION", flags.NDK_TOOLCHAIN_VERSION, false);
        SetVariableValue("APP_STL", flags.APP_STL, false);

        string curFlags = flags.CFLAGS;
        if (!String.IsNullOrEmpty(flags.TestFlags))
            if (curFlags?.Contains(ExtraTestFlags) != true)
                curFlags = BSPEngine.LoadedBSP.Combine(curFlags, ExtraTestFlags, " ");
        SetVariableValue("APP_CFLAGS", curFlags, false);

        curFlags = flags.CXXFLAGS;
        if (!String.IsNullOrEmpty(flags.TestFlags))
            if (curFlags?.Contains(ExtraTestFlags) != true)
                curFlags = BSPEngine.LoadedBSP.Combine(curFlags, ExtraTestFlags, " ");
        SetVariableValue("APP_CPPFLAGS", curFlags, false);

        SetVariableValue("APP_LDFLAGS", flags.LDFLAGS, false);
        // Passed with extraSafety, so when TEST_FRAMEWORK_FLAGS is new it goes near the top rather
        // than at the end; a ":=" assignment expands references when it is read, so a definition
        // placed after it would not reach it.
        SetVariableValue(Property_ExtraTestFlags, flags.TestFlags, true);
    }

    /// <summary>
    /// Updates the first assignment of the name anywhere in the file; otherwise adds a ":=" line
    /// after the last entry, or with extraSafety at the first entry that is neither empty nor a
    /// comment (0 when there is none). A null value changes nothing.
    /// </summary>
    protected void SetVariableValue(string entryName, string entryValue, bool extraSafety = false)
    {
        if (entryValue == null)
            return;
        if (!UpdateVariable(entryName, entryValue, 0, -1))
        {
            int newLine = Lines.Count > 0 ? LastEndline + 1 : 0;
            if (extraSafety)
                newLine = Enumerable.Range(0, Lines.Count).FirstOrDefault(x => IsPotentialDefinitionStart(x));
            InsertLine(new VariableLine(entryName, entryValue, AssignmentKind.Simple, 0, 0), newLine);
        }
    }
    #endregion

    #region Utils
    /// <summary>
    /// Splits the first matching value on sep, then trims CR, LF and tab from each piece and drops
    /// empty pieces; a continued value stored as "a " CRLF "b" gives "a" and "b". Null when the
    /// variable is absent.
    /// </summary>
    public string[] GetVariableWords(string entryName, string sep = " ", int start_line = 0, int end_line = -1)
    {
        string value = GetVariableValue(entryName, start_line, end_line);

        if (value == null)
            return null;

        string[] values = value.Split(new string[] { sep }, StringSplitOptions.RemoveEmptyEntries);

        for (int n = 0; n < values.Length; ++n)
        {
            values[n] = values[n].Trim(new char[] { '\r', '\n', '\t' });
        }

        return values.Where( x => x != "").ToArray();
    }

    /// <summary>
    /// Returns the value of the first VariableLine with this exact name, whatever its operator,
    /// with continuation backslashes already removed. A start_line of 0 or less searches from the
    /// first entry and a negative end_line runs to the end; otherwise the search stops before the
    /// entry that holds end_line.
    /// </summary>
    public string GetVariableValue(string entryName, int start_line = 0, int end_line = -1)
    {
        int from = 0;
        if (start_line > 0)
            from = this.FindLineIndex(start_line);
        int to = Lines.Count;
        if (end_line >= 0)
            to = this.FindLineIndex(end_line);

        for (int n = from; n < to; ++n)
        {
            Line2 l = Lines[n];
            VariableLine v = l as VariableLine;
            if (v != null && v.Name == entryName)
                return v.GetRawValue();
        }

        return null;
    }

    /// <summary>
    /// Only updates an existing assignment; returns false when the array is null or no assignment
    /// of the name exists, and adds no line.
    /// </summary>
    public bool SetWrappedItemsVariable(string entryName, string[] entryValues, int maxLineSize)
    {
        if (entryValues == null)
            return false;

        var newVal = Util.EscapeNewlinesIfNeeded(entryValues, maxLineSize);
        return UpdateVariable(entryName, newVal);
    }

    /// <summary>
    /// Joins the items with sep and updates the first assignment within the range; false when
    /// nothing was updated.
    /// </summary>
    public bool SetJoinedItemsVariable(string entryName, string[] entryValues, string sep = " ", int start_line = 0, int end_line = -1)
    {
        if (entryValues == null)
            return false;

        string entryValue = String.Join(sep, entryValues);
        return UpdateVariable(entryName, entryValue, start_line, end_line);
    }

    /// <summary>
    /// Uses the same range rules as GetVariableValue and changes only the first match, appending
    /// sep and the new text to its current value; false when none matched.
    /// </summary>
    public bool AppendToVariable(string entryName, string entryValue, int start_line = 0, int end_line = -1, string sep = " ")
    {
        int from = 0;
        if (start_line > 0)
            from = FindLineIndex(start_line);
        int to = Lines.Count;
        if (end_line >= 0)
            to = FindLineIndex(end_line);

        for (int n = from; n < to; ++n)
        {
            VariableLine v = Lines[n] as VariableLine;
            if (v != null && v.Name == entryName.Trim())
            {
                v.SetValue(v.GetRawValue() + sep + entryValue);
                return true;
            }
        }

        return false;
    }

    public bool UpdateVariable(string entryName, string entryValue, int start_line = 0, int end_line = -1)
    {
        // A value ending in an odd run of backslashes would make the saved line continue onto the
        // next one, so one more backslash is added: C:\out\ becomes C:\out\\.
        if (Line2.EndsWithContinuation(entryValue))
            entryValue += "\\";

        int from = 0;
        if (start_line > 0)
            from = FindLineIndex(start_line);
        int to = Lines.Count;
        if (end_line >= 0)
            to = FindLineIndex(end_line);

        for (int n = from; n < to; ++n)
        {
            VariableLine v = Lines[n] as VariableLine;
            // Names are matched against entryName after trimming it; a null entryValue empties the
            // matched assignment.
            if (v != null && v.Name == entryName.Trim())
            {
                v.SetValue(entryValue);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Replaces the value of an existing assignment, which keeps its own operator; op is used only
    /// when a new line is appended after the last entry. A null name or value changes nothing.
    /// </summary>
    public void SetVariable(string entryName, string entryValue, AssignmentKind op)
    {
        if (entryValue == null || entryName == null)
            return;

        if (!UpdateVariable(entryName, entryValue, 0, -1))
            InsertLine(new VariableLine(entryName, entryValue, op, 0, 0), Lines.Count > 0 ? LastEndline + 1 : 0);
    }

    /// <summary>
    /// Appends after the last entry's last physical line.
    /// </summary>
    protected void AddLine(Line2 newEntry)
    {
        InsertLine(newEntry, LastEndline + 1);
    }

    protected void InsertLine(Line2 newEntry, int position)
    {
        int startEntry = FindLineIndex(position);
        if (startEntry == 0 && Lines.Count == 0)
        {
            Lines.Insert(0, new BlankOrCommentLine("# Generated by VisualGDB", 0, 0));
            ++startEntry;
            ++position;
        }
        newEntry.StartLine = position;
        newEntry.Endline = position;
        Lines.Insert(startEntry, newEntry);
        for (int x = startEntry + 1; x < Lines.Count; ++x)
        {
            ++Lines[x].StartLine;
            ++Lines[x].Endline;
        }
    }

    /// <summary>
    /// Checks entries backwards from the one covering start_line toward the first, comparing each
    /// entry's full text including indent, and returns the StartLine of the first hit or -1. With
    /// the default start_line of 0 only the first entry is checked.
    /// </summary>
    public int FindLineStartingWith(string prefix, int start_line = 0)
    {
        start_line = FindLineIndex(start_line);
        for (int n = Math.Min(start_line, Lines.Count - 1); n >= 0; --n)
            if (Lines[n].ToString().StartsWith(prefix))
                return Lines[n].StartLine;
        return -1;
    }

    /// <summary>
    /// Unknown values fall back to "=".
    /// </summary>
    public static string GetAssignmentOperator(AssignmentKind op)
    {
        switch (op)
        {
            case Makefile.AssignmentKind.Recursive:
                return "=";
            case Makefile.AssignmentKind.Simple:
                return ":=";
            case Makefile.AssignmentKind.Append:
                return "+=";
            case Makefile.AssignmentKind.Conditional:
                return "?=";
        }
        return "=";
    }

    /// <summary>
    /// Returns "" for a value without a keyword.
    /// </summary>
    public static string GetDirectiveKeyword(DirectiveKind t)
    {
        switch (t)
        {
            case Makefile.DirectiveKind.IfEq:
                return "ifeq";
            case Makefile.DirectiveKind.IfNeq:
                return "ifneq";
            case Makefile.DirectiveKind.IfDef:
                return "ifdef";
            case Makefile.DirectiveKind.IfNdef:
                return "ifndef";
            case Makefile.DirectiveKind.Else:
                return "else";
            case Makefile.DirectiveKind.EndIf:
                return "endif";
            case Makefile.DirectiveKind.Define:
                return "define";
            case Makefile.DirectiveKind.Undefine:
                return "undefine";
            case Makefile.DirectiveKind.EndDef:
                return "endef";
            case Makefile.DirectiveKind.Include:
                return "include";
            case Makefile.DirectiveKind.IncludeOptional:
                return "-include";
            case Makefile.DirectiveKind.SInclude:
                return "sinclude";

        }
        return "";
    }

    /// <summary>
    /// True when the entry's text is non-empty and, after trimming, does not start with '#';
    /// SetVariableValue uses it to find the first definition-like entry.
    /// </summary>
    private bool IsPotentialDefinitionStart(int index)
    {
        return !String.IsNullOrEmpty(Lines[index].ToString()) && !Lines[index].ToString().Trim().StartsWith("#");
    }
    #endregion


    /// <summary>
    /// Base for all entries: the text is split into Indent, Content (the code before any comment)
    /// and Comment; subclasses parse Content further in their constructors and rebuild text with
    /// BuildText.
    /// </summary>
    public abstract class Line2
    {
        /// <summary>
        /// Null only for entries made with the line-number-only constructor until Text is assigned;
        /// ToString then falls back to BuildText.
        /// </summary>
        protected string RawText;
        public string Content;
        /// <summary>
        /// Null means no unescaped '#' was found; "" means a '#' with nothing after it.
        /// </summary>
        public string Comment;

        /// <summary>
        /// Zero-based physical line numbers, both inclusive; Endline is larger than StartLine only
        /// for entries built from continued lines.
        /// </summary>
        public int StartLine;
        public int Endline;

        public string Text
        {
            get { return RawText; }
            // Assigning Text re-splits Indent, Content and Comment only; fields a subclass parsed
            // in its constructor, such as a VariableLine's Name and value, keep their old values.
            set
            {
                RawText = value ?? "";
                Indent = SplitLeadingWhitespace(RawText, out Content);
                Comment = SplitComment(Content, out Content);
            }
        }
        public string Indent = "";
        public Line2(string rawEntry, int startLine, int endLine)
        {
            StartLine = startLine;
            Endline = endLine;
            this.Text = rawEntry;
        }

        /// <summary>
        /// Leaves Text null, so ToString builds the text from the subclass fields until something
        /// assigns Text.
        /// </summary>
        public Line2(int startLine, int endLine)
        {
            StartLine = startLine;
            Endline = endLine;
        }

        /// <summary>
        /// Compares against ToString(), so any indent is part of the text being tested.
        /// </summary>
        public bool IsPrefixedBy(string prefix)
        {
            return this.ToString().StartsWith(prefix);
        }

        /// <summary>
        /// Default rebuild from the split parts; only used while Text is null.
        /// </summary>
        protected virtual string BuildText()
        {
            return Indent + Content + CommentSuffix();
        }

        /// <summary>
        /// Example: "\t  x" returns "\t  " and puts "x" in the out parameter; an all-whitespace
        /// string returns itself with "" out; null or "" returns "" and passes the input through
        /// unchanged.
        /// </summary>
        public static string SplitLeadingWhitespace(string rawEntry, out string noIndentEntry)
        {
            string Indent = "";
            noIndentEntry = rawEntry;
            if (String.IsNullOrEmpty(rawEntry))
                return Indent;

            noIndentEntry = rawEntry.TrimStart();
            if (noIndentEntry.Length == 0)
            {
                Indent = rawEntry;
            }
            else if (noIndentEntry.Length < rawEntry.Length)
            {
                int start = rawEntry.IndexOf(noIndentEntry);
                if (start >= 0)
                {
                    Indent = rawEntry.Substring(0, rawEntry.Length - noIndentEntry.Length);
                }
            }
            return Indent;
        }

        /// <summary>
        /// Mirror of SplitLeadingWhitespace for the end: "x \t" returns " \t" with "x" out.
        /// </summary>
        public static string SplitTrailingWhitespace(string rawEntry, out string noTrailingEntry)
        {
            string trailing = "";
            noTrailingEntry = rawEntry;
            if (String.IsNullOrEmpty(rawEntry))
                return trailing;

            noTrailingEntry = rawEntry.TrimEnd();
            if (noTrailingEntry.Length == 0)
            {
                trailing = rawEntry;
            }
            else if (noTrailingEntry.Length < rawEntry.Length)
            {
                trailing = rawEntry.Substring(noTrailingEntry.Length);
            }
            return trailing;
        }

        public static bool IsContinuationPlaceholder(string line)
        {
            return false;
        }

        /// <summary>
        /// Trailing whitespace is ignored, then the run of backslashes at the end is counted; an
        /// odd count means the last one is not escaped and the line continues. A line ending in one
        /// backslash continues, one ending in two does not, one ending in three does.
        /// </summary>
        internal static bool EndsWithContinuation(string line)
        {
            if (String.IsNullOrEmpty(line))
                return false;
            line = line.TrimEnd();
            if (line.Length == 0)
                return false;
            if (line[line.Length - 1] == '\\')
            {
                int count = 0; // ends with incomplete line
                for (int pos = line.Length - 1; pos >= 0; --pos)
                {
                    if (line[pos] != '\\')
                        break;
                    ++count;
                }
                return count % 2 != 0;
            }
            return false;
        }

        /// <summary>
        /// Joins lines[start] with each following physical line for as long as the current one ends
        /// in a continuation, with CRLF between them and the backslashes kept, and returns the
        /// index of the last line joined. The file's last line ends the logical line even when it
        /// ends in a backslash; the array itself is not modified.
        /// </summary>
        public static int ReadLogicalLine(int start, ref string[] lines, out string retEntry)
        {
            retEntry = lines[start];
            int end = start;
            while (end + 1 < lines.Length && EndsWithContinuation(lines[end]))
            {
                ++end;
                retEntry += Makefile.NewLine + lines[end];
            }

            return end;
        }

        /// <summary>
        /// Rebuilds the comment with its '#', or nothing when there was none.
        /// </summary>
        protected string CommentSuffix()
        {
            if (this.Comment == null)
                return "";
            return "#" + this.Comment;
        }

        /// <summary>
        /// Finds the first '#' preceded by an even number of backslashes, zero included, and splits
        /// there. In "A = x\#y # note" the first '#' follows one backslash and is skipped; the
        /// second gives content "A = x\#y " and comment " note". Returns null, with the whole text
        /// as content, when no such '#' exists.
        /// </summary>
        protected static string SplitComment(string rawEntry, out string newEntry)
        {
            string trailingComment = null;
            int start = rawEntry.IndexOf('#');
            while (start > 0)
            {
                int numSlashes = 0;
                for (int tmp = start; tmp > 0 && rawEntry[tmp - 1] == '\\'; --tmp)
                    ++numSlashes;
                if (numSlashes % 2 == 0)
                    break;
                start = rawEntry.IndexOf('#', start + 1);
            }
            if (start >= 0)
            {
                newEntry = rawEntry.Substring(0, start);
                if (start + 1 < rawEntry.Length)
                    trailingComment = rawEntry.Substring(start + 1);
                else
                    trailingComment = "";
            }
            else
            {
                newEntry = rawEntry;
            }
            return trailingComment;
        }

        /// <summary>
        /// Entries that have text, which includes every parsed line, return it as stored; only
        /// entries that were never given text are rebuilt.
        /// </summary>
        public override string ToString()
        {
            if (Text == null)
                return BuildText();
            return Text;
        }
    }

    /// <summary>
    /// An assignment "name op value": the name, the operator, and the whitespace around name and
    /// value are kept separately so BuildText can reproduce the original layout after the value
    /// changes.
    /// </summary>
    public class VariableLine : Line2
    {
        public readonly AssignmentKind Operator = AssignmentKind.Recursive;

        private static readonly Dictionary<char, AssignmentKind> s_AssignOpValues = new Dictionary<char, AssignmentKind> { {':', AssignmentKind.Simple }, { '?', AssignmentKind.Conditional }, { '+', AssignmentKind.Append } };

        public readonly string Name = "";
        private readonly string NamePadding = "";
        protected string ValueLeadingSpace = "";
        private readonly string ValueTrailing = "";
        /// <summary>
        /// Holds the value with continuation backslashes removed but its line breaks kept;
        /// BuildText puts the backslashes back.
        /// </summary>
        private string m_Value = "";

        public VariableLine(string rawEntry, int startLine, int endLine)
            : base(rawEntry, startLine, endLine)
        {
            // Content already has the indent and any comment removed, so the name starts at index
            // 0 and NamePadding can be cut right after it.
            string rawVar = this.Content;
            int assignIndex = rawVar.IndexOf('=');
            string key = "";

            // Example: "CFLAGS += -O2 " gives Name "CFLAGS", NamePadding " ", Operator Append,
            // ValueLeadingSpace " ", value "-O2" and ValueTrailing " ". Without any '=' all fields
            // keep their defaults.
            if (assignIndex >= 0)
            {
                if (assignIndex > 0)
                {
                    bool isOpsPresent = false;
                    foreach (var r in s_AssignOpValues)
                    {
                        if (rawVar[assignIndex - 1] == r.Key)
                        {
                            key = rawVar.Substring(0, assignIndex - 1);
                            Operator = r.Value;
                            isOpsPresent = true;
                            break;
                        }
                    }
                    if (!isOpsPresent)
                    {
                        Operator = AssignmentKind.Recursive;
                        key = rawVar.Substring(0, assignIndex) ;
                    }
                }

                // An indented line whose text starts with '=' passes IsVariableAssignment and
                // keeps an empty name here.
                Name = key.Trim();
                if (key.Length > Name.Length)
                    NamePadding = key.Substring(Name.Length);
                else
                    NamePadding = "";

                var value = rawVar.Substring(assignIndex + 1) ;

                int valueStart = 0;
                for (; valueStart < value.Length; ++valueStart)
                    if (!Char.IsWhiteSpace(value[valueStart]))
                        break;

                // Counts trailing whitespace but never past the leading whitespace, so an
                // all-blank value ends up as "" instead of overlapping ranges.
                int valueEnd = 0;
                for (; valueEnd < value.Length - valueStart; ++valueEnd)
                    if (!Char.IsWhiteSpace(value[value.Length - 1 - valueEnd]))
                        break;

                // Removes the backslash that ReadLogicalLine kept before each line break, so a
                // continued value "a \" CRLF "b" is stored as "a " CRLF "b".
                m_Value = value.Substring(valueStart, value.Length - valueStart - valueEnd).Replace("\\\r", "\r").Replace("\\\n", "\n");
                ValueLeadingSpace = value.Substring(0, valueStart);
                ValueTrailing = value.Substring(value.Length - valueEnd, valueEnd);
            }
        }

        /// <summary>
        /// Builds a new assignment without source text, so its text comes from BuildText until
        /// SetValue is called. A name with no trailing whitespace gets one space of padding and the
        /// value's own leading whitespace is used as is, so ("X", "1", Simple) renders as "X :=1".
        /// </summary>
        public VariableLine(string key, string value, AssignmentKind op, int start_line, int end_line)
            : base(start_line, end_line)
        {
            string tmpKey = key;
            Name = tmpKey.Trim();
            if (tmpKey.Length > Name.Length)
                NamePadding = tmpKey.Substring(Name.Length);
            else
                NamePadding = " ";

            string tmpVal = value;

            int valueStart = 0;
            for (; valueStart < tmpVal.Length; ++valueStart)
                if (!Char.IsWhiteSpace(tmpVal[valueStart]))
                    break;

            int valueEnd = 0;
            for (; valueEnd < tmpVal.Length - valueStart; ++valueEnd)
                if (!Char.IsWhiteSpace(tmpVal[tmpVal.Length - 1 - valueEnd]))
                    break;

            m_Value = tmpVal.Substring(valueStart, tmpVal.Length - valueStart - valueEnd).Replace("\\\r", "\r").Replace("\\\n", "\n");
            ValueLeadingSpace = tmpVal.Substring(0, valueStart);
            ValueTrailing = tmpVal.Substring(tmpVal.Length - valueEnd, valueEnd);
            Operator = op;
        }

        /// <summary>
        /// A null or empty list stores an empty value; otherwise the items are joined with single
        /// spaces.
        /// </summary>
        public void SetValueFromList(List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                SetValue(null);
                return;
            }
            string val = String.Join(" ", values.ToArray());
            SetValue(val);
        }

        public void SetValueFromArray(string[] values)
        {
            if (values == null || values.Length == 0)
            {
                SetValue(null);
                return;
            }
            string val = String.Join(" ", values);
            SetValue(val);
        }

        /// <summary>
        /// Trims the value, ensures at least one space after the operator, and regenerates Text, so
        /// the entry is written from its fields from now on. Example: "X:=" set to "  y " becomes
        /// "X:= y".
        /// </summary>
        public void SetValue(string value)
        {
            if (value == null)
                value = "";

            m_Value = value.Trim();
            if (String.IsNullOrEmpty(ValueLeadingSpace))
                ValueLeadingSpace = " ";
            Text = BuildText();
        }

        public List<string> GetValueList()
        {
            return new List<string>(GetValueWords());
        }

        /// <summary>
        /// Splits on any space, tab, CR or LF, unlike GetVariableWords, which splits on one given
        /// separator; an empty value gives an empty array.
        /// </summary>
        public string[] GetValueWords()
        {
            if (String.IsNullOrEmpty(m_Value))
                return new string[0];
            return m_Value.Split(new char[]{ ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

        }

        public string GetRawValue()
        {
            if (m_Value == null)
                return null;
            return m_Value;
        }

        /// <summary>
        /// Re-inserts a backslash before each line break of a multi-line value that lacks one, so
        /// the value "a " CRLF "b" is written as "a \" CRLF "b".
        /// </summary>
        protected override string BuildText()
        {
            var newVal = m_Value;
            if (m_Value.Contains("\n"))
            {
                var sb = new System.Text.StringBuilder();
                var prevStart = 0;
                var newLinePos = m_Value.IndexOf('\n');
                while (newLinePos != -1)
                {
                    var lineEntry = m_Value.Substring(prevStart, newLinePos - prevStart + 1);
                    prevStart = newLinePos + 1;
                    string trimmedLineEntry = lineEntry.TrimEnd('\r', '\n');
                    if (!trimmedLineEntry.EndsWith("\\"))
                        lineEntry = trimmedLineEntry + "\\" + lineEntry.Substring(trimmedLineEntry.Length);
                    sb.Append(lineEntry);
                    newLinePos = m_Value.IndexOf('\n', prevStart + 1);
                }

                sb.Append(m_Value.Substring(prevStart));
                newVal = sb.ToString();
            }
            return Indent + Name + NamePadding + GetAssignmentOperator(Operator) + ValueLeadingSpace + newVal + ValueTrailing + CommentSuffix();
        }

        /// <summary>
        /// Accepts text whose first '=' (or the ':', '?' or '+' right before it) has a name before
        /// it with no space inside after trimming, that does not start with a quote, and, when the
        /// text starts with '$', whose name starts with "$(". "CC = gcc" and "x:=1" pass; "echo
        /// a=b" fails because "echo a" contains a space; "=x" fails because the '=' is at index 0.
        /// </summary>
        public static bool IsVariableAssignment(string rawEntry)
        {
            if (String.IsNullOrEmpty(rawEntry))
                return false;
            int assignIndex = rawEntry.IndexOf("=");
            bool invalidAssignment = false;
            if (assignIndex > 0)
            {
                foreach (var r in s_AssignOpValues)
                {
                    if (rawEntry[assignIndex - 1] == r.Key)
                    {
                        assignIndex--;
                        break;
                    }
                }
                    
                invalidAssignment = rawEntry.Substring(0, assignIndex).Trim().IndexOf(" ") >= 0;
            }

            if (assignIndex > 0 && !invalidAssignment && !rawEntry.TrimStart().StartsWith("\"") && !rawEntry.TrimStart().StartsWith("'"))
            {
                if (!rawEntry.StartsWith("$"))
                    return true;

                var key = rawEntry.Substring(0, assignIndex).Trim();
                if (key.StartsWith("$("))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// A rule "targets: prerequisites", split at the first ':'; TargetName keeps any space before
    /// the ':' and PrerequisiteText everything after it.
    /// </summary>
    internal class RuleLine : Line2
    {
        /// <summary>
        /// Hides the base Text only when the entry is used through a RuleLine reference; through
        /// Line2, as in Lines, the full raw text is returned.
        /// </summary>
        public new string Text
        {
            get { return TargetName; }
        }

        public string Prerequisites
        {
            get { return PrerequisiteText; }
        }

        protected string TargetName = "";
        protected string PrerequisiteText = "";

        public RuleLine(string rawEntry, int startLine, int endLine)
            : base(rawEntry, startLine, endLine)
        {
            var rawVar = this.Content;
            int separatorIndex = rawVar.IndexOf(':');
            if (separatorIndex >= 0)
            {
                TargetName = rawVar.Substring(0, separatorIndex);
                if (separatorIndex + 1 < rawVar.Length)
                    PrerequisiteText = rawVar.Substring(separatorIndex + 1);
            }
        }

        protected override string BuildText()
        {
            return Indent + TargetName + ":" + PrerequisiteText + CommentSuffix();
        }

        /// <summary>
        /// Rejects lines starting with a tab, lines with '=' before the first ':', and lines where
        /// that ':' is directly followed by '='. "all: main.o" passes; "a = b:c" and "x := y" fail.
        /// ParseLines tests assignments first, so "a: b=c" reaches this test and passes as a rule.
        /// </summary>
        public static bool IsRuleLine(string rawEntry)
        {
            if (String.IsNullOrEmpty(rawEntry))
                return false;
            if (rawEntry.StartsWith("\t"))
                return false;
            var separatorIndex = rawEntry.IndexOf(':');
            var assignIndex = rawEntry.IndexOf('=');
            if (assignIndex >= 0 && assignIndex < separatorIndex)
                return false;

            if (separatorIndex >= 0)
            {
                if (separatorIndex+1 == rawEntry.Length || rawEntry[separatorIndex+1] != '=')
                    return true;
            }
            return false;
        }
    }

    internal class RecipeLine : Line2
    {
        public RecipeLine(string rawEntry, int startLine, int endLine)
            : base(rawEntry, startLine, endLine)
        { }

        /// <summary>
        /// Only a prefix test; ParseLines applies it only right after a rule line, with the current
        /// .RECIPEPREFIX character.
        /// </summary>
        public static bool IsRecipeLine(string rawEntry, string prefix = "\t")
        {
            if (String.IsNullOrEmpty(rawEntry))
                return false;
            return rawEntry.StartsWith(prefix);
        }
    }

    internal class BlankOrCommentLine : Line2
    {
        public BlankOrCommentLine(string rawEntry, int startLine, int endLine)
            : base(rawEntry, startLine, endLine)
        { }

        /// <summary>
        /// Rebuilds only the indent and the comment; a blank or comment line has no other content.
        /// </summary>
        protected override string BuildText()
        {
            return Indent + CommentSuffix();
        }

        /// <summary>
        /// True for whitespace-only text and for text whose first non-whitespace character is '#';
        /// false for null.
        /// </summary>
        public static bool IsBlankOrComment(string rawEntry)
        {
            if (rawEntry == null)
                return false;
            if (rawEntry.Trim() == "")
                return true;
            return rawEntry.TrimStart().StartsWith("#");
        }
    }

    /// <summary>
    /// A conditional, define or include line: Kind, the argument after the keyword, and the
    /// whitespace around that argument are kept so BuildText can rebuild it.
    /// </summary>
    internal class DirectiveLine : Line2
    {
        protected DirectiveKind Kind;
        private readonly string ArgumentPadding = "";
        private readonly string ArgumentTrailing = "";
        protected string Argument = "";

        public DirectiveLine(string rawEntry, int startLine, int endLine)
            : base(rawEntry, startLine, endLine)
        {
            // No keyword is a prefix of another, so at most one kind matches; if none does, Kind
            // keeps its default, IfEq, and Argument stays "".
            foreach (DirectiveKind directive in Enum.GetValues(typeof(DirectiveKind)))
            {
                string directiveTxt = GetDirectiveKeyword(directive);
                if (Content.StartsWith(directiveTxt))
                {
                    Kind = directive;
                    Argument = Content.Substring(directiveTxt.Length);
                }
            }

            // A missing separator becomes one space so the rebuilt line keeps keyword and argument
            // apart.
            ArgumentPadding = SplitLeadingWhitespace(Argument, out Argument);
            if (String.IsNullOrEmpty(ArgumentPadding))
                ArgumentPadding = " ";

            ArgumentTrailing = SplitTrailingWhitespace(Argument, out Argument);
            if (ArgumentTrailing == null)
                ArgumentTrailing = "";
        }

        public string GetArgument()
        {
            return Argument;
        }

        public DirectiveKind GetKind()
        {
            return Kind;
        }

        protected override string BuildText()
        {
            return Indent + GetDirectiveKeyword(Kind) + ArgumentPadding + Argument + ArgumentTrailing + CommentSuffix();
        }


        /// <summary>
        /// The keyword must be followed by a space once leading whitespace is skipped; a tab after
        /// the keyword, or a bare "endif" or "else" with nothing after it, does not count.
        /// </summary>
        public static bool IsDirectiveLine(string line)
        {
            if (String.IsNullOrEmpty(line))
                return false;
            string left = line.TrimStart();
            foreach (DirectiveKind r in Enum.GetValues(typeof(DirectiveKind)))
            {
                if (left.StartsWith(GetDirectiveKeyword(r) + " "))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Any line that no other test accepted, and every physical line kept after a parse failure; it
    /// is written back with its original text.
    /// </summary>
    internal class PlainLine : Line2
    {
        public PlainLine(string rawEntry, int startLine, int endLine)
            : base(rawEntry, startLine, endLine)
        { }

        /// <summary>
        /// True for every input.
        /// </summary>
        public static bool IsAnyLine(string line)
        {
            return true;
        }
    }
}
