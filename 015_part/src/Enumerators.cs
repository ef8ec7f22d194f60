/*
 * Exposes debug process lists through IEnumDebugProcesses2 using two near-identical nested
 * enumerators, one over LocalProcessAttachSession items and one over StartupProjectAttachSession
 * items. Each interface member is implemented explicitly and forwards to the inherited member of c
 * with the same name and arguments, returning its HRESULT unchanged.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using static VisualGDB.ComHelperBase;

internal class ProcessEnumerable : ComEnumeratorBase
{
    private class ProcessEnumerator : c<IDebugProcess2, LocalProcessAttachSession, IEnumDebugProcesses2>, IEnumDebugProcesses2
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
            // An out argument must match the base parameter type exactly, so the clone comes back
            // already typed as IEnumDebugProcesses2.
            return base.Clone(out ppEnum);
        }

        int IEnumDebugProcesses2.GetCount(out uint pcelt)
        {
            return base.GetCount(out pcelt);
        }
    }
}

internal class ProcessListEnumerable : ComEnumeratorBase
{
    private class ProcessListEnumerator : c<IDebugProcess2, StartupProjectAttachSession, IEnumDebugProcesses2>, IEnumDebugProcesses2
    {
        int IEnumDebugProcesses2.Next(uint celt, IDebugProcess2[] rgelt, ref uint pceltFetched)
        {
            // Unqualified calls reach the inherited members, because explicit implementations can
            // be called only through the interface.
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
