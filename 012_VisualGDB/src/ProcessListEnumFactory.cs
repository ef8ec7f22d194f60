/*
 * Process enumerator for ProcessListEnumFactory. It wraps the generic ComHelperBase.Enumerator
 * over AttachLaunchSession items. Each IEnumDebugProcesses2 method is implemented explicitly and
 * passes its arguments straight to the matching base member, which holds all state and logic.
 */
using System.Linq;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

internal partial class ProcessListEnumFactory : CustomDebugPort
{
    private class ProcessListEnumerator : ComHelperBase.Enumerator<IDebugProcess2, AttachLaunchSession, IEnumDebugProcesses2>, IEnumDebugProcesses2
    {
        public ProcessListEnumerator()
        {
        }

        /// <summary>
        /// Explicit implementations keep the interface surface separate; every call here returns
        /// the base result unchanged.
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
