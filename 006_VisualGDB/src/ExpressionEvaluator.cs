using System;
using System.Collections.Generic;
using System.Globalization;
using VisualGDBExpressions;
using ValueFormat = TypeNameParser.ValueFormat;

/// <summary>
/// An expression node over a gdb variable object: the value, type and children all come from the
/// variable object and its children, listed through the debugger's -var-list-children.
/// </summary>
public class ExpressionEvaluator : IExpression, IExpressionChildProvider
{
    internal readonly DebuggerSession.VariableObject m_ExpressionPath;
    private readonly IExpressionEvaluator2 m_Evaluator;
    private readonly DebugSession m_Session;
    private readonly bool m_IsChild;
    private readonly string m_ShortName;
    private readonly AccessType m_Access;
    private string m_FullName;
    private ValueFormat m_Format;
    private ExpressionValue m_Value;
    private int? m_Size;

    /// <summary>
    /// fullName is the text the variable was created from; a child (isChild) gets its full name
    /// from the debugger's path expression when first asked. A null shortName shows the variable's
    /// own label.
    /// </summary>
    public ExpressionEvaluator(IExpressionEvaluator2 evaluator, DebugSession session, DebuggerSession.VariableObject variable, bool isChild, string fullName, string shortName)
        : this(evaluator, session, variable, isChild, fullName, shortName, AccessType.Unspecified)
    {
    }

    ExpressionEvaluator(IExpressionEvaluator2 evaluator, DebugSession session, DebuggerSession.VariableObject variable, bool isChild, string fullName, string shortName, AccessType access)
    {
        m_Evaluator = evaluator;
        m_Session = session;
        m_ExpressionPath = variable;
        m_IsChild = isChild;
        m_FullName = fullName;
        m_ShortName = shortName ?? variable.Type3;
        m_Access = access;
    }

    DebuggerSession Debugger { get { return m_Session.Debugger; } }

    public string ShortName { get { return m_ShortName; } }

    public string Type { get { return Debugger.GetVariableType(m_ExpressionPath); } }

    /// <summary>
    /// The type is parsed once, after typedefs are resolved, into the format the value is read with.
    /// </summary>
    ValueFormat Format
    {
        get
        {
            if (m_Format == null)
            {
                string type = Type;
                string resolved = type == null ? null : m_Evaluator.TryResolveTypedef(type);
                m_Format = m_Session.m_Locator.Parse(string.IsNullOrEmpty(resolved) ? type : resolved, Debugger.PrimitiveTypes);
            }
            return m_Format;
        }
    }

    /// <summary>
    /// Character pointers and arrays carry a string in their value text.
    /// </summary>
    public bool HasRawStringValue
    {
        get { return IsCharacterArray || (Format as ValueFormat.ExpressionParseOptions)?.Kind > ValueFormat.CharKind.Default; }
    }

    /// <summary>
    /// The text between the first and the last double quote of the value, as gdb printed it; null
    /// when there is no quoted part.
    /// </summary>
    public string GetRawStringValue(ExpressionValue cachedValue)
    {
        string text = (cachedValue ?? Value)?.ToString();
        if (text == null)
            return null;
        int start = text.IndexOf('"'), end = text.LastIndexOf('"');
        if (start < 0 || end <= start)
            return null;
        return text.Substring(start + 1, end - start - 1);
    }

    public bool IsArray { get { return Format is ValueFormat.ArrayType; } }
    public bool IsPointer { get { return Format is ValueFormat.ExpressionParseOptions; } }
    public bool IsCharacterArray { get { return (Format as ValueFormat.ArrayType)?.ElementKind > ValueFormat.CharKind.Default; } }

    /// <summary>
    /// The size of the type in bytes as gdb's sizeof gives it; 0 when it cannot tell.
    /// </summary>
    public int Size
    {
        get
        {
            if (m_Size == null)
            {
                string type = Type;
                m_Size = type == null ? 0 : Math.Max(0, Debugger.GetTypeSize(type, false));
            }
            return m_Size.Value;
        }
    }

    /// <summary>
    /// The value gdb reported when the variable object was made. A compound value listed without
    /// its value text shows gdb's own summary, "{...}".
    /// </summary>
    public ExpressionValue Value
    {
        get
        {
            if (m_Value == null)
            {
                string text = m_ExpressionPath.Info.Name;
                if (text == null && !m_ExpressionPath.Info.ChildInfo.HasNoChildren)
                    text = "{...}";
                m_Value = ParseFromGDBValue(text, Format, Debugger.PrimitiveTypes.Settings);
            }
            return m_Value;
        }
    }

    public AccessType AccessType { get { return m_Access; } }

    /// <summary>
    /// A function type such as "int (int)" is code; a pointer to one, "int (*)(int)", is data.
    /// </summary>
    public DataOrCode DataOrCode
    {
        get
        {
            string type = Type;
            return type != null && type.Contains("(") && !type.Contains("(*") ? DataOrCode.Code : DataOrCode.Data;
        }
    }

