using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa;
using MeldeTia.Tools;
using CppEngine.Outlining;

/// <summary>
/// Holds no static fields, and every tracker is created inside Outline, so separate calls share no
/// state.
/// </summary>
public static class Outliner
{
    /// <summary>
    /// Outline's result; the default value returned for a null document leaves every field null.
    /// </summary>
    public struct ParseResult
    {
        /// <summary>
        /// One LineShift per run of whole lines hidden by a skipped range, in document order;
        /// PushBlock explains how Columns and Lines are counted.
        /// </summary>
        public readonly LinkedList<LineShift> Gaps;
        public readonly TodoNote[] TodoNotes;
        public readonly Statement[] Blocks;
        public readonly IncludeDirective[] Includes;
        public readonly DefineDirective[] Defines;
        public ParseResult(LinkedList<LineShift> gaps, TodoNote[] todoNotes, Statement[] blocks, IncludeDirective[] includes, DefineDirective[] defines)
        {
            Gaps = gaps;
            TodoNotes = todoNotes;
            Blocks = blocks;
            Includes = includes;
            Defines = defines;
        }
    }

    public static ParseResult Outline(string fileName, SourceText doc, NativeResultReader.ResultData tokenizer, bool parseStatements, StructuralParserSettings settings, IProjectWriter logView = null)
    {
        // Ranges are filtered against tokens only when both are present; otherwise the supplied
        // ranges are used as given.
        IntRange[] skippedRanges = tokenizer.Ranges;
        if (doc == null)
            return new ParseResult();
        Lexer lexer = new Lexer(null, false);
        if (skippedRanges != null && tokenizer.Items != null)
        {
            if (logView != null)
                logView.Write(LogLevel2.SkippedRanges, string.Format("Filtering {0} skipped ranges against {1} tokens", skippedRanges.Length, tokenizer.Items.Length));

            // Both lists are sorted by position so that one forward token cursor (nextTokenIndex)
            // serves every range in a single merge pass, with no rescan of the tokens for each
            // range.
            var ranges = skippedRanges.OrderBy(r => r.Start).ToList();
            var sortedTokens = tokenizer.Items.OrderBy(t => t.Position).ToList();

            if (logView != null)
                logView.Write(LogLevel2.SkippedRanges, "All tokens: " + string.Join(" ", sortedTokens.ArraySelect(t => string.Format("[{0}]", t))));

            int nextTokenIndex = 0;
            for (int i = 0; i < ranges.Count; i++)
            {
                if (logView != null)
                    logView.Write(LogLevel2.SkippedRanges, string.Format("Checking range #{0} ({1})...", i, ranges[i]));

                int begin = ranges[i].Start;
                int end = begin + ranges[i].Length;
                // Advances the cursor past tokens that lie before the range or on the range's own
                // first logical line. StepToNextLine moves c forward and reports true only once an
                // unescaped newline lies between the range start and the token, so the loop stops
                // at the first token on a later logical line, and tokens on the line that opens
                // the range never cause it to be dropped.
                for(int c = begin; nextTokenIndex < sortedTokens.Count && ( sortedTokens[nextTokenIndex].Position < begin || !StepToNextLine(ref c, sortedTokens[nextTokenIndex].Position, doc.Bytes)); nextTokenIndex++)
                {
                    if (logView != null)
                        logView.Write(LogLevel2.SkippedRanges, string.Format("Skipping through token #{0}...", nextTokenIndex));
                }
                
                // Once the tokens are used up, no later range can contain one, so the remaining
                // ranges are kept without checks.
                if (nextTokenIndex >= sortedTokens.Count)
                {
                    if (logView != null)
                        logView.Write(LogLevel2.SkippedRanges, "Last token reached");
                    break;
                }

                // The tokenizer produced a token inside this range, so its text was not really
                // skipped and the range is removed.
                if (sortedTokens[nextTokenIndex].Position >= begin && sortedTokens[nextTokenIndex].Position < end)
                {
                    if (logView != null)
                        logView.Write(LogLevel2.SkippedRanges, string.Format("Token #{0} is within the range #{1} ({2}..{3}). Removing the range.", nextTokenIndex, i, begin, end));
                    // The i-- keeps the loop index on the range that slides into this slot after
                    // the removal.
                    ranges.RemoveAt(i--);
                    continue;
                }

                if (logView != null)
                    logView.Write(LogLevel2.SkippedRanges, string.Format("No tokens inside range #{0}. Keeping it.", i));
            }
            // The filtered ranges stay sorted by start, and the gap logic in the main loop walks
            // them in that order.
            skippedRanges = ranges.ToArray();
            if (logView != null)
                logView.Write(LogLevel2.SkippedRanges, string.Format("Got {0} ranges after filtering", skippedRanges.Length));
        }

        int nextSkippedRange = 0;
        LinkedList<LineShift> lineList = new LinkedList<LineShift>();
        List<Statement> blocks = new List<Statement>();
        ScopeTracker scopeTracker = new ScopeTracker(logView);
        ConditionalTracker conditionalTracker = new ConditionalTracker(logView);
        // Region blocks use the plain block stack, so an endregion with no open region is ignored.
        BlockStack<Statement.RegionBlock> regionBlocks = new BlockStack<Statement.RegionBlock>(logView);
        // First line number of the gap being built, or -1 while the current line is outside any
        // skipped range.
        int tokenizingSince = -1;
        // Count of lines already covered by emitted gaps; PushBlock advances it.
        int totalInputLines = 0;
        Lexer.TokenKind lexerState = Lexer.TokenKind.Initial;

        HashSet<string> todoKeywords = settings.TODOKeywords?.ToHashSet2(null);
        var todoNotes = new List<TodoNote>();

        // End of the most recently fed token across all lines; each '{' scope records the value
        // from before the brace as its PrecedingTokenEnd, which ApplyOverrides uses later.
        var lastTokenEnd = SourcePosition2.Invalid;
        // Start of a comment that spans lines and has not yet closed, or Invalid.
        var commentStart = SourcePosition2.Invalid;
        var functionParser = new FunctionParser(logView);
        List<IncludeDirective> includes = new List<IncludeDirective>();

        var groupBuilder = new GroupBuilder(settings, logView);
        var commentGrouper = new CommentGrouper(settings.CommentGroupingRules);
        // After the loop, lastLine is the final line and prevLine is the line before it.
        SourceText.LineSegment2 prevLine = default(SourceText.LineSegment2);
        SourceText.LineSegment2 lastLine = default(SourceText.LineSegment2);
        foreach (SourceText.LineSegment2 line in doc.EnumerateSegments())
        {
            prevLine = lastLine;
            lastLine = line;
            string text = line.Text;
            // lexerState is passed by reference from line to line, so a construct left open at a
            // line end continues into the next line's tokenization.
            var tokens = lexer.Tokenize(text, ref lexerState, true);

            if(logView != null)
                logView.Write(LogLevel2.Tokens, string.Format("Line #{0} got {1} tokens (+{2}): ", line.LineNumber + 1, tokens.Length, lexerState) + string.Join(", ", tokens.ArraySelect(t => string.Format("[{0} {1}]", t.Type, t.Get(line.Text)))));

            // Tokens of kind Done2 are handled as comment text throughout this method. If a line
            // ends with the lexer still in that state and no comment is open, the comment start is
            // taken from this line's last token. When the state leaves Done2, a CommentBlock
            // closes at the end of the current line's first token; if that line has no tokens, the
            // open comment is dropped without a block.
            if (lexerState == Lexer.TokenKind.Done2 && !commentStart.IsValid && tokens.Length > 0)
                commentStart = new SourcePosition2(line, tokens[tokens.Length - 1].BeginPos);
            else if (lexerState != Lexer.TokenKind.Done2 && commentStart.IsValid)
            {
                if (tokens.Length > 0)
                    blocks.Add(new Statement.CommentBlock(commentStart, new SourcePosition2(line, tokens[0].End)));
                commentStart = SourcePosition2.Invalid;
            }

            // Both trackers see every line before directive handling. Extend runs before
            // TryHandle, so a directive that starts a continuation on this line is not appended to
            // itself, and the following lines complete it.
            groupBuilder.Process(line, tokens);
            conditionalTracker.Extend(line, tokens);

            // Only lines made of a single comment token reach the grouper, so a comment after code
            // on the same line never starts or extends a group.
            if (tokens != null && tokens.Length == 1 && tokens[0].Type == Lexer.TokenKind.Done2)
                commentGrouper.Track(line, prevLine, tokens[0].Get(line.Text));

            if (tokens != null && tokens.Length > 0 && tokens[0].Type == Lexer.TokenKind.Preprocessor)
            {
                // Drops the first character of the preprocessor token and trims, so the token
                // "#include" yields "include".
                string directive = text.Substring(tokens[0].BeginPos + 1, tokens[0].Length - 1).Trim();

                var directiveKind = Statement.DirectiveBlock.ParseKind(directive);
                if (!conditionalTracker.TryHandle(directive, directiveKind, tokens, line, prevLine))
                {
                    if (directive == "pragma" && tokens.Length > 1)
                    {
                        string region = text.Substring(tokens[1].BeginPos, tokens[1].Length);
                        if (region == "region")
                        {
                            string regionName = tokens[1].End > text.Length ? "" : text.Substring(tokens[1].End).Trim();
                            regionBlocks.Open(new Statement.RegionBlock(new SourcePosition2(line, 0), regionName));
                        }
                        else if (region == "endregion")
                            regionBlocks.Close(SourcePosition2.AtLineEnd(line));
                    }
                    else if (directive == "include")
                    {
                        // Finds the run of String tokens that starts right after the directive
                        // token. Index 0 can mean "none found" because the scan starts at 1. If
                        // tokens[1] is not a String, path stays null, but the include is still
                        // recorded.
                        int firstStringLiteral = 0, lastStringLiteral = 0;
                        for (int i = 1; i < tokens.Length; i++)
                        {
                            if(tokens[i].Type != Lexer.TokenKind.String)
                                break;
                            if (firstStringLiteral == 0)
                                firstStringLiteral = i;
                            lastStringLiteral = i;
                        }
                        string path = null;
                        if (firstStringLiteral > 0 && lastStringLiteral > 0)
                            path = line.Text.Substring(tokens[firstStringLiteral].BeginPos, tokens[lastStringLiteral].End - tokens[firstStringLiteral].BeginPos);

                        // Records the line number, the length of the line's text, and the line's
                        // start and end offsets; IncludeDirective.Covers tests positions against
                        // those offsets.
                        includes.Add(new IncludeDirective(path, line.LineNumber, line.Text.Length, line.Start, line.EndOffset));
                    }
                }
            }

            if (parseStatements && tokens != null)
            {
                // Access specifiers and labels need a word and a colon, so the line needs at least
                // two tokens.
                if (tokens.Length >= 2)
                {
                    if (tokens[0].Type == Lexer.TokenKind.Keyword || tokens[0].Type == Lexer.TokenKind.Identifier)
                    {
                        string firstWord = tokens[0].Get(line.Text);
                        switch (firstWord)
                        {
                            case "private":
                            case "public":
                            case "protected":
                                // The second token must be a lone ':' operator, so "public Base"
                                // is not taken as an access item.
                                if (tokens[1].Type == Lexer.TokenKind.Operator && (tokens[1].Get(line.Text) == ":"))
                                    scopeTracker.AddAccess(new SourcePosition2(line, tokens[0].BeginPos), firstWord, prevLine);
                                break;
                            case "default":
                                if (tokens[1].Type == Lexer.TokenKind.Operator && (tokens[1].Get(line.Text) == ":"))
                                    scopeTracker.AddDefault(new SourcePosition2(line, tokens[0].BeginPos), prevLine);
                                break;
                            case "case":
                                // Finds the first lone ':' operator from token 2 on. The label
                                // passed to AddCase spans tokens 1 through that colon, so "case
                                // FOO:" gives "FOO:". A case line with no such colon adds nothing.
                                int endColon = -1;
                                for (int i = 2; i < tokens.Length; i++)
                                {
                                    if (tokens[i].Type == Lexer.TokenKind.Operator && tokens[i].Get(line.Text) == ":")
                                    {
                                        endColon = i;
                                        break;
                                    }
                                }
                                if (endColon >= 0)
                                    scopeTracker.AddCase(line, tokens, 1, endColon, prevLine);
                                break;
                            default:
                                break;
                        }
                    }
                }


                // Each token goes to the function parser before the brace check, so when a '{'
                // arrives, Build() already reflects the header that ends with that brace.
                foreach (var token in tokens)
                {
                    functionParser.Feed(line, token);

                    // prevMarker is the end of the token before this one, which may lie on an
                    // earlier line.
                    var prevMarker = lastTokenEnd;
                    lastTokenEnd = new SourcePosition2(line, token.End);

                    // Scopes start one column after '{' and end at the column of '}'.
                    if (token.Type == Lexer.TokenKind.Marker && token.BeginPos < text.Length)
                    {
                        if (text[token.BeginPos] == '{')
                            scopeTracker.Open(new Statement.ControlStatement(new SourcePosition2(line, token.BeginPos + 1), prevMarker, functionParser.Build()));
                        else if (text[token.BeginPos] == '}')
                            scopeTracker.CloseScope(new SourcePosition2(line, token.BeginPos), prevLine);
                    }
                }
            }

            if (tokens != null && todoKeywords != null && todoKeywords.Count > 0)
            {
                foreach (var comment in tokens.Where(t => t.Type == Lexer.TokenKind.Done2))
                {
                    string commentText = text.Substring(comment.BeginPos, comment.Length);
                    int wordStart = -1;
                    // Defaults to the comment's length, so a word that runs to the end of the
                    // comment is taken whole.
                    int wordEnd = commentText.Length;
                    for (int i = 0; i < commentText.Length; i++)
                    {
                        if (wordStart == -1 && Lexer.IsIdentifierChar(commentText[i]))
                            wordStart = i;
                        if (wordStart != -1 && !Lexer.IsIdentifierChar(commentText[i]))
                        {
                            wordEnd = i;
                            break;
                        }
                    }

                    if (wordStart >= 0)
                    {
                        string keyword = commentText.Substring(wordStart, wordEnd - wordStart);
                        if (todoKeywords.Contains(keyword))
                            todoNotes.Add(new TodoNote { File = fileName, Location = new SourceCoordinates(line.LineNumber, wordStart + comment.BeginPos), Text = commentText.Trim(' ', '\t', '*', '/') });
                    }
                }
            }

            // Turns skipped ranges into gaps of whole lines. While no gap is open, ranges that end
            // before this line's end are passed over. A range that starts before the line's end
            // and reaches the line's end or beyond opens a gap from the next line, and the
            // conditional tracker is given that range.
            if (skippedRanges != null)
            {
                if (tokenizingSince == -1)
                {
                    while (nextSkippedRange < skippedRanges.Length && skippedRanges[nextSkippedRange].Start < line.EndOffset)
                    {
                        if (skippedRanges[nextSkippedRange].End < line.EndOffset)
                            nextSkippedRange++;
                        else
                        {
                            tokenizingSince = line.LineNumber + 1;
                            conditionalTracker.SetSkippedRange(skippedRanges[nextSkippedRange]);
                            break;
                        }
                    }
                }

                if (tokenizingSince != -1 && nextSkippedRange < skippedRanges.Length && skippedRanges[nextSkippedRange].End < line.EndOffset)
                {
                    PushBlock(lineList, tokenizingSince, line.LineNumber, ref totalInputLines, logView);
                    tokenizingSince = -1;

                    nextSkippedRange++;
                }
            }
        }

        // A range that runs past the last line is closed here; PushBlock excludes lastLine itself
        // from the gap.
        if (tokenizingSince != -1)
        {
            PushBlock(lineList, tokenizingSince, lastLine.LineNumber, ref totalInputLines, logView);
            tokenizingSince = -1;
        }

        // Called with the line before the last, so comment groups still open end at that line.
        commentGrouper.Flush(prevLine);

        // The argument order sets precedence. On an overlap, MergeSortedBlockTree keeps the block
        // from the earlier list, so comment blocks win over define blocks, then scopes,
        // conditionals, regions, scope children, directive groups and comment groups.
        var mergedBlocks = MergeSortedBlockTree(logView, blocks, groupBuilder.defineBlocks, scopeTracker.Completed(), conditionalTracker.Completed(), regionBlocks.Completed(), scopeTracker.Results, groupBuilder.groups, commentGrouper.CommentBlocks);

        // The define directives come from the group builder, which records one for each completed
        // #define that has a name token.
        return new ParseResult(lineList, todoNotes.ToArray(), mergedBlocks, includes.ToArray(), groupBuilder.directives.ToArray());
    }

