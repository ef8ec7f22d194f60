/// <summary>
/// Parses a pattern definition. A leading '!' makes a KeyValue pattern whose separator is the
/// character after '[', e.g. "!DEFS[;]" gives name DEFS and separator ';'; without '[' the
/// separator stays a space. A leading '?' makes an ArgumentList pattern; anything else is Regular,
/// named by the whole string.
/// </summary>
public struct OptionSpec
{
    public readonly string name;
    public readonly SplitMode mode;
    public readonly char separator;

    public OptionSpec(string definition)
    {
        name = definition;
        mode = SplitMode.Regular;
        separator = ' ';
        if (definition.StartsWith("!"))
        {
            mode = SplitMode.KeyValue;
            var ve = definition.IndexOf('[');
            if (ve != -1)
            {
                separator = definition[ve + 1];
                name = definition.Substring(0, ve).TrimStart(new[] { '!' });
            } else
                name = definition.TrimStart(new[] { '!' });
        }
        else if (definition.StartsWith("?"))
        {
            mode = SplitMode.ArgumentList;
            name = definition.TrimStart(new[] { '?' });
        }
    }
}
