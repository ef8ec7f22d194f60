using System;
using System.Collections.Generic;
using System.Reflection;
using VisualGDBProjectHelpers;

/// <summary>
/// Holds build variables and expands $(Name) references to them. Subclasses store the variables;
/// each overrides one member of each pair below (Transform or ExpandMacros, SetValue or
/// SetVariable, ToVariableReference or ToMacroPath, GetResolvedValues or GetAllVariables) and the
/// other member of the pair forwards to it.
/// </summary>
public abstract class VariableManager : IStringFormatter
{
    /// <summary>
    /// Name of the variable that holds the path of the LLDB machine interface tool.
    /// </summary>
    public const string LldbMiVariable = "LLDB_MI";

    /// <summary>
    /// Name of the variable that holds the path of cmake.exe; wizards store it as the CMake command.
    /// </summary>
    public const string CMakePathVariable = "DRAVIDOR_CMAKE_PATH";

    /// <summary>
    /// Variables that are also exported to the environment of the build tools.
    /// </summary>
    public List<BuildVariable> PromotedVariables;

    public virtual string Transform(string input) => ExpandMacros(input);

    public virtual string ExpandMacros(string input) => Transform(input);

    /// <summary>
    /// Each value with its variables expanded; null gives an empty array.
    /// </summary>
    public string[] ExpandAll(IEnumerable<string> values)
    {
        var result = new List<string>();
        if (values != null)
            foreach (var value in values)
                result.Add(ExpandMacros(value));
        return result.ToArray();
    }

    /// <summary>Each of <paramref name="inputs"/> expanded; an empty array for null.</summary>
    public string[] ExpandMacros(string[] inputs)
    {
        if (inputs == null)
            return new string[0];
        var result = new string[inputs.Length];
        for (int i = 0; i < inputs.Length; i++)
            result[i] = ExpandMacros(inputs[i]);
        return result;
    }

    public virtual void SetValue(string name, string value) => SetVariable(name, value);

    public virtual void SetVariable(string name, string value) => SetValue(name, value);

    public virtual string ToVariableReference(string path, params string[] excludedVariables) => ToMacroPath(path, excludedVariables);

    public virtual string ToMacroPath(string path, params string[] excludedVariables) => ToVariableReference(path, excludedVariables);

    public virtual IEnumerable<KeyValuePair<string, string>> GetResolvedValues() => GetAllVariables();

    public virtual IEnumerable<KeyValuePair<string, string>> GetAllVariables() => GetResolvedValues();

    public string ExpandVariables(string input) => Transform(input);

    public string ResolveMacros(string input) => Transform(input);

    public void SetReplacementVariable(string name, string value) => SetValue(name, value);

    public string Expand(string input) => Transform(input);

    /// <summary>Formatting a text expands the variables it names.</summary>
    string IStringFormatter.Format(string text) => Transform(text);

    public ZalmeZa.Commands.CommandLineAction ConfigureCommandLineAction(ZalmeZa.Commands.CommandLineAction action, bool recursive) => ExpandVariables(action, recursive);

    public string h_2(string input) => Transform(input);

    /// <summary>The path with the Visual Studio style macros ($(Name)) it holds expanded.</summary>
    public string ResolveVCMacros(string path) => Transform(path);

    /// <summary>The text with its variables expanded; excludedVariables are left as they are.</summary>
    public string ResolveVisualGDBMacros(string text, string[] excludedVariables)
    {
        if (text == null || excludedVariables == null || excludedVariables.Length == 0)
            return Transform(text);
        // The references to excluded variables are hidden behind placeholders while the rest is
        // expanded, then put back.
        var kept = new List<KeyValuePair<string, string>>();
        for (int i = 0; i < excludedVariables.Length; i++)
        {
            string reference = "$(" + excludedVariables[i] + ")", placeholder = "\u0001" + i + "\u0001";
            text = text.Replace(reference, placeholder);
            kept.Add(new KeyValuePair<string, string>(placeholder, reference));
        }
        text = Transform(text);
        foreach (var kv in kept)
            text = text?.Replace(kv.Key, kv.Value);
        return text;
    }

    /// <summary>The path written with the variables whose values it starts with.</summary>
    public string RelativizeToVisualGDBMacros(string path) => ToMacroPath(path);

    /// <summary>A copy of obj with the variables of its string fields expanded (see ExpandVariables).</summary>
    public T t<T>(T obj, bool recursive) => ExpandVariables(obj, recursive);

