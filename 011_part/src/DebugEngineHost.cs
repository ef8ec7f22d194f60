/*
 * Provides a nested process enumerator that satisfies IEnumDebugProcesses2. Each explicitly
 * implemented interface method (Next, Skip, Reset, Clone, GetCount) forwards to the same-named
 * method of the generic enumerator base class.
 */
using Microsoft.VisualStudio.Debugger.Interop;

class DebugEngineHost : ComEnumBase
{
	private class ProcessEnumerator : VisualGDB.ComHelperBase.Enumerator<IDebugProcess2, ProcessAttachProgram, IEnumDebugProcesses2>, IEnumDebugProcesses2
	{
		public ProcessEnumerator()
		{
		}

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
