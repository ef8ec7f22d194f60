/*
 * Reads and rewrites the target=android-N line of an Android project file, returning 0 or false
 * when the file cannot be read or has no such line.
 */
using System.IO;
using System.Text.RegularExpressions;

internal class ProjectTargetFile
{
    /// <summary>
    /// The digits may be empty: "target=android-" matches, int.Parse then throws, and ReadTargetSdk
    /// returns 0.
    /// </summary>
    private static Regex TargetRegex = new Regex("^target[ \t]*=[ \t]*android-([0-9]*)$");

    public static int ReadTargetSdk(string path)
    {
        int result;
        try
        {
            string[] lines = File.ReadAllLines(path);
            foreach (string input in lines)
            {
                Match match = ProjectTargetFile.TargetRegex.Match(input);
                if (match.Success)
                {
                    return int.Parse(match.Groups[1].ToString());
                }
            }
            result = 0;
        }
        catch
        {
            result = 0;
        }
        return result;
    }

    public static bool WriteTargetSdk(string path, int sdkVersion)
    {
        bool result;
        try
        {
            string[] array = File.ReadAllLines(path);
            for (int i = 0; i < array.Length; i++)
            {
                Match match = ProjectTargetFile.TargetRegex.Match(array[i]);
                if (match.Success)
                {
                    // The first matching line is replaced in normalised form, so "target =
                    // android-19" with 21 becomes "target=android-21"; any later matching lines
                    // stay as they are.
                    array[i] = string.Format("target=android-{0}", sdkVersion);
                    File.WriteAllLines(path, array);
                    return true;
                }
            }
            result = false;
        }
        catch
        {
            result = false;
        }
        return result;
    }
}
