/// <summary>
/// What a pack file tells about itself without opening its sections: the name it was created
/// with (the kernel release of a kernel pack, "trace" for a trace file).
/// </summary>
public interface IPackMetadata
{
	string Name { get; }
}
