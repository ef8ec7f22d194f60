using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Expands the $$NAME$$ references of BSP, sample and debug method texts.
/// </summary>
public static class VariableHelper
{
    static readonly Regex VariableReference = new Regex(@"\$\$([^$]+)\$\$");

    /// <summary>
    /// Replaces each $$NAME$$ with its value: from overrides when it has the name, else from
    /// variables. A reference that neither holds stays as it is, so that a later pass with more
    /// variables can still expand it. Null text gives null.
    /// </summary>
    public static string ExpandVariables(string text, Dictionary<string, string> variables, Dictionary<string, string> overrides = null)
    {
        if (text == null || text.IndexOf("$$", System.StringComparison.Ordinal) < 0)
            return text;
        return VariableReference.Replace(text, m =>
        {
            string name = m.Groups[1].Value;
            if (overrides != null && overrides.TryGetValue(name, out var value) && value != null)
                return value;
            if (variables != null && variables.TryGetValue(name, out value) && value != null)
                return value;
            return m.Value;
        });
    }

    /// <summary>
    /// Expands every item of a list the same way; a null list gives null.
    /// </summary>
    public static string[] ExpandVariables(string[] items, Dictionary<string, string> variables, Dictionary<string, string> overrides = null)
    {
        return items?.Select(s => ExpandVariables(s, variables, overrides)).ToArray();
    }
}
