using System;

/// <summary>
/// Disposable reader that returns a page as an IFileStream for each index.
/// </summary>
internal interface IPageReader : IDisposable
{
    IFileStream ReadPage(int index);
}
