/// <summary>
/// Process-enumeration host whose nested enumerator exposes IDebugProcess2 items, drawn from a
/// ProcessEnumSource, through the COM IEnumDebugProcesses2 interface. Each interface method is
/// implemented explicitly and forwards to the same-named method of the generic base. Paging,
/// skipping, resetting, cloning and counting therefore behave as the base defines, and their
/// HRESULTs pass through unchanged.
/// </summary>
internal class ProcessCollectionHost : ProcessEnumHostBase
{
	private class ProcessCollectionEnumerator : VisualGDB.ComHelperBase.f<Microsoft.VisualStudio.Debugger.Interop.IDebugProcess2, ProcessEnumSource, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2>, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2
	{
		public ProcessCollectionEnumerator()
		{
		}

		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.Next(uint numObjects, Microsoft.VisualStudio.Debugger.Interop.IDebugProcess2[] objectsReceived, ref uint numFetched)
		{
			return Next(numObjects, objectsReceived, ref numFetched);
		}

		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.Skip(uint count)
		{
			return Skip(count);
		}

		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.Reset()
		{
			return Reset();
		}

		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.Clone(out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2 ppEnum)
		{
			return Clone(out ppEnum);
		}

		int Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2.GetCount(out uint Count)
		{
			return GetCount(out Count);
		}
	}
}