    /// <summary>
    /// Scans bytes from begin up to, but not including, end for a newline that does not continue
    /// the line. Trailing '\r', spaces and tabs before the '\n' are skipped, and a backslash before
    /// them marks a continuation. On true, begin is left on that newline; on false, it has reached
    /// end. Because begin is passed by reference, repeated calls resume where the last one stopped.
    /// </summary>
    private static bool StepToNextLine(ref int begin, int end, byte[] text)
    {
        while(begin < end)
        {
            if (text[begin] == '\n')
            {
                int tail = begin - 1;
                while (tail >= 0 && (text[tail] == '\r' || text[tail] == ' ' || text[tail] == '\t'))
                    tail--;
                if (tail < 0 || text[tail] != '\\')
                    return true;    //Found another line
            }
            begin++;
        }
        return false;
    }

    /// <summary>
    /// Merges several block lists into one array with no partial overlaps. Each block is tagged
    /// with the index of its list. A stack holds the chain of enclosing blocks that are still open.
    /// Blocks that end before the next one starts are emitted, strictly nested blocks are pushed,
    /// and on an overlap or an identical range the block with the lower list index survives.
    /// </summary>
    private static Statement[] MergeSortedBlockTree(IProjectWriter logView, params List<Statement>[] lists)
    {
        if (logView != null)
            logView.Write(LogLevel2.Merging, string.Format("Merging block trees from {0} sources...", lists.Length));
        var blocks = new List<IndexedBlock>();
        for(int i = 0; i < lists.Length; i++)
        {
            foreach (var block in lists[i])
                blocks.Add(new IndexedBlock(block, i));
        }

        // Sorts by Start ascending, then by End descending (b is compared with a), so an enclosing
        // block comes before the blocks it contains when both start at the same place.
        blocks.Sort((a, b) => { var x = a.Start; var c = x.CompareTo(b.Start); if (c != 0) return c; x = b.End; return x.CompareTo(a.End); });

        if (logView != null)
        {
            foreach (var block in blocks)
                if (logView != null)
                    logView.Write(LogLevel2.Merging, block.ToString());
        }

        Stack<IndexedBlock> stack = new Stack<IndexedBlock>();
        List<Statement> result = new List<Statement>();

        if (logView != null)
            logView.Write(LogLevel2.Merging, "----------------------------------------");

        foreach (var block in blocks)
        {
            if (logView != null)
                logView.Write(LogLevel2.Merging, string.Format("[{0,2}] Processing block: {1}", stack.Count, block));
            // Compares the block with the innermost open parent until it is placed or discarded. A
            // discarded parent is dropped without being emitted, and its own parent is tried next.
            while(stack.Count > 0)
            {
                var top = stack.Peek();
                if(logView != null)
                    logView.Write(LogLevel2.Merging, string.Format("[{0,2}]     parent = {1}", stack.Count, top));
                //Check if block is outside of the top element. In that case, pop the top element and switch to next top
                if (block.Start > top.End)
                {
                    if (logView != null)
                        logView.Write(LogLevel2.Merging, "                Popping parent");
                    result.Add(top.Block);
                    stack.Pop();
                    continue;
                }

                //Check if block is properly nested inside of the top element
                if (block.Start >= top.Start && block.End <= top.End)
                {
                    // A block with exactly the parent's range does not count as nested. It falls
                    // through to the overlap rule below, which keeps the parent when the list
                    // indexes are equal.
                    if (block.Start != top.Start || block.End != top.End)
                    {
                        if (logView != null)
                            logView.Write(LogLevel2.Merging, "                Pushing block");
                        stack.Push(block);
                        break;
                    }
                }

                if (block.Index < top.Index)
                {
                    if (logView != null)
                        logView.Write(LogLevel2.Merging, "                Got overlap. Discarding parent.");
                    stack.Pop();
                    continue;
                }

                if (logView != null)
                    logView.Write(LogLevel2.Merging, "                Got overlap. Discarding block.");
                break;
            }
            if (logView != null)
                logView.Write(LogLevel2.Merging, string.Format("[{0,2}] Finished processing block: {1}", stack.Count, block));
            // The stack is empty here only when every parent was popped, so the block becomes a
            // new top-level candidate. A nested block was already pushed, and a block that lost an
            // overlap is dropped because the stack is still non-empty.
            if (stack.Count == 0)
                stack.Push(block);
        }

        if (logView != null)
            logView.Write(LogLevel2.Merging, string.Format("Unrolling final stack of {0} items:", stack.Count));
        // Blocks still on the stack were never followed by a block outside them, so they are
        // emitted here. Stack enumeration runs from top to bottom, and the final sort restores
        // document order.
        foreach (var block in stack)
        {
            if (logView != null)
                logView.Write(LogLevel2.Merging, string.Format("    {0}", block));
            result.Add(block.Block);
        }

        // Same ordering as the first sort, now applied to the statements' own start and end
        // coordinates.
        result.Sort((a, b) => { var x = a.Start.Coordinates; var c = x.CompareTo(b.Start.Coordinates); if (c != 0) return c; x = b.End.Coordinates; return x.CompareTo(a.End.Coordinates); });

        if (logView != null)
        {
            logView.Write(LogLevel2.Merging, "Final blocks after sorting:");
            foreach (var block in result)
                if (logView != null)
                    logView.Write(LogLevel2.Merging, block.ToString());
        }

        return result.ToArray();
    }

