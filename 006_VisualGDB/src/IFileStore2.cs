/*
 * File store that opens files as streams and sets their modification times.
 */
using System;
using System.IO;

public interface IFileStore2
{
    void SetModified(string path, DateTime time);
    Stream OpenFile(string path);
}
