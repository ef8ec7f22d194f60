namespace VisualGDB.LinuxKernel
{
	/// <summary>
	/// The IntelliSense index of a kernel source tree.
	/// </summary>
	public class JalsaVioIndex
	{
		/// <summary>
		/// What a scan of the kernel sources found for IntelliSense; kept with the kernel release
		/// while it is loaded and not saved with it.
		/// </summary>
		public class ScanResult
		{
		}
	}
}
