/*
 * Copies project template files into place, expanding variables in text files and splicing a test
 * platform's include and initialization lines into them. ProcessFile runs first for each file: it
 * records the written text in Files and sets InsertedToolchainTests when a template carries a
 * marker. InjectIntoMainFile then acts only if no marker was seen, editing the file that appears
 * to contain main().
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using BSPEngine;
using VisualGDB.TestEngine;

internal class TemplateProcessor
{
    protected void ProcessFile(string sourceFile, string targetFile, Dictionary<string, string> variables, Dictionary<string, string> extraVariables)
    {
        string ext = Path.GetExtension(sourceFile).ToLower();
        // .jar files are copied byte for byte: no variable expansion, and no entry in Files. The
        // extension test ignores case.
        if (ext == ".jar")
        {
            File.Copy(sourceFile, targetFile, true);
            return;
        }

        string ret = File.ReadAllText(sourceFile);

        ret = VariableHelper.ExpandVariables(ret, variables, extraVariables);

        if(Platform != null && ret.Contains("$$"))
        {
            List<string> result = ret.Split(new[] { '\n' }).ToList();
            var substitutes = new[]
            {
                new TemplateReplacement { Marker = "$$UNITTEST:INCLUDES$$", Lines = Platform.IncludeLines },
                new TemplateReplacement { Marker = "$$UNITTEST:INIT$$", Lines = Platform.InitializationLines },
            };

            for (int i = 0; i < result.Count; i++)
            {
                // Lines are split on '\n', stripped of '\r' and later rejoined with CRLF. A marker
                // line is replaced by one copy per platform line, with the marker substituted: "
                // $$UNITTEST:INCLUDES$$" with two include lines becomes two lines, each keeping
                // the two-space indent.
                string line = result[i].TrimEnd('\r');

                var kv = substitutes.FirstOrDefault(s => line.Contains(s.Marker));
                if (kv.Marker != null)
                {
                    InsertedToolchainTests = true;
                    result.RemoveAt(i);

                    int j = 0;
                    foreach (string subline in kv.Lines ?? new string[0])
                        result.Insert(i + j++, line.Replace(kv.Marker, subline));
                }
                else
                {
                    result[i] = line;
                }
            }
           
            ret = string.Join("\r\n", result.ToArray());
        }


        // Recorded so InjectIntoMainFile can search the expanded text for main.
        Files[targetFile] = ret;
        File.WriteAllText(targetFile, ret);
    }

    /// <summary>
    /// Inserts the test framework include and initialization lines into the main source file
    /// </summary>
    public void InjectIntoMainFile()
    {
        if (Platform == null || Files.Count == 0 || InsertedToolchainTests)
            return;

        Regex mainRegex = new Regex(@"main[ \t]*\(");
        Regex includeRegex = new Regex(@"^[ \t]*#[ \t]*include");
        var mainFile = Files.FirstOrDefault(kv => mainRegex.IsMatch(kv.Value));
        if (mainFile.Key == null)
            mainFile = Files.First();

        List<string> lines = File.ReadAllLines(mainFile.Key).ToList();
        if (Platform.IncludeLines != null)
        {
            // Includes go before the first non-blank line that is not an #include: for "#include
            // <x.h>", "", "int main()" that is index 2. If every line is blank or an include,
            // FirstOrDefault yields 0 and the includes go at the top.
            int lineNumber = Enumerable.Range(0, lines.Count).FirstOrDefault(l => !string.IsNullOrEmpty(lines[l]?.Trim()) && !includeRegex.IsMatch(lines[l]));
            int j = 0;
            foreach (string subline in Platform.IncludeLines)
                lines.Insert(lineNumber + j++, subline);
        }

        if (Platform.InitializationLines != null)
        {
            // Initialization lines are appended inside a comment after an #error, so the build
            // fails until they are moved into main() by hand.
            lines.Add("");
            lines.Add("#error Please initialize the test framework as shown below");
            lines.Add("/* Insert the following lines after the system initialization in your main() function:");
            lines.Add("--------------------------------------------------------------------------------------");
            lines.AddRange(Platform.InitializationLines);
            lines.Add("--------------------------------------------------------------------------------------");
            lines.Add("*/");
        }

        File.WriteAllLines(mainFile.Key, lines.ToArray());
    }

    bool InsertedToolchainTests;

    Dictionary<string, string> Files = new Dictionary<string, string>();
    public TestFrameworkDefinition.TestPlatform Platform;

    struct TemplateReplacement
    {
        public string Marker;
        public string[] Lines;
    }
}