    /// <summary>
    /// Replaces in place each ControlStatement whose end coordinate equals the End of a leaf
    /// override segment. The new OverrideBlock ends at the statement's end advanced by one. It
    /// starts at the end of the token before the '{' when that position was recorded, which also
    /// sets copyColor; otherwise it starts from the segment's Start and its span column.
    /// </summary>
    public static void ApplyOverrides(Statement[] blocks, Segment[] overrides)
    {
        // Only leaf segments are used, keyed by End so they can be looked up by a statement's end
        // coordinate.
        var overrideMap = overrides.EnsureNotNull().Where(o => o.IsLeaf).ToOverridingDictionary(o => o.End, null);
        for (int i = 0; i < blocks.Length; i++)
        {
            var block = blocks[i];
            Statement.ControlStatement controlStatement = block as Statement.ControlStatement;
            Segment overrideSegment;
            if (controlStatement != null && overrideMap.TryGetValue(block.End.Coordinates, out overrideSegment))
            {
                bool copyColor = false;
                SourcePosition2 overrideStart;

                if (controlStatement.PrecedingTokenEnd.IsValid)
                {
                    overrideStart = controlStatement.PrecedingTokenEnd;
                    copyColor = true;
                }
                else
                    overrideStart = new SourcePosition2(overrideSegment.Start, overrideSegment.Span.Column);

                blocks[i] = new Statement.OverrideBlock(overrideStart, block.End.Advance(1), overrideSegment, copyColor);
            }
        }
    }

