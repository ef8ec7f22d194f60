/*
 * Reads and edits Android NDK make files line by line with regular expressions. CountSourceLines
 * and AddSourceMarker look for LOCAL_SRC_FILES := lines, while ReadAppAbi and WriteAppAbi get or
 * set the value of the first APP_ABI line. Each method swallows I/O errors and reports them as 0,
 * false, null or no change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

internal class AbiAndSourceFileHelper
{
    /// <summary>
    /// Matches only when the name starts at column 0 and is followed by :=, so a plain = or an
    /// indented line does not count.
    /// </summary>
    private static Regex SourceFilesRegex = new Regex("^LOCAL_SRC_FILES[ \t]*:=");

    public static int CountSourceLines(string path)
    {
        int result;
        try
        {
            int num = 0;
            string[] lines = File.ReadAllLines(path);
            foreach (string input in lines)
            {
                Match match = SourceFilesRegex.Match(input);
                if (match.Success)
                {
                    num++;
                }
            }
            result = num;
        }
        catch
        {
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Inserts the auto-update marker above the first matching line and rewrites the whole file. If
    /// no line matches it returns false without writing. The marker is the text
    /// AndroidMakeFileUpdater looks for on the line directly above LOCAL_SRC_FILES.
    /// </summary>
    public static bool AddSourceMarker(string path)
    {
        bool result;
        try
        {
            List<string> list = new List<string>(File.ReadAllLines(path));
            for (int i = 0; i < list.Count; i++)
            {
                string input = list[i];
                Match match = SourceFilesRegex.Match(input);
                if (match.Success)
                {
                    list.Insert(i, "#VisualGDBAndroid: AutoUpdateSourcesInNextLine");
                    File.WriteAllLines(path, list.ToArray());
                    result = true;
                    return result;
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

    /// <summary>
    /// At least one blank must separate APP_ABI from the operator, so "APP_ABI:=x86" is not
    /// recognised. Group 2 is everything after the operator, so "APP_ABI := armeabi-v7a x86" reads
    /// as "armeabi-v7a x86".
    /// </summary>
    private static Regex AppAbiRegex = new Regex("^[ \t]*APP_ABI[ \t]+(=|:=)(.*)$");

    public static string ReadAppAbi(string path)
    {
        string result;
        try
        {
            if (!File.Exists(path))
            {
                result = null;
            }
            else
            {
                string[] lines = File.ReadAllLines(path);
                foreach (string input in lines)
                {
                    Match match = AppAbiRegex.Match(input);
                    if (match.Success)
                    {
                        result = match.Groups[2].Value.Trim();
                        return result;
                    }
                }
                result = null;
            }
        }
        catch
        {
            result = null;
        }
        return result;
    }

    internal static void WriteAppAbi(string path, string abi)
    {
        try
        {
            bool flag = !File.Exists(path);
            if (!flag)
            {
                bool flag2 = false;
                List<string> list = new List<string>(File.ReadAllLines(path));
                for (int i = 0; i < list.Count; i++)
                {
                    Match match = AppAbiRegex.Match(list[i]);
                    if (match.Success)
                    {
                        // Keeps the text up to the operator and replaces group 2 with a space and
                        // the new value, so "APP_ABI = all" with abi x86 becomes "APP_ABI = x86".
                        // A missing file is left alone, and with no APP_ABI line a new one is
                        // appended only for a non-empty abi.
                        list[i] = list[i].Substring(0, match.Groups[2].Index) + " " + abi + list[i].Substring(match.Groups[2].Index + match.Groups[2].Length);
                        flag2 = true;
                        break;
                    }
                }
                if (!flag2 && !string.IsNullOrEmpty(abi))
                {
                    list.Add("APP_ABI := " + abi);
                }
                File.WriteAllLines(path, list.ToArray());
            }
        }
        catch
        {
        }
    }
}
