using System;

/// <summary>
/// Raised when the package catalog cannot be downloaded.
/// </summary>
public class CatalogFetchException : Exception
{
    public CatalogFetchException(string message, Exception innerException = null)
        : base(message, innerException)
    {
    }
}
