/*
 * Names a data file by path parts relative to the Rules folder next to the program's assembly.
 * FullPath resolves the path on every access. ReadText and ValidateExists throw when the file is
 * absent.
 */
using System;
using System.IO;
using System.Linq;

public class RelativeFile
{
    public string RelativePath;
    public RelativeFile(params string[] parts) { this.RelativePath = string.Join("\\", parts); }
    public override string ToString()
    {
        return RelativePath;
    }
    public string FullPath
    {
        get
        {
            return HostHelpers.GetAssemblyRelativePath(@"Rules\" + RelativePath);
        }
    }
    public string ReadText()
    {
        if (!File.Exists(FullPath))
            throw new IOException(FullPath + " does not exist");
        return File.ReadAllText(FullPath);
    }

    public virtual void ValidateExists()
    {
        if (!File.Exists(FullPath))
            throw new Exception("Missing " + FullPath);
    }
}
