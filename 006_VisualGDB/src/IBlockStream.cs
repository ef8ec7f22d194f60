/// <summary>
/// Disposable source that is read in blocks into a buffer at an offset.
/// </summary>
public interface IBlockStream : System.IDisposable {
    void ReadBlock(byte[] buffer, int offset, int count);
}
