/*
 * Defines an exception type that carries only a message, passed straight to Exception.
 */
using System;

class SourceException : Exception
{
    public SourceException(string message) : base(message)
    {
    }
}
