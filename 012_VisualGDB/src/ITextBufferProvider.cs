/// <summary>
/// A project that can hand out the text buffers of its files.
/// </summary>
public interface ITextBufferProvider
{
}
