/*
 * Writes text at a log level and opens scopes returned as disposable objects.
 */
using System;

public interface IProjectWriter
{
    void Write(LogLevel2 level, string text);
    IDisposable BeginScope();
}
