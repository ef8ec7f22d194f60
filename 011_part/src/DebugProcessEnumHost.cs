/*
 * Exposes a nested enumerator that implements IEnumDebugProcesses2 by forwarding each of its five
 * interface methods to the same-named method of its generic base, passing arguments and return
 * codes through unchanged.
 */
using Microsoft.VisualStudio.Debugger.Interop;

internal class DebugProcessEnumHost : ComEnumBase
{
	/// <summary>
	/// The interface methods are explicit implementations, so callers reach them only through an
	/// IEnumDebugProcesses2 reference.
	/// </summary>
	class DebugProcessEnumerator : VisualGDB.ComHelperBase.d<IDebugProcess2, PidAttachProgram, IEnumDebugProcesses2>, IEnumDebugProcesses2
	{
		int IEnumDebugProcesses2.Next(uint celt, IDebugProcess2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}

		int IEnumDebugProcesses2.Skip(uint celt)
		{
			return base.Skip(celt);
		}

		int IEnumDebugProcesses2.Reset()
		{
			return base.Reset();
		}

		int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}

		int IEnumDebugProcesses2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}
}
