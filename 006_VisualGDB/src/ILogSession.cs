/*
 * A disposable log session that holds its entries as a list of strings, has a file path, and takes
 * appended text.
 */
using System;
using System.Collections.Generic;

public interface ILogSession : IDisposable
{
    int Count
    {
        get;
    }
    bool TryWrite(int index);
    List<string> Entries
    {
        get;
    }
    string FilePath
    {
        get;
    }
    void Append(string text);
}
