using System;
using System.Collections.Generic;


/// <summary>
/// GDB session is not ready exception
/// </summary>
public class GdbNotReadyException : Exception
{
    public GdbNotReadyException()
        : base("GDB session is not ready")
    {
    }
}

/// <summary>
/// Thread id struct.
/// </summary>
public struct ThreadId
{
    /// <summary>
    /// Thread id value.
    /// </summary>
    internal Int32 Id;

    /// <summary>
    /// Constructor from integer value.
    /// </summary>
    internal static ThreadId FromId(Int32 value)
    {
        return new ThreadId() { Id = value };
    }
}

/// <summary>
/// MI reply encapsulation class.
/// </summary>
public class MiResponse
{
    /// <summary>
    /// GDB/MI reply message.
    /// </summary>
    public string RawOutput;

    /// <summary>
    /// Only a reply starting with "^done" counts as success; other result classes such as
    /// "^running" report false, and so does a missing reply.
    /// </summary>
    public bool Succeeded => this.RawOutput != null && this.RawOutput.StartsWith("^done");

    /// <summary>
    /// Output lines.
    /// </summary>
    public List<string> OutputLines = new List<string>();

    /// <summary>
    /// Error lines.
    /// </summary>
    public List<string> ErrorLines = new List<string>();
}
