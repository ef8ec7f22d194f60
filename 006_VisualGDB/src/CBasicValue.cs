/*
 * Two parts work together here. The first is an expression tree whose nodes evaluate themselves
 * against an Evaluator and a Scope2, producing Value objects or reporting errors through the
 * evaluator. The second, SourceSearch, indexes generator scripts found under registered search
 * paths, caching one entry per full path and re-parsing a script only when its write time changes.
 * Execute drives a whole run: it resolves a source file, filters its symbols by name and reads
 * their metadata. It then parses the generator script and evaluates its main generator with the
 * targets plus any extra argument values, and writes the output. The working directory it creates
 * is deleted in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

public abstract class Expression
{
    /// <summary>
    /// Source position passed to every error report raised while evaluating this node.
    /// </summary>
    public SourceSpan Location;

    public abstract Value Evaluate(Evaluator evaluator, Scope2 scope);

    protected Expression()
    {
    }

    public class Identifier : Expression
    {
        public string Text;
        public bool TraceEnabled;

        public override string ToString()
        {
            return Text;
        }

        /// <summary>
        /// Literal forms are tried before scope lookup, so a scope name such as "true" or "12" can
        /// never be reached through an identifier.
        /// </summary>
        public override Value Evaluate(Evaluator evaluator, Scope2 scope)
        {
            // When tracing is on, control goes to the evaluator's ThrowEvaluationError with no
            // object, before any value is produced.
            if (TraceEnabled)
                evaluator.ThrowEvaluationError(Location, scope, null);

            int val;
            if (int.TryParse(Text, out val))
                return new Value.IntegerValue(val);
            // Hex parsing allows the int's full bit pattern, so "0x1F" gives 31 and "0xFFFFFFFF"
            // gives -1.
            if (Text.StartsWith("0x") && int.TryParse(Text.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out val))
                return new Value.IntegerValue(val);
            if (Text == "true")
                return new Value.IntegerValue(1);
            if (Text == "false")
                return new Value.IntegerValue(0);

            // An unknown name is reported but still returns null, so callers must tolerate a null
            // Value.
            var r = scope.Lookup(Text);
            if (r == null)
                evaluator.ReportError(Location, "No '" + Text + "' in current context");
            return r;
        }

        /// <summary>
        /// Resolves this name as a member of obj; a null obj marks the head of a member chain,
        /// which falls back to ordinary evaluation.
        /// </summary>
        public Value ResolveMember(Value obj, Evaluator evaluator, Scope2 scope)
        {
            if (TraceEnabled && obj != null)
                evaluator.ThrowEvaluationError(Location, scope, obj);
            if (obj == null)
                return Evaluate(evaluator, scope);

            // Only values implementing IFieldProvider can expose fields; anything else is reported
            // as not an object.
            var rt = obj as Value.IFieldProvider;
            if (rt != null)
            {
                var f = rt.GetField(Text);
                if (f == null)
                    evaluator.ReportError(Location, string.Format("'{0}' does not have a '{1}' field'", rt, Text));
                return f;
            }

            evaluator.ReportError(Location, string.Format("'{0}' is not an object'", obj));
            return null;
        }
    }

    public class StringDefault : Expression
    {
        public readonly string Value;

        public StringDefault(string val)
        {
            Value = val;
        }

        public override string ToString()
        {
            // The text is wrapped in quotes without escaping, so ToString is for display only.
            return "\"" + Value + "\"";
        }

        public override Value Evaluate(Evaluator evaluator, Scope2 scope)
        {
            return new Value.StringValue(Value);
        }
    }

    public class IntegerDefault : Expression
    {
        public int Value;

        public override string ToString()
        {
            return Value.ToString();
        }

        public override Value Evaluate(Evaluator evaluator, Scope2 scope)
        {
            return new Value.IntegerValue(Value);
        }
    }

    public class UnaryExpr : Expression
    {
        public string Operator;
        public Expression Operand;

        public override string ToString()
        {
            return string.Format("({0}{1})", Operator, Operand);
        }

        public override Value Evaluate(Evaluator evaluator, Scope2 scope)
        {
            // A null operand yields null without a further report; ApplyOperator gets null as its
            // second operand, which marks the call as unary.
            var obj = Operand.Evaluate(evaluator, scope);
            if (obj == null)
                return null;
            return obj.ApplyOperator(Operator, Location, evaluator, scope, null);
        }
    }

    public class CallExpr : Expression
    {
        public List<Expression> Arguments;
        public Expression Function;

        /// <summary>
        /// Two kinds of callee are accepted: template values go through evaluator.CallFunction, and
        /// native callables are invoked directly with their bound Target. Every argument is
        /// evaluated in the caller's scope before either kind is called.
        /// </summary>
        public override Value Evaluate(Evaluator evaluator, Scope2 scope)
        {
            var function = Function.Evaluate(evaluator, scope);
            var fn = function as Value.TemplateValue;
            if (fn != null)
                return evaluator.CallFunction(fn.Template, Location, scope, Arguments.ArraySelect(a => a.Evaluate(evaluator, scope)));

            var fr = function as Value.CallableValue;
            Value result;
            if (fr != null)
            {
                // Exceptions from a native callable become a reported error and a null result;
                // exceptions from the template path are not caught here.
                try
                {
                    result = fr.Callable(evaluator, scope, fr.Target, Arguments.ArraySelect(a => a.Evaluate(evaluator, scope)));
                }
                catch (Exception ex)
                {
                    evaluator.ReportError(Location, ex.Message);
                    result = null;
                }
            }
            else
            {
                evaluator.ReportError(Location, "Expected a function");
                // A non-function callee is reported, yet evaluation continues with the integer 1
                // rather than null.
                return new Value.IntegerValue(1);
            }
            return result;
        }

        public override string ToString()
        {
            return string.Format("{0}(", Function) + string.Join(", ", Arguments.ArraySelect(a => a.ToString())) + ")";
        }
    }

    public class BinaryExpr : Expression
    {
        public string Operator;
        public Expression Left;
        public Expression Right;

        public override string ToString()
        {
            return string.Format("({0} {1} {2})", Left, Operator, Right);
        }

        /// <summary>
        /// Walks a dotted chain, threading the current value through: the left side is resolved
        /// first, then the right side is resolved as a member of that result. For Left (a . b) and
        /// Right c, a is looked up in scope, b is fetched from a, and c from b.
        /// </summary>
        private Value ResolveMemberAccessChain(Value tval, Evaluator evaluator, Scope2 scope)
        {
            if (Operator != ".")
            {
                evaluator.ReportError(Location, "Expected a member access operator");
                return null;
            }

            // A left side that is neither an identifier nor a chain is evaluated on its own,
            // discarding any incoming tval.
            if (Left is Identifier)
                tval = ((Identifier)Left).ResolveMember(tval, evaluator, scope);
            else if (Left is BinaryExpr)
                tval = ((BinaryExpr)Left).ResolveMemberAccessChain(tval, evaluator, scope);
            else
                tval = Left.Evaluate(evaluator, scope);

            // The right side must name a member, either an identifier or a nested chain; any other
            // expression is rejected.
            if (Right is Identifier)
                tval = ((Identifier)Right).ResolveMember(tval, evaluator, scope);
            else if (Right is BinaryExpr)
                tval = ((BinaryExpr)Right).ResolveMemberAccessChain(tval, evaluator, scope);
            else
            {
                evaluator.ReportError(Right.Location, "Expected a member access operator");
                return null;
            }
            return tval;
        }

        /// <summary>
        /// "." and "is" are resolved structurally, without evaluating the right side as a value;
        /// every other operator evaluates both sides first.
        /// </summary>
        public override Value Evaluate(Evaluator evaluator, Scope2 scope)
        {
            if (Operator == ".")
                return ResolveMemberAccessChain(null, evaluator, scope);
            if (Operator == "is")
                return new Value.IntegerValue(IsDerivedFromType(evaluator, scope) ? 1 : 0);

            // Left and right are always both evaluated before the operator is applied, so there is
            // no short-circuiting here.
            var l = Left.Evaluate(evaluator, scope);
            var r = Right.Evaluate(evaluator, scope);
            // A null on either side means an error was already produced further down, so the
            // result stays null.
            if (l == null || r == null)
                return null;
            return l.ApplyOperator(Operator, Location, evaluator, scope, r);
        }

        /// <summary>
        /// The right side of "is" must be a bare identifier naming the type; the left side is
        /// evaluated normally and a null left is simply false.
        /// </summary>
        private bool IsDerivedFromType(Evaluator evaluator, Scope2 scope)
        {
            var l = Left.Evaluate(evaluator, scope);
            if (l == null)
                return false;
            var r = Right as Identifier;
            if (r != null)
                return l.IsType(r.Text);
            evaluator.ReportError(Location, string.Format("'{0}' is not a type name", Right));
            return false;
        }
    }
}

/// <summary>
/// Finds generator scripts by extension under registered search paths and indexes them by the
/// symbol kinds each script declares it suits.
/// </summary>
public class SourceSearch
{
    public readonly string Extension;
    private string primaryPath;
    /// <summary>
    /// Cached result of the last scan; null until ScanEntries runs, then reused until a forced
    /// rescan.
    /// </summary>
    private IErrorInfo[] entries;

    /// <summary>
    /// Maps a symbol kind to the tag names a script's SuggestFor list may contain. Typedef and Enum
    /// are tested before the general type check, so they get their own tag instead of "Record".
    /// </summary>
    private static string[] GetConditionsForKind(LanguageTokenType type)
    {
        var result = new List<string>();
        if (type == LanguageTokenType.Typedef)
            result.Add("Typedef");
        else if (type == LanguageTokenType.Enum)
            result.Add("Enum");
        else if (SymbolKindExtensions.IsTypeKind(type))
            result.Add("Record");
        else if (type == LanguageTokenType.Value)
            result.Add("Value");
        else if (SymbolKindExtensions.IsVariableKind(type))
        {
            // Variable kinds may carry up to three tags, for example a function argument gets
            // "Variable" and "FunctionArgument", plus "Field" if IsStaticOrField also holds.
            result.Add("Variable");
            if (SymbolKindExtensions.IsStaticOrField(type))
                result.Add("Field");
            if (type == LanguageTokenType.FunctionArgument)
                result.Add("FunctionArgument");
        }
        else if (SymbolKindExtensions.IsFunctionKind(type))
            result.Add("Function");
        return result.ToArray();
    }

    public IErrorInfo[] FindByKind(LanguageTokenType targetType)
    {
        // Results are sorted by the script's Description text, falling back to the bare file name
        // when no description was found.
        return ScanEntries(false).OfType<SourceFileEntry>().Where(a => a.HasKind(targetType)).OrderBy(a => a.Details ?? PathUtils.GetFileName(a.Title)).ToArray();
    }

    public string PrimaryPath
    {
        get { return primaryPath; }
        private set { primaryPath = value; }
    }

    /// <summary>
    /// The first non-reference path added becomes PrimaryPath; later ones never replace it.
    /// </summary>
    public void AddPath(string path, bool isReference)
    {
        searchPaths.Add(new SearchPath() { Path = path, IsReference = isReference });
        if (!isReference && PrimaryPath == null)
            PrimaryPath = path;
    }

    private List<SearchPath> searchPaths = new List<SearchPath>();
    /// <summary>
    /// Keyed by full file path and kept across scans, so unchanged scripts keep their parsed state
    /// between rescans.
    /// </summary>
    private Dictionary<string, SourceFileEntry> knownEntries = new Dictionary<string, SourceFileEntry>();

    public SourceSearch(string extension)
    {
        Extension = extension;
    }

    public IErrorInfo[] ScanEntries(bool force = false)
    {
        if (force || entries == null)
        {
            // Keyed by bare file name, ignoring case, so a same-named script in a later search
            // path replaces one found earlier.
            var ks = new Dictionary<string, SourceFileEntry>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var l in searchPaths)
            {
                // Missing directories are skipped silently.
                if (!Directory.Exists(l.Path))
                    continue;
                foreach (var f in Directory.GetFiles(l.Path, "*" + Extension, SearchOption.AllDirectories))
                {
                    SourceFileEntry existing;
                    if (knownEntries.TryGetValue(f, out existing))
                    {
                        ks[Path.GetFileName(f)] = existing;
                        // Known entries are refreshed in place; a new path gets a fresh entry that
                        // parses itself in its constructor.
                        existing.Refresh();
                    }
                    else
                        ks[Path.GetFileName(f)] = knownEntries[f] = new SourceFileEntry(f, l.IsReference);
                }
            }
            entries = ks.Values.ToArray();
        }
        return entries;
    }

    public static void RunFromArgs(string cmd, string[] args, Action<string> msgout, bool reportTokenList = false)
    {
        // Six arguments are required because entries from index 5 onward are the names, so at
        // least one name must be given.
        if (args.Length < 6)
            throw new Exception("Usage: <script> <source> <CFLAGS file> <target file> <extra script args> <FQNs...>");
        var script = args[0];
        var source = args[1];
        var inputCFLags = args[2];
        var outputFile = args[3];
        var extraArgs = args[4];
        var names = args.Skip(5).ArraySelect(SizeFormatter.ToStrippedText);
        Execute(cmd, script, Path.GetFullPath(source), inputCFLags, outputFile, extraArgs, names, msgout, reportTokenList);
    }

    /// <summary>
    /// cmd is used as a scratch directory: it must not exist beforehand, and it is created here and
    /// removed in the finally block whatever the outcome.
    /// </summary>
    public static void Execute(string cmd, string script, string source, string inputCFLags, string outputFile, string extraArgs, string[] names, Action<string> msgout, bool reportTokens)
    {
        if (Directory.Exists(cmd))
            throw new Exception(cmd + " already exists");
        try
        {
            msgout("Processing " + script + "...");
            string[] cflags = new string[0];
            // "-" means no compiler flags; otherwise each line of the file becomes one trimmed
            // flag.
            if (inputCFLags != "-")
                cflags = File.ReadAllLines(inputCFLags).ArraySelect(a => a.Trim());
            if (!File.Exists(source))
                throw new Exception("Missing " + source);
            // An empty or "-" output path defaults to the source path with a ".out" extension, so
            // "/src/a.c" becomes "/src/a.out".
            if (string.IsNullOrEmpty(outputFile) || outputFile == "-")
                outputFile = Path.ChangeExtension(source, ".out");
            Directory.CreateDirectory(cmd);

            using (var ce = new DatabaseBuilder())
            {
                using (var cp = ce.CreateCachingPipeline(cmd, cflags, cflags, null, null, false, false))
                {
                    var ast = cp.ResolveFile(source, null);
                    var fullNames = cp.FilterSymbolNames(ast, source, names);
                    // With no matching entities the run stops before the script is even parsed.
                    if (fullNames.Length == 0)
                        throw new Exception(source + " does not contain any entities matching the given names.");
                    msgout("Found the following entities matching the input filters:");
                    foreach (var n in fullNames)
                        msgout("\t" + ScopeName.Split(n, ContextInfo.Bold));

                    var targets = ObjectDeserializer.ReadByNames(cp.ReadMetadata(ast, source, fullNames), fullNames);
                    var evalContext = new ErrorLog();
                    var parser = new GeneratorParser(File.ReadAllLines(script), evalContext, null);
                    TokenLogger tw = null;
                    // Token reporting hooks the parser's diagnostics before parsing so every
                    // message during ParseGenerators is captured.
                    if (reportTokens)
                    {
                        tw = new TokenLogger();
                        parser.Diagnostic += tw.OnMessage;
                    }

                    var generators = parser.ParseGenerators();
                    var parsedScript = GeneratorParser.FindMainGenerator(generators);
                    // The main generator's first argument is always the array of target objects;
                    // extra values follow in the order given.
                    var predefinedArgs = new List<Value>() { Value.ArrayValue.Create(targets) };
                    // Extra arguments are parsed as expressions and evaluated in a separate
                    // evaluator whose bindings contain no templates, so they cannot call script
                    // functions.
                    if (extraArgs != null && extraArgs != "-" && extraArgs != "")
                    {
                        var evc2 = new ErrorLog();
                        var ectx2 = new Evaluator(new FileContentProvider(), evc2);
                        var erep = ectx2.BuildBindings(new TemplateDefinition[0]);
                        foreach (var a in GeneratorParser.ParseExpression(extraArgs, evc2))
                        {
                            var rva = a.Evaluate(ectx2, erep);
                            predefinedArgs.Add(rva);
                        }
                    }

                    var env = new Evaluator(new FileContentProvider(), evalContext);
                    env.CallFunction(parsedScript, null, env.BuildBindings(generators), predefinedArgs.ToArray());
                    // All collected errors are printed first; any error then aborts the run before
                    // the output file is written.
                    foreach (var msg in evalContext.Errors)
                        msgout(msg.FormatMessage());
                    if (evalContext.Errors.Length != 0)
                        throw new Exception("Found errors while running the script");

                    string rc = env.GetOutput();
                    File.WriteAllText(outputFile, rc);
                    // The token log is written after the output file exists, because WriteTokens
                    // reads that file back.
                    tw?.WriteTokens(script, source, outputFile, ce);
                    msgout("Output saved to " + outputFile + ".");
                    return;
                }
            }
        }
        finally
        {
            try
            {
                // Cleanup errors are swallowed so they never hide the exception or result of the
                // main block.
                FileHelper.DeleteFiles(cmd, null, false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// One cached script entry that records its Description text, any parse error, and a per-kind
    /// flag saying whether its SuggestFor list matches that symbol kind.
    /// </summary>
    private class SourceFileEntry : IErrorInfo
    {
        /// <summary>
        /// Size of the per-kind flag table; kinds are used as indexes by casting LanguageTokenType
        /// to int.
        /// </summary>
        private const int KindCount = 32;
        private readonly string filePath;
        private readonly bool isBuiltIn;
        private string _Description;
        private Exception _Error;
        /// <summary>
        /// Starts at the default DateTime, so the first Refresh parses the file.
        /// </summary>
        public DateTime LastWriteTime;
        private bool[] IsSuggestedForType = new bool[KindCount];

        public SourceFileEntry(string filePath, bool isBuiltIn)
        {
            this.filePath = filePath;
            this.isBuiltIn = isBuiltIn;
            Refresh();
        }

        public string Title
        {
            get { return filePath; }
        }

        public bool IsFatal
        {
            // Reports the search path's reference flag.
            get { return isBuiltIn; }
        }

        public string Details
        {
            get { return _Description; }
            private set { _Description = value; }
        }

        public Exception Error
        {
            get { return _Error; }
            private set { _Error = value; }
        }

        public override string ToString()
        {
            return Title;
        }

        /// <summary>
        /// Skips work while the file's write time matches the last successful parse. A missing file
        /// falls through, and the failed read is stored in Error.
        /// </summary>
        public void Refresh()
        {
            try
            {
                if (File.Exists(Title) && File.GetLastWriteTime(Title) == LastWriteTime)
                    return;
                var cc1 = new GeneratorParser(File.ReadAllLines(Title), null, null);
                var parsedScript = GeneratorParser.FindMainGenerator(cc1.ParseGenerators());
                // Only a string literal as the first argument of Description is used; any other
                // form leaves Details null.
                var desc = parsedScript.FindFunction("Description")?.Arguments?.FirstOrDefault();
                Details = (desc as Expression.StringDefault)?.Value;
                var filterStatement = parsedScript.FindFunction("SuggestFor");
                if (filterStatement != null)
                {
                    // Only bare identifiers in SuggestFor count as tags; other argument forms are
                    // ignored.
                    var filter = filterStatement.Arguments.OfType<Expression.Identifier>().ArraySelect(r => r.Text);
                    for (int i = 0; i < IsSuggestedForType.Length; i++)
                    {
                        var conds = GetConditionsForKind((LanguageTokenType)i);
                        if (conds.IsNullOrEmpty())
                            continue;
                        // A kind with several tags is suggested if any one of them appears in the
                        // filter.
                        if (conds.Length == 1)
                            IsSuggestedForType[i] = filter.Contains(conds[0]);
                        else
                            IsSuggestedForType[i] = filter.Intersect(conds).FirstOrDefault() != null;
                    }
                }
                Error = null;
                // The timestamp is stored only after a successful parse, so a failing script is
                // retried on every refresh.
                LastWriteTime = File.GetLastWriteTime(Title);
            }
            catch (Exception ex)
            {
                Error = ex;
            }
        }

        public bool HasKind(LanguageTokenType type)
        {
            return IsSuggestedForType.TryGet((int)type);
        }
    }

    /// <summary>
    /// Supplies source text to the evaluator, loading each named file on first use and keeping it
    /// by name, ignoring case.
    /// </summary>
    private class FileContentProvider : EvaluatorContext
    {
        public string ReadSourceRange(string name, int lineIndex, int charIndex)
        {
            // A null name raises an exception before any lookup.
            var f = LoadedFiles.GetOrInsert(name ?? throw new Exception("Unspecified source file"), n => SourceText.LoadFile(name));
            if (f == null)
                throw new Exception("Failed to load " + name);
            return f.GetTrimmedLineSegment(lineIndex, charIndex, EmptyCppTokenManager);
        }

        private Lexer EmptyCppTokenManager = new Lexer(null, false);
        private Dictionary<string, SourceText> LoadedFiles = new Dictionary<string, SourceText>(StringComparer.InvariantCultureIgnoreCase);
    }

    private class TokenLogger
    {
        /// <summary>
        /// Stores each parser diagnostic as its line followed by the descriptions of its spans.
        /// </summary>
        public void OnMessage(object sender, DiagnosticEventArgs e)
        {
            Messages.Add(string.Format("{0} ", e.Line) + string.Join(" ", e.Spans.ArraySelect(x => x.Describe())));
        }

        /// <summary>
        /// Writes a ".tok" file beside the target: the script name and captured messages first,
        /// then per-line tokens for the source and the output. For a target "out.cpp" the file is
        /// "out.tok".
        /// </summary>
        public void WriteTokens(string source, string source2, string target, DatabaseBuilder builder)
        {
            Lexer ff = new Lexer(builder.CreateCacheManager(), false);
            Lexer.TokenKind st = Lexer.TokenKind.Initial;
            using (StreamWriter w = new StreamWriter(Path.ChangeExtension(target, ".tok")))
            {
                w.WriteLine("#" + source);
                foreach (var m in Messages)
                    w.WriteLine(m);
                foreach (var tf in new string[] { source2, target })
                {
                    // Lexer state is reset per file but carried from line to line within it, so
                    // constructs spanning lines are tokenized consistently.
                    st = Lexer.TokenKind.Initial;
                    w.WriteLine("#" + tf);
                    int li = 0;
                    foreach (var t in File.ReadAllLines(tf))
                    {
                        var sbt = ff.Tokenize(t, ref st, true);
                        int line = li++;
                        // Each token is written as kind:line:begin, with zero-based line numbers,
                        // for example "3:0:5".
                        w.WriteLine(string.Format("{0} ", line) + string.Join(" ", sbt.ArraySelect(x => string.Format("{0}:{1}:{2}", (int)x.Kind, line, x.BeginPos))));
                    }
                }
            }
        }

        private List<string> Messages = new List<string>();
    }

    private struct SearchPath
    {
        public string Path;
        public bool IsReference;
    }
}