    private static void PushBlock(LinkedList<LineShift> lines, int firstLine, int endLine, ref int consumedLines, IProjectWriter logView)
    {
        int len = endLine - 1;
        if (len >= firstLine)
        {
            lines.AddLast(new LineShift { Columns = firstLine - consumedLines, Lines = Math.Max(0, len - firstLine + 1) });
            consumedLines = len + 1;
        }
    }

    /// <summary>
    /// One #include line as built by Outline; IncludePath is null when no string token followed the
    /// directive.
    /// </summary>
    public class IncludeDirective : ILineDirective
    {
        public readonly string IncludePath;
        readonly int line;
        /// <summary>
        /// Length of the whole line's text, not of the path.
        /// </summary>
        public readonly int Length;
        /// <summary>
        /// Start and End are the document offsets of the directive's line; Covers treats them as a
        /// half-open range.
        /// </summary>
        public readonly int Start;
        public readonly int End;
        /// <summary>
        /// The constructor sets it to null, and nothing in this parser assigns it.
        /// </summary>
        public IncludeTreeBuilder.IncludeEntry Target;

        public int Line
        {
            get { return line; }
        }

        public IncludeDirective(string path, int line, int length, int start, int end)
        {
            IncludePath = path;
            this.line = line;
            Length = length;
            Start = start;
            End = end;
            Target = null;
        }

