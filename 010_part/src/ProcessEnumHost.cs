/// <summary>
/// Process-enumeration host whose nested enumerator serves IDebugProcess2 items from a
/// ProcessCollection through IEnumDebugProcesses2. The explicit interface members hold no logic of
/// their own: Next, Skip, Reset, Clone and GetCount each call the generic base's method of the same
/// name and return its HRESULT, so all enumeration state lives in the base.
/// </summary>
internal class ProcessEnumHost : ProcessEnumHostBase
{
	private class ProcessEnumerator : VisualGDB.ComHelperBase.f<Microsoft.VisualStudio.Debugger.Interop.IDebugProcess2, ProcessCollection, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2>, Microsoft.VisualStudio.Debugger.Interop.IEnumDebugProcesses2
	{
		public ProcessEnumerator()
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