    public string FullNameForEvaluator { get { return TryGetFullName(); } }

    public string TryGetFullName()
    {
        if (m_FullName == null && m_IsChild)
            m_FullName = Debugger.GetPathExpression(m_ExpressionPath);
        return m_FullName;
    }

    public bool TrySetValue(string value, out string error)
    {
        if (!Debugger.TryAssign(m_ExpressionPath, value, out error))
            return false;
        // The new value is read back as gdb prints it; if that fails the assigned text is shown.
        string fullName = TryGetFullName(), varId;
        string text = fullName == null ? null : Debugger.EvaluateCore(fullName, m_ExpressionPath.Frame, m_ExpressionPath.Index, out varId);
        m_ExpressionPath.Info.Name = text ?? value;
        m_Value = null;
        return true;
    }

    public IExpressionChildProvider Children
    {
        get { return m_ExpressionPath.Info.ChildInfo.HasNoChildren ? null : this; }
    }

    /// <summary>
    /// Lists all children of the variable object. gdb groups C++ class members under the
    /// pseudo-children "public", "protected" and "private"; their members are listed in their place
    /// with that access.
    /// </summary>
    public IExpression[] GetChildren()
    {
        var result = new List<IExpression>();
        AddChildren(m_ExpressionPath, m_Access, result);
        return result.ToArray();
    }

    void AddChildren(DebuggerSession.VariableObject variable, AccessType access, List<IExpression> result)
    {
        int start = 0;
        var children = Debugger.GetChildren(variable, ref start, -1);
        if (children == null)
            return;
        foreach (var child in children)
        {
            AccessType group = AccessGroup(child);
            if (group != AccessType.Invalid)
                AddChildren(child, group, result);
            else
                result.Add(new ExpressionEvaluator(m_Evaluator, m_Session, child, true, null, null, access));
        }
    }

    static AccessType AccessGroup(DebuggerSession.VariableObject child)
    {
        if (child.Info.DetailValue != null)
            return AccessType.Invalid;
        switch (child.Type3)
        {
            case "public": return AccessType.Public;
            case "protected": return AccessType.Protected;
            case "private": return AccessType.Private;
            default: return AccessType.Invalid;
        }
    }

    /// <summary>
    /// Reads a value as gdb's MI prints it. Integers (decimal, "0x" hex or octal with a leading 0,
    /// perhaps followed by " &lt;symbol&gt;", " 'c'" or a string) become Integral; a negative one is
    /// folded into the width of its type, or into defaultIntSize bytes when the format gives none.
    /// Pointers and references ("@0x...: value") give their address. "{...}" values are Composite;
    /// anything else (floats, enumerators, "true") stays as text.
    /// </summary>
    public static ExpressionValue ParseFromGDBValue(string value, ValueFormat format, int defaultIntSize)
    {
        if (value == null)
            return null;
        string text = value.Trim();
        if (format is ValueFormat.FloatType)
            return new ExpressionValue.Custom(value);
        if (text.StartsWith("{") || format is ValueFormat.UserDefinedType || format is ValueFormat.ArrayType)
            return new ExpressionValue.Composite(value);

        int size = defaultIntSize;
        if (format is ValueFormat.ScalarType scalar && scalar.Size > 0)
            size = scalar.Size;
        else if (format is ValueFormat.ExpressionParseOptions pointer && pointer.Size > 0)
            size = pointer.Size;
        else if (format is ValueFormat.SimpleReferenceType reference && reference.Size > 0)
            size = reference.Size;

        // A pointer may be printed with its type first: "(int *) 0x20000000".
        if (text.StartsWith("("))
        {
            int close = text.IndexOf(") ");
            if (close > 0)
                text = text.Substring(close + 2);
        }
        if (text.StartsWith("@"))
            text = text.Substring(1);

        int end = text.IndexOfAny(new[] { ' ', ':' });
        string number = end < 0 ? text : text.Substring(0, end);
        ulong parsed;
        if (!TryParseInteger(number, size, out parsed))
            return new ExpressionValue.Custom(value);
        return new ExpressionValue.Integral(parsed) { Suffix = end < 0 ? null : text.Substring(end) };
    }

    static bool TryParseInteger(string text, int size, out ulong value)
    {
        value = 0;
        bool negative = text.StartsWith("-");
        if (negative)
            text = text.Substring(1);
        if (text.Length == 0)
            return false;
        try
        {
            if (text.StartsWith("0x") || text.StartsWith("0X"))
            {
                if (!ulong.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
                    return false;
            }
            else if (text.Length > 1 && text[0] == '0')
            {
                foreach (char c in text)
                    if (c < '0' || c > '7')
                        return false;
                value = Convert.ToUInt64(text, 8);
            }
            else if (!ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value))
                return false;
        }
        catch (OverflowException)
        {
            return false;
        }

        if (negative)
            value = unchecked(0 - value);
        if (size > 0 && size < 8)
            value &= (1UL << size * 8) - 1;
        return true;
    }
}
