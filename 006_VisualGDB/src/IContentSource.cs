/*
 * Disposable named content that can be opened as a stream, read as text, saved through a
 * formatter, or closed.
 */
using System;
using System.IO;

public interface IContentSource : IDisposable
{
    string Name { get; }
    void Save(IStringFormatter formatter);
    void Close();
    Stream Open();
    string ReadText(bool refresh);
}
