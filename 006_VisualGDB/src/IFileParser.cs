/*
 * Parser that reads a stream into an encoder for its declared schema.
 */
using System.IO;

public interface IFileParser
{
    StorageFormat.CompressionFormat Schema
    {
        get;
    }

    ICompressionEncoder Parse(Stream stream);
}
