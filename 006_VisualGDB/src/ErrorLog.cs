using System;
using System.Collections.Generic;

/// <summary>Provides an interface for collecting warning and error messages.</summary>
public class ErrorLog
{
    /// <summary>Specifies a specific error or a warning.</summary>
    public struct ErrorEntry
    {
        /// <summary>The file position of the error or a warning.</summary>
        public SourceSpan Location;
        string _Text;

        /// <summary>Warning or error message that describes the error.</summary>
        public string Text { [MethodTag] get => _Text; set => _Text = value; }

        /// <summary>Line number (one-based) from which the error or the warning originated.</summary>
        public int OneBasedLine { get => Location.Line + 1; }

        public override string ToString() { return Text; }
        /// <summary>
        /// Labels every entry as an error, even warnings.
        /// </summary>
        public string FormatMessage() { return string.Format("{0} ({1}): Error: {2}", Location.FileName, (Location.Line + 1), Text); }
    }

    /// <summary>Adds a new warning or an error.</summary>
    /// <param name="pos">The file position from which the error or a warning arose.</param>
    /// <param name="text">The warning or error text.</param>
    public void AddError(SourceSpan pos, string text)
    {
        errors.Add(new ErrorEntry { Location = pos, Text = text });
        // Caps the log at 1000 entries: the 1001st addition is stored and then throws, aborting
        // the evaluation that reported it.
        if (errors.Count > 1000)
            throw new Exception("Too many errors");
    }

    List<ErrorEntry> errors = new List<ErrorEntry>();

    /// <summary>Returns all warnings or errors encountered to far.</summary>
    public ErrorEntry[] Errors { get => errors.ToArray(); }

    /// <summary>Clears the list of reported warnings or errors.</summary>
    public void Clear()
    {
        errors.Clear();
    }
}
