using System;

/// <summary>
/// An exception whose details text adds to its message what the user needs to act on it.
/// </summary>
public class ExtendedException : Exception
{
    public readonly string Details;

    public ExtendedException(string message, string details, Exception innerException = null)
        : base(message, innerException)
    {
        Details = details;
    }

    public string GetDetails()
    {
        return string.IsNullOrEmpty(Details) ? ToString() : Message + "\r\n\r\n" + Details;
    }
}
