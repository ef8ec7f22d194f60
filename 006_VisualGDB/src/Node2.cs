/*
 * Describes a configurable option node whose type, help, priority and flags come from named
 * attributes applied one at a time through TryApplyAttribute. ElementNode extends this with a
 * switch prefix or pre-token. Its BuildChoices turns the option's key/value pairs into a filter
 * and a list of choices. The filter decides the value type when none was given, so BuildChoices
 * has to run before GetValueType is read on an untyped element.
 */
using System;
using System.Collections.Generic;
using Dravidor.PropertyEngine;
using MeldeTia.Tools;

public abstract partial class Node2
{
    public string Name;
    public string Alias;
    public int Priority;
    public string Help;
    public string Description;
    public char Separator;
    public NodeKind ValueType;
    public IMethodLookup Resolver;
    public bool Hidden;
    public bool JalsaVio;
    public ArgumentModel.ParsedName[] Choices;
    public TargetBacktraceEntry Origin;

    public virtual bool IsVisible => true;

    /// <summary>
    /// With no explicit type, the kind is inferred: any choices make it an enumeration, otherwise
    /// it is a plain string.
    /// </summary>
    public virtual NodeKind GetValueType()
    {
        if (ValueType == NodeKind.Unspecified)
        {
            if (!Choices.IsNullOrEmpty())
                return NodeKind.Enumeration;
            return NodeKind.String;
        }
        return ValueType;
    }

    /// <summary>
    /// Returns false for an unknown attribute, an unknown type, or a separator that is not a single
    /// character, so the caller can report it. Parsing a priority or a boolean flag never fails:
    /// bad input is ignored and "hidden" or "jalsavio" can only be switched on, never off.
    /// </summary>
    public virtual bool TryApplyAttribute(string attributeName, string value)
    {
        switch (attributeName)
        {

            case "type":
                // This check runs before the switch, so any value starting with "enum" never
                // reaches its default. For "enum: a b", Substring(4) drops "enum" and TrimStart
                // drops the colon and leading blanks before the rest is parsed as choices.
                if (value.StartsWith("enum"))
                {
                    ValueType = NodeKind.Enumeration;
                    Choices = ArgumentModel.ParsedName.ParseAll(value.Substring(4).TrimStart(':', ' ', '\t'));
                    return true;
                }

                // An unrecognised type name returns false and leaves ValueType as it was.
                switch (value)
                {
                    case "bool":
                        ValueType = NodeKind.Boolean;
                        break;
                    case "file":
                        ValueType = NodeKind.File;
                        break;
                    case "dir":
                        ValueType = NodeKind.Directory;
                        break;
                    case "list":
                        ValueType = NodeKind.List;
                        break;
                    case "filelist":
                        ValueType = NodeKind.FileList;
                        break;
                    case "dirlist":
                        ValueType = NodeKind.DirectoryList;
                        break;
                    case "warning":
                        ValueType = NodeKind.Enumeration;
                        // Setting Resolver here makes ElementNode.BuildChoices take its choices
                        // from the resolver when it is given a single pair.
                        this.Resolver = WarningChoices.Instance;
                        break;
                    case "int":
                        ValueType = NodeKind.Integer;
                        break;
                    case "string":
                        ValueType = NodeKind.String;
                        break;
                    default: return false;
                }
                break;
            case "help":
                this.Help = value;
                break;
            case "priority":
                if (int.TryParse(value, out var n))
                    this.Priority = n;
                break;
            case "hidden":
                if (value.ToLower()=="true")
                    Hidden = true;
                break;
            case "separator":
                // Surrounding quotes are stripped first, so ',' and "," both set a comma.
                value = value.Trim('\'', '"');
                if (value.Length != 1)
                    return false;
                Separator = value[0];
                break;
            case "jalsavio":
                if (value.ToLower() == "true")
                    JalsaVio = true;
                break;
            default:
                return false;
        }
        return true;
    }

    public virtual void BuildChoices(List<KeyValuePair<string, string>> pairs)
    {
    }

    public override string ToString() => Name;

    public enum NodeKind
    {
        Unspecified,
        DirectoryList,
        Enumeration,
        FileList,
        Boolean,
        Integer,
        Directory,
        List,
        File,
        String
    }

    protected Node2()
    {
    }

    public class ValuesOption : Node2
    {
        public string Text;
        public string[] Items;
    }

    public class PatternOption : Node2
    {
        public string Pattern;
        /// <summary>
        /// A null pattern compares null to false, so it is hidden just like a pattern starting with
        /// "@".
        /// </summary>
        public override bool IsVisible => Pattern?.StartsWith("@") == false;
    }

    public partial class ElementNode : Node2
    {
        public string Source;
        private string prefix;
        private string preToken;
        public ElementBase Filter;

        /// <summary>
        /// The prefix wins over the pre-token. A pre-token gets a trailing space because its value
        /// follows as a separate word. Unless special prefixes are kept, the leading '-' is
        /// required and dropped. For example, prefix "-O" gives "O" and pre-token "-include" gives
        /// "include ". The result is never an empty string, so result[0] cannot be out of range.
        /// </summary>
        public string GetSwitch(bool preserveSpecialPrefixes)
        {
            string result = null;
            if (!string.IsNullOrEmpty(this.prefix))
                result = this.prefix;
            else if (!string.IsNullOrEmpty(preToken))
                result = preToken + " ";
            if (result != null && !preserveSpecialPrefixes)
            {
                if (result[0] != '-')
                    throw new Exception(result + " does not start with '-'");
                result = result.Substring(1);
            }
            return result;
        }