        public bool IsEmpty
        {
            // True for a zero-length span, for which Covers matches no position.
            get { return Start == End; }
        }

        public override string ToString()
        {
            return "#include " + IncludePath;
        }

        public bool Covers(int position)
        {
            return position >= Start && position < End;
        }
    }

    /// <summary>
    /// One #define. A multi-line define is built from its DefineBlock, keeps it in Block and takes
    /// the block's range. A single-line define has only a name and a whole-line location, and Block
    /// stays null.
    /// </summary>
    public class DefineDirective : ILineDirective
    {
        public readonly string Name;
        public readonly TextRange Location;
        public readonly Statement.DefineBlock Block;

        public DefineDirective(Statement.DefineBlock block) : this(block.Name, block.Range)
        {
            Block = block;
        }

        public DefineDirective(string name, TextRange location)
        {
            Name = name;
            Location = location;
        }

        public int Line
        {
            get { return Location.Start.Line; }
        }

        public override string ToString()
        {
            return "#define " + Name;
        }
    }

    /// <summary>
    /// A stack of open blocks of one kind, plus a list of the blocks that closed. Close always pops
    /// the innermost block, but only blocks whose TryClose accepts the end are kept. A Close with
    /// nothing open returns null. Blocks still open at the end of the document never appear in
    /// Completed.
    /// </summary>
    private class BlockStack<BlockTy> where BlockTy : Statement
    {
        private IProjectWriter logView;
        private List<Statement> completed = new List<Statement>();
        private Stack<BlockTy> stack = new Stack<BlockTy>();

        public BlockStack(IProjectWriter logView)
        {
            this.logView = logView;
        }

        public void Open(BlockTy block)
        {
            stack.Push(block);
            logView?.Write(LogLevel2.Blocks, string.Format("Pushing {0} @{1}", block.Title, block.Start));
        }

        public virtual BlockTy Close(SourcePosition2 end)
        {
            if (stack.Count > 0)
            {
                BlockTy block = stack.Pop();
                // The block is popped whether or not TryClose accepts the end, so each Close
                // consumes exactly one open block.
                if (block.TryClose(end))
                {
                    logView?.Write(LogLevel2.Blocks, string.Format("Completed {0}: {1} .. {2}", block.Title, block.Start, block.End));
                    completed.Add(block);
                    return block;
                }
                logView?.Write(LogLevel2.Blocks, string.Format("Skipping {0} @{1}", block.Title, block.Start));
            }
            return default(BlockTy);
        }

        public List<Statement> Completed()
        {
            // Returns the live list, not a copy.
            return completed;
        }

        public BlockTy Top()
        {
            if (stack.Count != 0)
                return stack.Peek();
            return default(BlockTy);
        }
    }

    /// <summary>
    /// Tracks brace scopes. Access specifiers and case or default labels seen while a scope is open
    /// attach to the innermost scope, and they become ScopeChild statements in Results when that
    /// scope closes.
    /// </summary>
    private class ScopeTracker : BlockStack<Statement.ControlStatement>
    {
        public List<Statement> Results = new List<Statement>();

        public ScopeTracker(IProjectWriter logView) : base(logView)
        {
        }

        public void AddChild(Statement.ControlStatement.ScopeItem item)
        {
            // Items found outside any open scope are dropped, and the item list is created on
            // first use.
            var scope = Top();
            if (scope == null)
                return;
            if (scope.ScopeItems == null)
                scope.ScopeItems = new List<Statement.ControlStatement.ScopeItem>();
            scope.ScopeItems.Add(item);
        }

        public void AddAccess(SourcePosition2 position, string keyword, SourceText.LineSegment2 prevLine)
        {
            AddChild(new Statement.ControlStatement.AccessItem(position, SourcePosition2.AtLineEnd(prevLine), keyword));
        }

        public void AddDefault(SourcePosition2 position, SourceText.LineSegment2 prevLine)
        {
            AddChild(new Statement.ControlStatement.LabelItem(position, SourcePosition2.AtLineEnd(prevLine), "default", null));
        }

        public void AddCase(SourceText.LineSegment2 line, Lexer.JsonToken[] tokens, int firstToken, int lastToken, SourceText.LineSegment2 prevLine)
        {
            string label = line.Text.Substring(tokens[firstToken].BeginPos, tokens[lastToken].End - tokens[firstToken].BeginPos);
            // Case items start at column 0 of their line, while access and default items start at
            // the keyword.
            AddChild(new Statement.ControlStatement.LabelItem(new SourcePosition2(line, 0), SourcePosition2.AtLineEnd(prevLine), "case", label));
        }

        public void CloseScope(SourcePosition2 end, SourceText.LineSegment2 prevLine)
        {
            var scope = base.Close(end);
            if (scope?.ScopeItems != null && scope.ScopeItems.Count > 0)
            {
                for (int i = 0; i < scope.ScopeItems.Count; i++)
                {
                    SourcePosition2 itemEnd;
                    if (i == scope.ScopeItems.Count - 1)
                        itemEnd = SourcePosition2.AtLineEnd(prevLine);
                    else
                        itemEnd = scope.ScopeItems[i + 1].Position;
                    Results.Add(new Statement.ScopeChild(scope.ScopeItems[i], itemEnd));
                }
            }
        }
    }

    /// <summary>
    /// Tracks #if/#ifdef/#ifndef chains as DirectiveBlocks. An opening directive opens a block,
    /// #else and #elif close the current block at the end of the previous line and open the next
    /// branch, and #endif only closes. A directive whose last token is a line continuation waits as
    /// pending until Extend sees its final line.
    /// </summary>
    private class ConditionalTracker : BlockStack<Statement.DirectiveBlock>
    {
        /// <summary>
        /// The skipped range most recently set by Outline; only one is kept, and the check in
        /// TryHandle requires a positive Length.
        /// </summary>
        private IntRange skippedRange;
        private PendingDirective pending;

        public ConditionalTracker(IProjectWriter logView) : base(logView)
        {
        }

        public void SetSkippedRange(IntRange range)
        {
            skippedRange = range;
        }

