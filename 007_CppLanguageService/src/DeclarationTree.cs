/*
 * Builds a nesting tree of declarations from a call graph's entity ranges and turns it into
 * navigation-bar groups. The constructor sorts the ranges and walks them with a stack, so each
 * range becomes a child of the innermost earlier range still open at its start; ranges whose
 * entity has no metadata are dropped. NavigationBuilder then walks that tree once, inside its own
 * constructor, filing member-like nodes into groups keyed by their enclosing declaration, by a
 * linked block, or into a lazily made global-scope group. Build only packages the finished list
 * together with the graph's q table.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal class DeclarationTree
{
    public const DeclarationFlags DefaultKind = DeclarationFlags.Declaration | DeclarationFlags.Definition;

    private readonly CallGraph callGraph;
    public readonly List<DeclarationNode> Roots = new List<DeclarationNode>();

    /// <summary>
    /// Throws a plain Exception with a descriptive message when the graph or either required block
    /// is null, so no partial tree is built.
    /// </summary>
    public DeclarationTree(CallGraph graph)
    {
        if (graph == null)
            throw new Exception("Missing advanced RDB info");
        if (graph.m == null)
            throw new Exception("Missing entity range block");
        if (graph.l == null)
            throw new Exception("Missing syntax tree block");
        callGraph = graph;

        List<CallGraph.EntityRangeBlock.EntityRange> ranges = new List<CallGraph.EntityRangeBlock.EntityRange>();
        foreach (KeyValuePair<uint, CallGraph.EntityRangeBlock.EntityRange> pair in graph.m.a)
            ranges.Add(pair.Value);
        // Sorting by start offset, then by descending end offset, puts every enclosing range before the
        // ranges it contains, which the stack walk below depends on. Example: ranges [10,50] and
        // [20,30] start at different offsets, so [10,50] comes first.
        ranges.Sort((x, y) => x.b != y.b ? x.b.CompareTo(y.b) : y.a.CompareTo(x.a));

        // The stack holds the chain of currently open ranges with the outermost at the bottom, so
        // its Count is the depth of the next node.
        Stack<DeclarationNode> stack = new Stack<DeclarationNode>();
        foreach (CallGraph.EntityRangeBlock.EntityRange range in ranges)
        {
            CallGraph.EntityMetadata metadata;
            // A range whose entity id has no metadata entry is skipped and never pushed, so ranges
            // it contains attach to the next enclosing range that was kept, one level shallower.
            if (!graph.v().TryGetValue(range.d, out metadata))
                continue;

            int start = range.b;
            // Pops every open range that ends at or before this start; containment means start <
            // EndOffset, so a range starting exactly at a parent's EndOffset becomes a sibling.
            // Example: [10,50], [20,30], [35,40], [60,70] give [10,50] at depth 0, [20,30] and
            // [35,40] as its depth-1 children (the latter after popping [20,30] because 35 >= 30),
            // and [60,70] as a new root after both are popped.
            while (stack.Count > 0)
            {
                if (start < stack.Peek().EndOffset)
                    break;
                stack.Pop();
            }

            // Kind comes from the metadata's b member, and depth equals the number of open
            // ancestors.
            DeclarationNode node = new DeclarationNode(range, metadata.b, stack.Count);
            if (stack.Count > 0)
                stack.Peek().Children.Add(node);
            else
                Roots.Add(node);
            stack.Push(node);
        }
    }

    public string GetNodeText(DeclarationNode node, bool qualified = true)
    {
        // Passes a null scope, unlike the builder's scoped lookups.
        return callGraph.f(node.EntityId, qualified, null);
    }

    public NavigationResult BuildNavigation(JalsaVioBackend.SourceText text, CppLanguageService.CppLanguageServiceSettings settings)
    {
        // All grouping happens in the builder's constructor; Build only returns what it collected.
        return new NavigationResult.NavigationBuilder(this, text, settings).Build();
    }

    /// <summary>
    /// One kept entity range placed in the tree; offsets are copied from the range, and Children is
    /// filled by the tree constructor in sorted start order.
    /// </summary>
    public class DeclarationNode
    {
        public readonly uint EntityId;
        public readonly SymbolKind Kind;
        public readonly int Depth;
        public readonly int StartOffset;
        public readonly int EndOffset;
        public List<DeclarationNode> Children = new List<DeclarationNode>();

        private DeclarationNode(uint entityId, SymbolKind kind, int depth, int startOffset, int endOffset)
        {
            EntityId = entityId;
            Kind = kind;
            Depth = depth;
            StartOffset = startOffset;
            EndOffset = endOffset;
        }

        public DeclarationNode(CallGraph.EntityRangeBlock.EntityRange range, SymbolKind kind, int depth)
            : this(range.d, kind, depth, range.b, range.a)
        {
        }

        public bool IsValid
        {
            get { return EntityId != int.MaxValue; }
        }
    }

    public class NavigationResult
    {
        public readonly NavigationGroup[] Groups;
        /// <summary>
        /// Filled from the call graph's q member when Build runs.
        /// </summary>
        public readonly Dictionary<uint, CallGraph.IdentifierName> TypeLookup;

        internal NavigationResult(NavigationGroup[] groups, Dictionary<uint, CallGraph.IdentifierName> typeLookup)
        {
            Groups = groups;
            TypeLookup = typeLookup;
        }

        public struct NavigationItem
        {
            public readonly DeclarationNode Declaration;
            public readonly string Text;

            public NavigationItem(DeclarationNode declaration, string text)
            {
                Declaration = declaration;
                Text = text;
            }

            public override string ToString()
            {
                return Text;
            }

            public int GetImageIndex()
            {
                // The icon index is the mapped kind times six, the same formula NavigationGroup
                // and the search results use.
                return (int)SymbolCompletionItem.MapTypeKind(Declaration.Kind) * 6;
            }
        }

        /// <summary>
        /// One navigation-bar group; kind, title, level and offsets are fixed by the first
        /// GetOrCreateGroup call for its key, and nested and global groups carry zero offsets.
        /// </summary>
        public class NavigationGroup
        {
            public readonly string Title;
            public readonly int Level;
            public readonly SymbolKind Kind;
            public readonly int StartOffset;
            public readonly int EndOffset;
            public readonly bool IsNested;
            public readonly List<NavigationItem> Items = new List<NavigationItem>();

            public NavigationGroup(SymbolKind kind, string title, int level, int startOffset, int endOffset, bool isNested)
            {
                Kind = kind;
                StartOffset = startOffset;
                IsNested = isNested;
                EndOffset = endOffset;
                Title = title;
                Level = level;
            }

            public override string ToString()
            {
                return string.Concat(new object[] { Title, " (", Items == null ? 0 : Items.Count, " items)" });
            }

            public int GetImageIndex()
            {
                // Nested class groups use the fixed index 84 instead of the kind-based formula.
                if (IsNested && Kind == SymbolKind.Class)
                    return 84;
                return (int)SymbolCompletionItem.MapTypeKind(Kind) * 6;
            }
        }

        public class NavigationBuilder
        {
            /// <summary>
            /// Created on the first top-level member that has no linked block; it is added to
            /// groups only after the walk finishes.
            /// </summary>
            private NavigationGroup globalGroup;
            private DeclarationTree tree;
            private readonly CppLanguageService.CppLanguageServiceSettings settings;
            private readonly JalsaVioBackend.SourceText source;
            private readonly Tokenizer tokenizer;

            /// <summary>
            /// Meaningful only after the constructor has run AddNodes; each call copies the current
            /// group list into a new array.
            /// </summary>
            public NavigationResult Build()
            {
                return new NavigationResult(groups.ToArray(), tree.callGraph.q);
            }

            /// <summary>
            /// Groups keyed by the enclosing declaration's entity id, while nestedGroups is keyed
            /// by a linked block's c member; keeping the two apart lets one id own a group of each
            /// kind.
            /// </summary>
            private Dictionary<uint, NavigationGroup> scopeGroups = new Dictionary<uint, NavigationGroup>();
            private Dictionary<uint, NavigationGroup> nestedGroups = new Dictionary<uint, NavigationGroup>();
            /// <summary>
            /// Maps a linked symbol's b id to the block that lists it; when several blocks list the
            /// same symbol, the one enumerated last wins.
            /// </summary>
            private Dictionary<uint, CallGraph.BlockData.BlockInfo> parentBlocks = new Dictionary<uint, CallGraph.BlockData.BlockInfo>();
            private List<NavigationGroup> groups = new List<NavigationGroup>();

            public NavigationBuilder(DeclarationTree tree, JalsaVioBackend.SourceText source, CppLanguageService.CppLanguageServiceSettings settings)
            {
                this.tree = tree;
                this.settings = settings;
                foreach (CallGraph.BlockData.BlockInfo block in tree.callGraph.l.e.Values)
                {
                    if (block.b != null)
                    {
                        foreach (CallGraph.BlockData.BlockInfo.LinkedSymbol symbol in block.b)
                            parentBlocks[symbol.b] = block;
                    }
                }
                this.source = source;
                // One tokenizer is reused for every declaration text rebuilt in GetDisplayText.
                tokenizer = new Tokenizer("", false);
                // Groups are added in order of first use during this walk, and the global group is
                // appended after it, so it comes last.
                AddNodes(tree.Roots, null, 0);
                if (globalGroup != null)
                    groups.Add(globalGroup);
            }

            private string GetDisplayText(DeclarationNode node, bool qualified, string scope = null)
            {
                // With the as-declared setting on and a callable kind, the text is rebuilt from
                // the source bytes; in any other case, or if rebuilding throws, the name comes
                // from callGraph.f with the given qualification and scope.
                if (settings.Other.ShowNavigationBarItemsAsDeclared && CallHierarchyTree.IsCallableKind(node.Kind))
                {
                    try
                    {
                        // Offsets index the UTF-8 bytes and EndOffset is treated as inclusive, so
                        // the slice is EndOffset - StartOffset + 1 bytes; an out-of-range slice
                        // throws into the empty catch and falls back to the graph's name.
                        string declaration = Encoding.UTF8.GetString(source.Bytes, node.StartOffset, node.EndOffset - node.StartOffset + 1);
                        // Only the signature is kept, because text is cut at the first ';' or '{',
                        // so a body or terminator never reaches the tokenizer.
                        int end = declaration.IndexOfAny(new char[] { ';', '{' });
                        if (end != -1)
                            declaration = declaration.Substring(0, end);

                        Tokenizer.TokenKind state = Tokenizer.TokenKind.Whitespace;
                        Tokenizer.Token[] tokens = tokenizer.e(declaration, ref state, true);
                        StringBuilder result = new StringBuilder();
                        foreach (Tokenizer.Token token in tokens)
                        {
                            // Whitespace and comment tokens are dropped. A kept token gets one
                            // space before it only when the character before its start is
                            // whitespace and output already exists, so indentation and line breaks
                            // collapse to single spaces.
                            if (token.d != Tokenizer.TokenKind.Whitespace && token.d != Tokenizer.TokenKind.Comment)
                            {
                                string text = declaration.Substring(token.b, token.f());
                                if (token.b > 0 && char.IsWhiteSpace(declaration[token.b - 1]) && result.Length > 0)
                                    result.Append(" ");
                                result.Append(text);
                            }
                        }
                        return result.ToString();
                    }
                    catch
                    {
                    }
                }
                return tree.callGraph.f(node.EntityId, qualified, scope);
            }

            /// <summary>
            /// Member-kind nodes become items and are not descended into, and every other kind only
            /// contains children that are visited one level deeper. A parent therefore gets a group
            /// only if a direct child is a member, and level is the depth of the items, so members
            /// of a root class get level 1.
            /// </summary>
            private void AddNodes(IEnumerable<DeclarationNode> nodes, DeclarationNode parent, int level)
            {
                if (nodes == null)
                    return;

                foreach (DeclarationNode node in nodes)
                {
                    if (IsMemberKind(node.Kind))
                    {
                        // A top-level member goes to the group of the block that links it, with a
                        // qualified name, or else to the global group with an unqualified name.
                        if (parent == null)
                        {
                            CallGraph.BlockData.BlockInfo block;
                            if (parentBlocks.TryGetValue(node.EntityId, out block))
                            {
                                // Nested groups take their key from block.c and their kind from
                                // block.a, and get zero offsets.
                                GetOrCreateGroup(block.c, block.a, level, 0, 0, true).Items.Add(new NavigationItem(node, GetDisplayText(node, true, null)));
                            }
                            else
                            {
                                if (globalGroup == null)
                                    globalGroup = new NavigationGroup(SymbolKind.Namespace, "(global scope)", 0, 0, 0, false);
                                globalGroup.Items.Add(new NavigationItem(node, GetDisplayText(node, false, null)));
                            }
                        }
                        else
                        {
                            // The item's text is resolved with the group title passed as scope.
                            NavigationGroup group = GetOrCreateGroup(parent.EntityId, parent.Kind, level, parent.StartOffset, parent.EndOffset, false);
                            group.Items.Add(new NavigationItem(node, GetDisplayText(node, true, group.Title)));
                        }
                    }
                    else
                    {
                        AddNodes(node.Children, node, level + 1);
                    }
                }
            }

            private NavigationGroup GetOrCreateGroup(uint entityId, SymbolKind kind, int level, int startOffset, int endOffset, bool isNested)
            {
                // The first call for an id fixes the group's kind, title, level and offsets; later
                // calls return it unchanged and ignore their arguments.
                Dictionary<uint, NavigationGroup> lookup = isNested ? nestedGroups : scopeGroups;
                NavigationGroup group;
                if (lookup.TryGetValue(entityId, out group))
                    return group;

                // The title is the entity's unqualified name, and the group joins the list when
                // created.
                lookup[entityId] = group = new NavigationGroup(kind, tree.callGraph.f(entityId, false, null), level, startOffset, endOffset, isNested);
                groups.Add(group);
                return group;
            }

            /// <summary>
            /// Kinds listed here are leaf entries; anything else, including classes and namespaces,
            /// acts as a container in AddNodes.
            /// </summary>
            private static bool IsMemberKind(SymbolKind kind)
            {
                switch (kind)
                {
                    case SymbolKind.Function:
                    case SymbolKind.Method:
                    case SymbolKind.Variable:
                    case SymbolKind.Field:
                    case SymbolKind.Constructor:
                    case SymbolKind.Destructor:
                    case SymbolKind.Typedef:
                    case SymbolKind.TypeAlias:
                    case SymbolKind.EnumConstant:
                        return true;
                    default:
                        return false;
                }
            }
        }
    }
}
