/*
 * Exception that carries the embedded-kernel release selection Result and always uses a fixed
 * message asking the user to retry.
 */
using System;

class EmbeddedKernelUpdatedException : Exception
{
	public readonly VisualGDB.LinuxKernel.GUI.LinuxKernel.EmbeddedKernelReleaseSelectionWindow.Result Result;

	public EmbeddedKernelUpdatedException(VisualGDB.LinuxKernel.GUI.LinuxKernel.EmbeddedKernelReleaseSelectionWindow.Result result)
		: base("Embedded kernel updated. Please retry.")
	{
		Result = result;
	}
}
