/*
 * Declares two process hosts, each with a private enumerator that presents an array of processes
 * as IEnumDebugProcesses2. Both enumerators take their behaviour from EnumUsingArray and differ
 * only in the element type they hold, K_DebugProcess or K_ListedProcess. Each interface member is
 * implemented explicitly and passes its arguments unchanged to the base-class method of the same
 * name.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using static VisualGDB.ComHelperBase;

internal class ProcessEnumeratorHost : K_ProcessHostBase
{
    /// <summary>
    /// Implements an IEnumDebugProcesses2 that uses an array as its container.
    /// </summary>
    private class ProcessEnumerator : EnumUsingArray<IDebugProcess2, K_DebugProcess, IEnumDebugProcesses2>, IEnumDebugProcesses2
    {
        /// <summary>
        /// Explicit implementation keeps these members out of the class's public members; each
        /// result code and out value comes straight from the base method.
        /// </summary>
        int IEnumDebugProcesses2.Next(uint arraySize, IDebugProcess2[] returnArray, ref uint numReturned) { return Next( arraySize, returnArray, ref numReturned ); }
        int IEnumDebugProcesses2.Skip(uint amount) { return this.Skip( amount ); }
        int IEnumDebugProcesses2.Reset() { return this.Reset(); }
        int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 enumerator) { return this.Clone( out enumerator ); }
        int IEnumDebugProcesses2.GetCount(out uint processCount) { return this.GetCount( out processCount ); }
    } /* class ProcessEnumerator */
} /* class ProcessEnumeratorHost */

internal class ProcessListHost : K_ProcessHostBase
{
    /// <summary>
    /// Implements an IEnumDebugProcesses2 that uses an array as its container.
    /// </summary>
    private class ProcessListEnumerator : EnumUsingArray<IDebugProcess2, K_ListedProcess, IEnumDebugProcesses2>, IEnumDebugProcesses2
    {
        int IEnumDebugProcesses2.Next(uint arraySize, IDebugProcess2[] returnArray, ref uint numReturned) { return Next( arraySize, returnArray, ref numReturned ); }
        int IEnumDebugProcesses2.Skip(uint amount) { return this.Skip( amount ); }
        int IEnumDebugProcesses2.Reset() { return this.Reset(); }
        int IEnumDebugProcesses2.Clone(out IEnumDebugProcesses2 enumerator) { return this.Clone( out enumerator ); }
        int IEnumDebugProcesses2.GetCount(out uint processCount) { return this.GetCount( out processCount ); }
    } /* class ProcessListEnumerator */
} /* class ProcessListHost */
