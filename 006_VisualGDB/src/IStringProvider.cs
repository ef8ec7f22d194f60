/*
 * IUnknown-based COM interface whose one method returns a version string marshaled as BStr.
 */
using System.Runtime.InteropServices;

[Guid("C0605A25-5FFA-406D-AADB-E4BB67FBED8E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IStringProvider
{
	[return: MarshalAs(UnmanagedType.BStr)]
	string GetVersion();
}