        public ElementNode()
        {
        }

        public override bool IsVisible => Source?.StartsWith("@") == false;

        public override bool TryApplyAttribute(string attributeName, string value)
        {
            switch (attributeName)
            {
                case "prefix":
                    prefix = value;
                    return true;
                case "pretoken":
                    preToken = value;
                    return true;
                default:
                    return base.TryApplyAttribute(attributeName, value);
            }
        }

        public override void BuildChoices(List<KeyValuePair<string, string>> pairs)
        {
            base.BuildChoices(pairs);
            // No pairs: without a prefix or pre-token the value is free text. With one, the
            // element must carry a string-like or path type.
            if (pairs.Count == 0)
            {
                if (prefix == null && preToken == null)
                {
                    Filter = new ElementBase.StringFilter();
                    return;
                }
                // This reads ValueType directly, not GetValueType(), so an Unspecified type also
                // reaches the throwing default.
                switch (ValueType)
                {
                    case NodeKind.DirectoryList:
                    case NodeKind.FileList:
                    case NodeKind.Directory:
                    case NodeKind.List:
                    case NodeKind.File:
                    case NodeKind.String:
                        Filter = new ElementBase.NamedElement(prefix, preToken);
                        return;
                    default:
                        throw new Exception("Properties with prefixes/pretokens must explicitly specify type");
                }
            }
            else if (pairs.Count == 1)
            {
                if (prefix != null || preToken != null)
                    throw new Exception("Bool filters cannot specify a prefix/pre-token");
                var bv = pairs[0];
                // SplitPair is given the key itself as its fallback. A null Value means the key
                // gave only one part, and a non-null Value supplies a separate "No" token.
                var split = SizeFormatter.SplitPair(bv.Key, '/', bv.Key, null);
                if (split.Value == null)
                {
                    if (this.Resolver != null)
                    {
                        Filter = new ElementBase.EnumFilter(prefix, preToken);
                        Choices = Resolver.FindMethods(split.Key);
                    }
                    else if (split.Key.StartsWith("!"))
                    {
                        Filter = new ElementBase.BoolFilter(null, split.Key.TrimStart('!'));
                        Choices = new ArgumentModel.ParsedName[] { new ArgumentModel.ParsedName(string.Empty, "Yes", null), new ArgumentModel.ParsedName(split.Key.TrimStart('!'), "No", null) };
                    }
                    else
                    {
                        Filter = new ElementBase.BoolFilter(split.Key, null);
                        Choices = new ArgumentModel.ParsedName[] { new ArgumentModel.ParsedName(split.Key, "Yes", null), new ArgumentModel.ParsedName(string.Empty, "No", null) };
                    }
                }
                else
                {
                    Filter = new ElementBase.BoolFilter(split.Key, split.Value);
                    Choices = new ArgumentModel.ParsedName[] { new ArgumentModel.ParsedName(split.Key, "Yes", null), new ArgumentModel.ParsedName(split.Value, "No", null) };
                }
            }
            else
            {
                // Two or more pairs form an enumeration. Each choice becomes prefix + key, shown
                // as the pair's value or else the key.
                Filter = new ElementBase.EnumFilter(prefix, preToken);
                Choices = pairs.ArraySelect<KeyValuePair<string, string>, ArgumentModel.ParsedName>(ToChoice);
            }
        }

        public override NodeKind GetValueType()
        {
            // This relies on BuildChoices having set Filter. For example, an untyped element with
            // one pair reports Boolean.
            if (ValueType == NodeKind.Unspecified)
                return Filter.Kind;
            return base.GetValueType();
        }

        /// <summary>
        /// Only the fallback StringFilter is replaced by the source's filter. The prefix and
        /// pre-token are copied together, and only when this node has neither.
        /// </summary>
        public void MergeFrom(ElementNode src)
        {
            if (Filter is ElementBase.StringFilter)
                this.Filter = src.Filter;
            if (prefix == null && preToken == null)
            {
                prefix = src.prefix;
                preToken = src.preToken;
            }
        }

        private ArgumentModel.ParsedName ToChoice(KeyValuePair<string, string> pair)
        {
            // A null prefix concatenates as empty. With prefix "-m" and pair ("arm", null), the
            // choice is value "-marm" with display "arm".
            return new ArgumentModel.ParsedName(prefix + pair.Key, pair.Value ?? pair.Key, null);
        }

        public abstract partial class ElementBase
        {
            protected ElementBase()
            {
            }

            public abstract NodeKind Kind { get; }

            public class EnumFilter : ElementBase
            {
                public readonly string Prefix;
                public readonly string PreToken;
                public override NodeKind Kind => NodeKind.Enumeration;
                public EnumFilter(string prefix, string preToken)
                {
                    this.Prefix = prefix;
                    this.PreToken = preToken;
                }
            }

            /// <summary>
            /// Derives from EnumFilter with no prefix or pre-token. The flag's own tokens carry the
            /// text, with a null token meaning nothing is emitted.
            /// </summary>
            public class BoolFilter : EnumFilter
            {
                public readonly string TrueToken;
                public readonly string FalseToken;
                public override NodeKind Kind => NodeKind.Boolean;
                public BoolFilter(string trueToken, string falseToken)
                    : base(null, null)
                {
                    this.TrueToken = trueToken;
                    this.FalseToken = falseToken;
                }
            }

            public class StringFilter : ElementBase
            {
                public override NodeKind Kind => NodeKind.String;
            }
        }
    }
}