        public bool TryHandle(string directive, Statement.DirectiveBlock.DirectiveKind kind, Lexer.JsonToken[] tokens, SourceText.LineSegment2 line, SourceText.LineSegment2 prevLine)
        {
            if (kind == Statement.DirectiveBlock.DirectiveKind.If || kind == Statement.DirectiveBlock.DirectiveKind.Ifdef || kind == Statement.DirectiveBlock.DirectiveKind.Ifndef)
            {
                StartDirective(kind, directive, line, tokens);
                return true;
            }

            if (kind == Statement.DirectiveBlock.DirectiveKind.Endif || kind == Statement.DirectiveBlock.DirectiveKind.Else || kind == Statement.DirectiveBlock.DirectiveKind.Elif)
            {
                var block = Close(SourcePosition2.AtLineEnd(prevLine));
                // A closed branch is marked skipped when it starts at or after the range start and
                // its closing line starts no later than the range end. With range 100..180, a
                // branch starting at offset 110 and closed by a line starting at 175 is skipped.
                if (block != null && skippedRange.Length > 0 && block.StartOffset >= skippedRange.Start && line.Start <= skippedRange.End)
                    block.IsSkipped = true;
                if (kind != Statement.DirectiveBlock.DirectiveKind.Endif)
                    StartDirective(kind, directive, line, tokens);
                return true;
            }

            return false;
        }

        private void StartDirective(Statement.DirectiveBlock.DirectiveKind kind, string directive, SourceText.LineSegment2 line, Lexer.JsonToken[] tokens)
        {
            var pendingDirective = new PendingDirective(kind, directive, line, tokens);
            // A complete directive opens at once; a continued directive waits in pending.
            if (!pendingDirective.IsOpen)
            {
                Open(pendingDirective.ToBlock());
                return;
            }
            pending = pendingDirective;
        }

        /// <summary>
        /// Appends each following line to the pending directive until a line has no trailing
        /// continuation, then opens its block. Returns whether a directive was pending.
        /// </summary>
        public bool Extend(SourceText.LineSegment2 line, Lexer.JsonToken[] tokens)
        {
            if (pending == null)
                return false;
            pending.Append(line, tokens);
            if (!pending.IsOpen)
            {
                Open(pending.ToBlock());
                pending = null;
            }
            return true;
        }

        /// <summary>
        /// Collects a directive's argument tokens across continuation lines. The constructor skips
        /// token 0, the directive itself, while Append takes every token of a continuation line. A
        /// final continuation token is never stored; it only sets IsOpen.
        /// </summary>
        private class PendingDirective
        {
            private Statement.DirectiveBlock.DirectiveKind kind;
            private string directive;
            private SourceText.LineSegment2 firstLine;
            private SourceText.LineSegment2 lastLine;
            private List<string> arguments = new List<string>();

            public bool IsOpen { get; private set; }

            public PendingDirective(Statement.DirectiveBlock.DirectiveKind kind, string directive, SourceText.LineSegment2 line, Lexer.JsonToken[] tokens)
            {
                this.kind = kind;
                this.directive = directive;
                firstLine = lastLine = line;
                for (int i = 1; i < tokens.Length; i++)
                {
                    if (i == tokens.Length - 1 && tokens[i].IsLineContinuation(line.Text))
                        IsOpen = true;
                    else
                        arguments.Add(tokens[i].Get(line.Text));
                }
            }

            public Statement.DirectiveBlock ToBlock()
            {
                // Joins the arguments with single spaces and spans the first to the last line.
                // "#if A &&" ending in a continuation, followed by the line "B", gives "A && B".
                return new Statement.DirectiveBlock(kind, directive, firstLine, lastLine, string.Join(" ", arguments.ToArray()));
            }

            public void Append(SourceText.LineSegment2 line, Lexer.JsonToken[] tokens)
            {
                lastLine = line;
                bool open = false;
                for (int i = 0; i < tokens.Length; i++)
                {
                    if (i == tokens.Length - 1 && tokens[i].IsLineContinuation(line.Text))
                        open = true;
                    else
                        arguments.Add(tokens[i].Get(line.Text));
                }
                IsOpen = open;
            }
        }
    }

    /// <summary>
    /// A state machine, fed every token in order, that keeps the header of the statement before a
    /// '{' so Build can describe the scope that brace opens. A keyword or identifier that starts a
    /// statement becomes its name, and a following parenthesised list is collected as parameters.
    /// "else" chains with the next word, and "extern" may take a quoted name. "void f(int a) {"
    /// ends with statement "f" and parameters [int, a].
    /// </summary>
    private class FunctionParser
    {
        private ParseState state;
        private string statement;
        private int parenthesisDepth;
        private string externName;
        private IProjectWriter logView;
        private SourcePosition2 position = SourcePosition2.Invalid;
        private List<string> parameters = new List<string>();

        public FunctionParser(IProjectWriter logView)
        {
            this.logView = logView;
        }

