using System;

/// <summary>Exception thrown when a file cannot be opened</summary>
public class FileOpenException : Exception
{
    /// <summary>File name</summary>
    public readonly string FilePath;

    /// <summary>Initialize an instance of the exception</summary>
    /// <param name="inner">Inner exception</param>
    /// <param name="filePath">File name</param>
    public FileOpenException(Exception inner, string filePath) : base("Failed to open '" + filePath + "'.", inner) { this.FilePath = filePath; }
}
