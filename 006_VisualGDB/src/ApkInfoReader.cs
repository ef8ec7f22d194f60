/*
 * Runs the AAPT tool twice against an APK and turns its text output into data. The first run lists
 * the archive's entries and groups the files under lib/<abi>/ by ABI. The second run dumps the
 * compiled AndroidManifest.xml as an indented tree, and that tree is rebuilt into an XmlDocument.
 * The constructor calls FillAbiInfo and then FillPackageMetadata, and any AAPT failure or
 * unexpected output throws. The manifest parser walks the dump lines with one shared index and
 * recurses on indentation depth. TryParseManifestLine reduces each line to a depth, a kind letter,
 * a name and an optional string or typed numeric value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Globalization;

class ApkInfoReader
{
    /// <summary>
    /// Keyed by ABI directory name. An entry exists for every ABI that has at least one file under
    /// lib/&lt;abi&gt;/, even if none of those files is a .so or gdbserver.
    /// </summary>
    public Dictionary<string, NativeLibraryInfo> NativeLibraries = new Dictionary<string, NativeLibraryInfo>();
    /// <summary>
    /// Captures the leading spaces (the depth), one uppercase kind letter and the rest of the line;
    /// e.g. "  E: manifest (line=2)" gives depth 2, kind 'E' and rest "manifest (line=2)".
    /// </summary>
    Regex manifestLineRegex = new Regex(@"^( +)([A-Z]): (.*)$");
    /// <summary>
    /// Matches typed values written as "(type 0x..)0x..", capturing the type and the value as hex
    /// digits.
    /// </summary>
    Regex resValueRegex = new Regex(@"\(type 0x([0-9a-f]+)\)0x([0-9a-f]+)");
    public XmlDocument Manifest;

    public ApkInfoReader(string applicationPath, string aaptPath)
    {
        if (!File.Exists(aaptPath))
            throw new Exception("Cannot execute AAPT: no such file");

        FillAbiInfo(applicationPath, aaptPath);
        FillPackageMetadata(applicationPath, aaptPath);
    }

    public class NativeLibraryInfo
    {
        public string Abi;
        public List<string> SharedLibraries = new List<string>();
        public string GdbServerName;
    }

    void FillAbiInfo(string apkPath, string aaptPath)
    {
        ProcessRunner aapt = new ProcessRunner(aaptPath, string.Format("l \"{0}\"", apkPath), null, null, null, false);
        var output = aapt.GetResult(false, false);
        if (output == null)
            throw new Exception("Failed to dump APK contents with AAPT");

        if (aapt.ExitCode != 0)
            throw new Exception("Failed to dump APK contents with AAPT: " + string.Join("\n", output.ToArray()));

        string specificName = HostHelpers.AppServices.AppSettings.Android.Tweaking.AlternateGDBServerName;
        foreach (string line in output)
            if (line.StartsWith("lib/"))
            {
                // The search starts at index 5, past "lib/" and the first character of the ABI, so
                // the slash it finds ends the ABI name; entries with no further slash are skipped.
                int slashIndex = line.IndexOf('/', 5);
                if (slashIndex != -1)
                {
                    // E.g. "lib/x86/libfoo.so" gives slashIndex 7, abi "x86" and name "libfoo.so".
                    string abi = line.Substring(4, slashIndex - 4).Trim(new char[] { '/' });
                    string name = line.Substring(slashIndex + 1);

                    NativeLibraryInfo info;
                    if (!NativeLibraries.TryGetValue(abi, out info))
                    {
                        info = new NativeLibraryInfo() { Abi = abi };
                        NativeLibraries[abi] = info;
                    }

                    // Either the literal "gdbserver" or the configured alternate name is recorded
                    // as the gdbserver; any other file that is not a .so is ignored.
                    if (name == "gdbserver" || (!string.IsNullOrEmpty(specificName) && name == specificName))
                        info.GdbServerName = name;
                    else if (name.EndsWith(".so"))
                        info.SharedLibraries.Add(name);
                }
            }
    }

    void FillPackageMetadata(string apkPath, string aaptPath)
    {
        ProcessRunner aapt = new ProcessRunner(aaptPath, string.Format("d xmltree \"{0}\" AndroidManifest.xml", apkPath), null, null, null, false);
        var output = aapt.GetResult(false, false);
        if (output == null)
            throw new Exception("Failed to dump APK contents with AAPT");

        if (aapt.ExitCode != 0)
            throw new Exception("Failed to dump APK contents with AAPT: " + string.Join("\n", output.ToArray()));

        // Stops at the first line starting with "N: ", then steps one past it. If there is no such
        // line, index ends at Count+1 and the check below throws.
        int index = 0;
        for (index = 0; index < output.Count; index++)
            if (output[index].StartsWith("N: "))
                break;
        index++;
        if (index >= output.Count)
            throw new Exception("Failed to parse AndroidManifest.xml - unexpected output");

        ManifestLine line = new ManifestLine();
        if (!TryParseManifestLine(output[index], ref line))
            throw new Exception("Unrecognizable manifest dump line :" + output[index]);

        if (line.Kind != 'E')
            throw new Exception("Expected 'E', found " + output[index]);

        Manifest = new XmlDocument();
        XmlElement root = Manifest.CreateElement(line.Name);
        Manifest.AppendChild(root);

        // The root's depth becomes the level, so every following line that is indented deeper than
        // the root belongs to it.
        ReadManifestElement(root, output, ref index, ref line, line.Depth);
    }

    /// <summary>
    /// Consumes the lines after index that belong to el: 'A' lines become attributes, 'E' lines
    /// recurse, and other kinds or unparsable lines are skipped. On return, index points at the
    /// last consumed line, so the caller's loop increment lands on the next sibling. line is
    /// scratch storage shared across the recursion.
    /// </summary>
    private void ReadManifestElement(XmlElement el, List<string> output, ref int index, ref ManifestLine line, int level)
    {
        for (++index; index < output.Count; index++)
            if (TryParseManifestLine(output[index], ref line))
            {
                if (line.Depth <= level)
                {
                    // This line is at or above el's depth, so it belongs to an ancestor; stepping
                    // back lets the caller's loop read it again.
                    index--;    //We overshot
                    return;
                }

                if (line.Kind == 'A')
                {
                    var attr = el.OwnerDocument.CreateAttribute(line.Name);
                    // Attributes without a parsed value (neither quoted nor a typed value) are
                    // dropped.
                    if (line.Value != null)
                    {
                        // Type 0x12 is written as "false" for 0 and "true" otherwise; other typed
                        // values become decimal text, e.g. value 0x1e becomes "30".
                        if (line.DataType == 0x12 && line.Value is uint)
                            attr.Value = (uint)line.Value == 0 ? "false" : "true";
                        else 
                            attr.Value = line.Value.ToString();
                        el.Attributes.Append(attr);
                    }
                }
                else if (line.Kind == 'E')
                {
                    var sub = el.OwnerDocument.CreateElement(line.Name);
                    ReadManifestElement(sub, output, ref index, ref line, line.Depth);
                    el.AppendChild(sub);
                }
            }
    }

    /// <summary>
    /// Returns false, leaving info untouched, when the line does not match. Otherwise the name is
    /// the text before '=', cut at the first space or '('. E.g. `A: package="com.x"` gives name
    /// "package" and value "com.x".
    /// </summary>
    private bool TryParseManifestLine(string line, ref ManifestLine info)
    {
        Match m = manifestLineRegex.Match(line);
        if (!m.Success)
            return false;

        info.Depth = m.Groups[1].Length;
        info.Kind = m.Groups[2].ToString()[0];
        string g3 = m.Groups[3].ToString();

        string value = null;
        int assignIndex = g3.IndexOf('=');
        if (assignIndex != -1)
        {
            value = g3.Substring(assignIndex + 1);
            g3 = g3.Substring(0, assignIndex);
        }

        int parenIndex = g3.IndexOfAny(new char[] { ' ', '(' });
        if (parenIndex != -1)
            g3 = g3.Substring(0, parenIndex);

        info.Name = g3;

        info.DataType = 0;
        info.Value = null;

        if (value != null)
        {
            // A quoted value runs to the next quote and is unescaped; a malformed escape leaves
            // Value null.
            if (value[0] == '"')
            {
                parenIndex = value.IndexOf('"', 1);
                if (parenIndex != -1)
                    try
                    {
                        info.Value = Regex.Unescape(value.Substring(1, parenIndex - 1));
                    }
                    catch { }
            }
            else if ((m = resValueRegex.Match(value)).Success)
            {
                // A hex parse failure leaves 0 without any error.
                uint.TryParse(m.Groups[1].ToString(), NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out info.DataType);
                uint num;
                uint.TryParse(m.Groups[2].ToString(), NumberStyles.AllowHexSpecifier, CultureInfo.CurrentCulture, out num);
                info.Value = num;
            }
        }

        return true;
    }

    struct ManifestLine
    {
        public int Depth;
        public char Kind;
        public string Name;
        public uint DataType;
        public object Value;
    }
}