    /// <summary>A copy of the host settings with variables in the host and user names expanded.</summary>
    public ZalmeZa.Commands.RemoteHostSettings p(ZalmeZa.Commands.RemoteHostSettings host) => ExpandVariables(host);

    /// <summary>The path with its variables expanded (see Transform).</summary>
    public string TranslatePath(string path) => Transform(path);

    /// <summary>A path on the remote host with its variables expanded (see Transform).</summary>
    public string RemotePathToPath(string path) => Transform(path);

    /// <summary>A path on this machine with its variables expanded (see Transform).</summary>
    public string LocalPath(string path) => Transform(path);

    /// <summary>A file on this machine named with variables: the path with them expanded (see Transform).</summary>
    public string FindLocalFile(string path) => Transform(path);

    /// <summary>
    /// A path in the form gdb reports paths in: backslashes become forward slashes, so that a path
    /// of this computer and one that gdb printed compare (and join with a forward-slash root
    /// prefix) alike. Null stays null.
    /// </summary>
    public string ReverseTransformGDBOutput(string path) => path?.Replace('\\', '/');

    /// <summary>
    /// Takes the build and deployment hosts once they are final (variables expanded, aliases
    /// resolved): their names are what $(BuildHost) and $(DeployHost) give from then on. A host
    /// that is not valid leaves its variable as it was.
    /// </summary>
    public void SetHosts(ZalmeZa.Commands.RemoteHostSettings buildHost, ZalmeZa.Commands.RemoteHostSettings deployHost)
    {
        if (ZalmeZa.Commands.RemoteHostSettings.IsValid(buildHost))
            SetValue("BuildHost", buildHost.HostName);
        if (ZalmeZa.Commands.RemoteHostSettings.IsValid(deployHost))
            SetValue("DeployHost", deployHost.HostName);
    }

    /// <summary>The host settings with their variables expanded (see p).</summary>
    public ZalmeZa.Commands.RemoteHostSettings TranslateProfile(ZalmeZa.Commands.RemoteHostSettings host) => p(host);

    /// <summary>The host settings as this manager's context sees them (see p).</summary>
    public ZalmeZa.Commands.RemoteHostSettings cloneForRemoteHost(ZalmeZa.Commands.RemoteHostSettings host) => p(host);

    /// <summary>
    /// Returns a copy of obj whose public string fields and properties have their variables
    /// expanded; with recursive set, nested objects (other than strings) are copied and expanded
    /// the same way. A string is expanded directly; null stays null.
    /// </summary>
    public T ExpandVariables<T>(T obj, bool recursive = false)
    {
        return (T)ExpandObject(obj, recursive, 0);
    }

    /// <summary>
    /// A directory path with its variables expanded and its trailing separators removed (e.g.
    /// "$(BuildDir)/" gives the build directory without the slash); a root ("/", "C:\\") keeps
    /// its separator. Null stays null.
    /// </summary>
    public string NormalizeDir(string directory)
    {
        string expanded = Transform(directory);
        if (string.IsNullOrEmpty(expanded))
            return expanded;
        string trimmed = expanded.TrimEnd('/', '\\');
        if (trimmed.Length == 0)
            return expanded.Substring(0, 1);
        if (trimmed.Length == 2 && trimmed[1] == ':')
            return expanded.Substring(0, 3 <= expanded.Length ? 3 : expanded.Length);
        return trimmed;
    }

    /// <summary>
    /// A copy of the transfer action (a SourceTransferAction) with the variables of its
    /// directories, masks and host expanded, as the synchronization engine takes it.
    /// </summary>
    public T CreateTransferAction<T>(T action) where T : class => ExpandVariables(action, true);

    object ExpandObject(object obj, bool recursive, int depth)
    {
        if (obj == null)
            return null;
        if (obj is string s)
            return Transform(s);
        var type = obj.GetType();
        if (type.IsPrimitive || type.IsEnum || depth > 16)
            return obj;

        object copy = s_MemberwiseClone.Invoke(obj, null);
        foreach (var fld in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (fld.IsInitOnly)
                continue;
            object value = fld.GetValue(copy);
            if (value is string str)
                fld.SetValue(copy, Transform(str));
            else if (recursive && value != null && !fld.FieldType.IsValueType && !fld.FieldType.IsArray)
                fld.SetValue(copy, ExpandObject(value, true, depth + 1));
        }
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (prop.PropertyType == typeof(string) && prop.CanRead && prop.CanWrite && prop.GetIndexParameters().Length == 0)
                prop.SetValue(copy, Transform((string)prop.GetValue(copy)));
        }
        return copy;
    }

    static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
}
