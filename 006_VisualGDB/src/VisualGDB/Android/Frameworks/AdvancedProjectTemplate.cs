/*
 * Describes a sample project template that can be loaded from XML: a name, a project root and a
 * list of setup steps run against a new project. Each step type overrides Execute, which receives
 * the project directory and the template directory and resolves its own relative paths against
 * them. The XmlInclude attributes let the serializer read the concrete step types in place of the
 * abstract base.
 */
using System.Xml.Serialization;
using System.IO;
using System.Text.RegularExpressions;

namespace VisualGDB.Android.Frameworks
{
    public class AdvancedProjectTemplate
    {
        public string Name;
        public string ProjectRoot;
        public SetupAction[] AdditionalSetupActions;
        public string[] NonPortableFiles;

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Abstract base for a setup step. A new step subclass needs its own XmlInclude here to be
        /// read from XML.
        /// </summary>
        [XmlInclude(typeof(SetupAction.CopyFile))] [XmlInclude(typeof(SetupAction.CopyDirectory))]
        [XmlInclude(typeof(SetupAction.DeleteFile))] [XmlInclude(typeof(SetupAction.FindAndReplace))]
        public abstract class SetupAction
        {
            public abstract void Execute(string projectDirectory, string templateDirectory);
            
            public class CopyFile : SetupAction
            {
                public string SourcePath;
                public string TargetPath;
                public override void Execute(string projectDirectory, string templateDirectory)
                {
                    string destFile = Path.Combine(projectDirectory, TargetPath);
                    // Creates any missing parent folders of the target first. File.Copy without
                    // the overwrite flag throws if the target already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                    File.Copy(Path.Combine(templateDirectory, SourcePath), destFile);
                }
            }

            public class CopyDirectory : SetupAction
            {
                public string SourcePath;
                public string TargetPath;
                public override void Execute(string projectDirectory, string templateDirectory)
                {
                    string destPath = Path.Combine(projectDirectory, TargetPath);
                    Directory.CreateDirectory(destPath);
                    // The target folder is created first, then the template folder's content is
                    // copied into it.
                    FileHelper.CopyDirectory(Path.Combine(templateDirectory, SourcePath), destPath, null);
                }
            }

            public class DeleteFile : SetupAction
            {
                public string Path;
                public override void Execute(string projectDirectory, string templateDirectory)
                {
                    string fname = System.IO.Path.Combine(projectDirectory, Path);
                    // A missing file is not an error, so the step also works on projects that lack
                    // the file.
                    if (File.Exists(fname))
                        File.Delete(fname);
                }
            }

            public class FindAndReplace : SetupAction
            {
                public string Path;
                public string Find;
                public string Replace;
                public override void Execute(string projectDirectory, string templateDirectory)
                {
                    string file = System.IO.Path.Combine(projectDirectory, Path);
                    string[] lines = File.ReadAllLines(file);
                    bool modified = false;
                    // Find is a regular expression, but Replace is inserted literally, so group
                    // references such as $1 are not expanded.
                    Regex rx = new Regex(Find);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        MatchCollection matches = rx.Matches(lines[i]);
                        if (matches.Count > 0)
                        {
                            // Matches are replaced from last to first so earlier indices stay
                            // valid after the line length changes. For example, Find "a" and
                            // Replace "xy" on "aba" first give "abxy", then "xybxy".
                            for (int j = matches.Count - 1; j >= 0; j--)
                            {
                                lines[i] = lines[i].Substring(0, matches[j].Groups[0].Index) + Replace +
                                    lines[i].Substring(matches[j].Groups[0].Length + matches[j].Groups[0].Index);
                            }
                            modified = true;
                        }
                    }
                    // The file is written back only when at least one line matched.
                    if (modified)
                        File.WriteAllLines(file, lines);
                }
            }
        }
    }
}
