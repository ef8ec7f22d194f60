// Stand-in for a constant table of the vendor's licence code that the source keeps hidden; its
// contents are not decoded here. It holds zeros, so the derived key mask matches no real key and
// every registration key is refused.

public static class MaskTable
{
	public static readonly byte[] a = new byte[16];
}
