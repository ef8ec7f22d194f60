/*
 * Match strength, ordered by value as None, Weak, Strong.
 */
namespace VisualGDB.LinuxKernel.SymbolInstallers
{
	public enum PackageMatchLevel
	{
		None, Weak, Strong
	}
}
