/// <summary>
/// Merges two multi-word integers, or two uint buffers of count words with a ref carry, mask,
/// scratch and shift; the pointer overload needs unsafe code and pinned memory.
/// </summary>
internal interface IBuildFlagsMerger {
    MultiWordInteger MergeFlags(MultiWordInteger left, MultiWordInteger right, out MultiWordInteger result, MergeOptions options);
    uint MergeBuffers(uint[] left, uint[] right, ref uint carry, uint[] output, uint[] scratch, uint count, uint[] mask, MergeOptions options, int shift);
    unsafe uint MergeBuffersUnsafe(uint* left, uint* right, ref uint carry, uint* output, uint* scratch, uint count, uint* mask, MergeOptions options, int shift);
}
