/*
 * Enumerator of attachable processes for the local GDB port. It reuses the generic
 * ComHelperBase.Enumerator over AttachDebugProgram items. Each IEnumDebugProcesses2 method is
 * implemented explicitly and forwards unchanged to the base member with the same name, so the
 * enumeration logic stays in the generic enumerator.
 */
using System.Linq;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

internal partial class LocalGdbPort : CustomDebugPort
{
    private class ProcessEnumerator : ComHelperBase.Enumerator<IDebugProcess2, AttachDebugProgram, IEnumDebugProcesses2>, IEnumDebugProcesses2
    {
        public ProcessEnumerator()
        {
        }

        /// <summary>
        /// Explicit implementation, so these methods show up only through the COM interface and the
        /// base members do the work.
        /// </summary>
        int IEnumDebugProcesses2.Next(uint celt, IDebugProcess2[] rgelt, ref uint pceltFetched)
        {
            return Next(celt, rgelt, ref pceltFetched);
        }

        int IEnumDebugProcesses2.Skip(uint celt)
        {
            return Skip(celt);
        }

        int IEnumDebugProcesses2.Reset()
        {
            return Reset();
        }

        int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 ppEnum)
        {
            return Clone(out ppEnum);
        }

        int IEnumDebugProcesses2.GetCount(out uint pcelt)
        {
            return GetCount(out pcelt);
        }
    }
}