        public void Feed(SourceText.LineSegment2 line, Lexer.JsonToken token)
        {
            string text = token.Get(line.Text);
            // An "extern" after a first word restarts parsing, so "extern" begins its own
            // statement.
            if (text == "extern" && state == ParseState.FirstWord)
                state = ParseState.Idle;

            bool isOpeningBrace = token.Type == Lexer.TokenKind.Marker && text == "{";
            bool startNewStatement = false;

            switch (state)
            {
                // After "else", a non-brace word starts a new statement that is appended to
                // "else", so "else if (x) {" yields the statement "else if".
                case ParseState.Chained:
                    if (isOpeningBrace)
                        state = ParseState.StatementOpen;
                    else
                        startNewStatement = true;
                    break;
                case ParseState.Idle:
                case ParseState.StatementOpen:
                case ParseState.ExternBody:
                    startNewStatement = true;
                    break;
                case ParseState.FirstWord:
                    if (token.Type == Lexer.TokenKind.Marker && text == "(")
                    {
                        state = ParseState.ParameterList;
                        parenthesisDepth = 1;
                    }
                    else
                    {
                        state = ParseState.Idle;
                        startNewStatement = true;
                    }
                    break;
                case ParseState.ParameterList:
                    // The depth is decremented only for ')', and only the outer ')' is dropped, so
                    // inner parentheses stay in the parameters: "while (f(a)) {" gives [f, (, a,
                    // )].
                    if (text == ")" && --parenthesisDepth == 0)
                        state = ParseState.ParameterListClosed;
                    else
                    {
                        parameters.Add(text);
                        if (text == "(")
                            parenthesisDepth++;
                    }
                    break;
                case ParseState.ParameterListClosed:
                    if (isOpeningBrace)
                        state = ParseState.StatementOpen;
                    else
                    {
                        state = ParseState.Idle;
                        startNewStatement = true;
                    }
                    break;
                case ParseState.AfterExtern:
                    if (token.Type == Lexer.TokenKind.QuotedString)
                    {
                        externName = text;
                        state = ParseState.AfterExternName;
                    }
                    else if (isOpeningBrace)
                    {
                        externName = null;
                        state = ParseState.ExternBody;
                    }
                    else
                    {
                        state = ParseState.Idle;
                        startNewStatement = true;
                    }
                    break;
                case ParseState.AfterExternName:
                    if (isOpeningBrace)
                        state = ParseState.ExternBody;
                    else
                    {
                        state = ParseState.Idle;
                        startNewStatement = true;
                    }
                    break;
                default:
                    state = ParseState.Idle;
                    break;
            }

            // Only keywords and identifiers start a statement. Other tokens in these states leave
            // the parser Idle, so a brace after "x =" makes Build return null.
            if (startNewStatement && (token.Type == Lexer.TokenKind.Keyword || token.Type == Lexer.TokenKind.Identifier))
            {
                position = new SourcePosition2(line, token.BeginPos);
                parameters.Clear();
                if (state == ParseState.Chained)
                    statement = statement + " " + text;
                else
                    statement = text;

                if (statement == "extern")
                    state = ParseState.AfterExtern;
                else if (statement == "else")
                    state = ParseState.Chained;
                else
                    state = ParseState.FirstWord;
            }

            logView?.Write(LogLevel2.Statements, string.Format("{0} => {1}", text, state));
        }

        /// <summary>
        /// Called right after the '{' token is fed. Returns a ConditionalBlock for a completed
        /// header, an ExternBlock for an extern body (with externName null when no quoted name
        /// came), and null otherwise.
        /// </summary>
        public Statement.ControlStatement.StatementBase Build()
        {
            if (state == ParseState.StatementOpen)
            {
                logView?.Write(LogLevel2.Statements, string.Format("Got '{0}' statement at {1}", statement, position));
                return new Statement.ControlStatement.ConditionalBlock(position, statement, parameters.ToArray());
            }
            if (state == ParseState.ExternBody)
            {
                logView?.Write(LogLevel2.Statements, string.Format("Got extern at {0}", position));
                return new Statement.ControlStatement.ExternBlock(position, externName);
            }
            return null;
        }

        private enum ParseState
        {
            Idle,
            FirstWord,
            ParameterList,
            ParameterListClosed,
            StatementOpen,
            AfterExtern,
            AfterExternName,
            ExternBody,
            Chained,
        }
    }

    /// <summary>
    /// Groups consecutive #include lines and consecutive #define lines into DirectiveGroups once a
    /// run reaches its configured threshold, and records each #define as a DefineDirective.
    /// Comment-only lines neither extend nor end a run. Any other line that is not one of these two
    /// directives flushes the current run, and so does a switch to the other directive kind.
    /// </summary>
    private class GroupBuilder
    {
        private Statement.DirectiveGroup.GroupType? groupType;
        private SourceText.LineSegment2 groupStart;
        private SourceText.LineSegment2 groupEnd;
        private int groupSize;
        private StructuralParserSettings settings;
        private IProjectWriter logView;
        private Statement.DefineBlock pendingDefine;
        public List<Statement> groups = new List<Statement>();
        public List<Statement> defineBlocks = new List<Statement>();
        public List<DefineDirective> directives = new List<DefineDirective>();

        public GroupBuilder(StructuralParserSettings settings, IProjectWriter logView)
        {
            this.settings = settings;
            this.logView = logView;
        }

