/// <summary>
/// Returns a payload reader for the given compression format.
/// </summary>
public interface IResolver
{
    IPayloadReader Resolve(StorageFormat.CompressionFormat format);
}
