/*
 * Pairs a path with text content and turns it into a FileEntry2 with UTF-8 bytes; null content
 * becomes empty.
 */
using System.Text;

public struct QueryFileSpec
{
    public string Path;
    public string Content;
    public FileEntry2 ToRequest()
    {
        return new FileEntry2(Path, Encoding.UTF8.GetBytes(Content ?? ""));
    }
}