        public void Process(SourceText.LineSegment2 line, Lexer.JsonToken[] tokens)
        {
            if (tokens.IsNullOrEmpty())
                return;
            // Lines holding only comment tokens are ignored, so comments between directives keep a
            // run together.
            if (!tokens.Any(t => t.Type != Lexer.TokenKind.Done2))
                return;

            bool continued = tokens[tokens.Length - 1].IsLineContinuation(line.Text);
            // While a multi-line define is open, its continuation lines are consumed here. The
            // first line without a trailing continuation ends the define: it adds the DefineBlock
            // if TryClose accepts that end, records the directive, and becomes the run's last
            // line.
            if (pendingDefine != null)
            {
                if (!continued)
                {
                    logView?.Write(LogLevel2.Preprocessor, string.Format("Multi-line #define ended at line {0}", line.LineNumber + 1));
                    if (pendingDefine.TryClose(SourcePosition2.AtLineEnd(line)))
                        defineBlocks.Add(pendingDefine);
                    directives.Add(new DefineDirective(pendingDefine));
                    pendingDefine = null;
                    groupEnd = line;
                }
                return;
            }

            if (tokens[0].Type != Lexer.TokenKind.Preprocessor)
            {
                FlushGroup();
                return;
            }

            // Compares the raw token text, so it must equal "#include" or "#define" exactly.
            string directive = tokens[0].Get(line.Text);
            Statement.DirectiveGroup.GroupType type;
            if (directive == "#include")
                type = Statement.DirectiveGroup.GroupType.IncludeGroup;
            else if (directive == "#define")
                type = Statement.DirectiveGroup.GroupType.DefineGroup;
            else
            {
                FlushGroup();
                return;
            }

            // The same directive kind extends the run. A different kind flushes the old run first
            // and starts a new run of size 1.
            if (groupType == type)
            {
                groupSize++;
                groupEnd = line;
            }
            else
            {
                FlushGroup();
                groupType = type;
                groupSize = 1;
                groupStart = groupEnd = line;
            }

            if (type == Statement.DirectiveGroup.GroupType.DefineGroup && tokens.Length >= 2)
            {
                string name = tokens[1].Get(line.Text);
                // valueIndex points to the first token of the macro's value: index 2, or the token
                // after the ')' that matches a '(' at index 2. For #define, MAX, (, a, ',', b, ),
                // body, the scan stops at index 6 and valueIndex becomes 7. The scan never reaches
                // the last token.
                int valueIndex = -1;
                if (tokens.Length >= 3)
                {
                    valueIndex = 2;
                    if (valueIndex < tokens.Length && tokens[valueIndex].Get(line.Text) == "(")
                    {
                        int depth = 1;
                        for (valueIndex++; valueIndex < tokens.Length - 1; valueIndex++)
                        {
                            if (tokens[valueIndex].Type == Lexer.TokenKind.Marker && tokens[valueIndex].Length == 1)
                            {
                                if (line.Text[tokens[valueIndex].BeginPos] == '(')
                                    depth++;
                                else if (line.Text[tokens[valueIndex].BeginPos] == ')' && --depth == 0)
                                {
                                    valueIndex++;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (continued)
                {
                    // A continued define becomes a pending DefineBlock. It starts at the token at
                    // valueIndex when that index is in range, and otherwise right after the name.
                    pendingDefine = new Statement.DefineBlock(new SourcePosition2(line, valueIndex >= 0 && valueIndex < tokens.Length ? tokens[valueIndex].BeginPos : tokens[1].End), name);
                    logView?.Write(LogLevel2.Preprocessor, string.Format("Multi-line #define starting at line {0}", groupStart.LineNumber + 1));
                    return;
                }

                // A single-line define's location covers its whole line, from column 0 to the text
                // length.
                directives.Add(new DefineDirective(name, TextRange.CreateSingleLine(line.LineNumber, 0, line.Text.Length)));
            }
        }

        /// <summary>
        /// Emits the current run as a group when its size reaches the threshold for its kind, then
        /// clears the run either way. With a threshold of 3, a run of two includes gives no group.
        /// Groups are emitted only here, once a later line ends the run.
        /// </summary>
        private void FlushGroup()
        {
            if (!groupType.HasValue)
                return;

            int threshold = groupType == Statement.DirectiveGroup.GroupType.IncludeGroup ? settings.IncludeGroupingThreshold : settings.DefineGroupingThreshold;
            if (groupSize >= threshold)
            {
                var group = new Statement.DirectiveGroup(new SourcePosition2(groupStart, 0), SourcePosition2.AtLineEnd(groupEnd), groupType.Value, groupSize);
                logView?.Write(LogLevel2.Preprocessor, string.Format("Adding {0} at {1} .. {2}", groupType, group.Start, group.End));
                groups.Add(group);
            }
            groupType = null;
        }
    }

    /// <summary>
    /// Builds named comment groups from comment-only lines. Each line is tested against the rules'
    /// variant regexes in order, and the first match goes to that rule's single entry. A new match
    /// at least MinLines after the rule's previous match emits a group from the previous match's
    /// line to the end of the line before the new one. Flush emits each rule's final group.
    /// </summary>
    private class CommentGrouper
    {
        private CommentGroupingRule[] rules;
        private Dictionary<string, GroupEntry> groups = new Dictionary<string, GroupEntry>();
        public List<Statement> CommentBlocks = new List<Statement>();

        public CommentGrouper(CommentGroupingRule[] rules)
        {
            // Rules without an ID or without variants are removed here, so Track does not check
            // for them.
            this.rules = rules.EnsureNotNull().Where(r => !string.IsNullOrEmpty(r.ID) && r.Variants != null).ToArray();
        }

        public void Track(SourceText.LineSegment2 line, SourceText.LineSegment2 prevLine, string comment)
        {
            foreach (CommentGroupingRule rule in rules)
            {
                foreach (CommentVariant variant in rule.Variants)
                {
                    if (variant.Regex == null)
                        continue;

                    RegexMatch match = variant.Regex.Match(comment);
                    if (!match.Success)
                        continue;

                    GroupEntry entry = groups.GetOrInsertNew(rule.ID);
                    entry.MinLines = rule.MinLines;
                    if (entry.LastComment.Text != null && line.LineNumber - entry.LastComment.LineNumber >= rule.MinLines)
                        CommentBlocks.Add(new Statement.CommentGroupBlock(new SourcePosition2(entry.LastComment, 0), SourcePosition2.AtLineEnd(prevLine), rule.ID, entry.GroupName));

                    entry.LastComment = line;
                    // The regex groups are passed as format arguments. An empty result, or any
                    // exception thrown while formatting, falls back to "...". A variant without a
                    // NameFormat keeps the previous name.
                    try
                    {
                        if (!string.IsNullOrEmpty(variant.NameFormat))
                            entry.GroupName = string.Format(variant.NameFormat, match.Groups.Cast<object>().ToArray());
                        if (string.IsNullOrEmpty(entry.GroupName))
                            entry.GroupName = "...";
                    }
                    catch
                    {
                        entry.GroupName = "...";
                    }
                    // Returning here stops at the first matching variant of the first matching
                    // rule, so a line joins at most one group.
                    return;
                }
            }
        }

        public void Flush(SourceText.LineSegment2 lastLine)
        {
            if (lastLine.Text == null)
                return;

            foreach (var pair in groups)
            {
                GroupEntry entry = pair.Value;
                if (lastLine.LineNumber - entry.LastComment.LineNumber + 1 >= entry.MinLines && entry.LastComment.Text != null)
                    CommentBlocks.Add(new Statement.CommentGroupBlock(new SourcePosition2(entry.LastComment, 0), SourcePosition2.AtLineEnd(lastLine), pair.Key, entry.GroupName));
            }
        }

        /// <summary>
        /// Per-rule state: the line of the latest match, the name for the group it starts, and the
        /// rule's MinLines, copied at each match.
        /// </summary>
        private class GroupEntry
        {
            public SourceText.LineSegment2 LastComment;
            public string GroupName;
            internal int MinLines;
        }
    }

    /// <summary>
    /// Pairs a block with the index of the list it came from; MergeSortedBlockTree uses that index
    /// to decide which of two overlapping blocks to keep.
    /// </summary>
    private struct IndexedBlock
    {
        public Statement Block;
        public int Index;

        public SourceCoordinates Start
        {
            get { return Block.Start.Coordinates; }
        }

        public SourceCoordinates End
        {
            get { return Block.End.Coordinates; }
        }

        public IndexedBlock(Statement block, int index)
        {
            Block = block;
            Index = index;
        }

        public override string ToString()
        {
            return string.Format("[{0,2}] {1}", Index, Block);
        }
    }

    /// <summary>
    /// Lets include and define directives be handled alike by their line number.
    /// </summary>
    public interface ILineDirective
    {
        int Line { get; }
    }
}
