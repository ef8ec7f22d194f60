// The IDE's COM enumerators (of documents, of projects) over a list taken when they were asked for.
using System;
using Microsoft.VisualStudio;

namespace IdeHost
{
    public abstract class ArrayEnumerator<T>
    {
        protected readonly T[] _Items;
        protected int _Next;

        protected ArrayEnumerator(T[] items) { _Items = items; }

        public int Next(uint celt, T[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;
            while (pceltFetched < celt && _Next < _Items.Length)
                rgelt[pceltFetched++] = _Items[_Next++];
            return pceltFetched == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Skip(uint celt)
        {
            _Next = (int)Math.Min(_Items.Length, _Next + celt);
            // Here, reaching the end returns S_FALSE even when all celt items were skipped,
            // whereas COM enumerators return S_OK in that case.
            return _Next < _Items.Length ? VSConstants.S_OK : VSConstants.S_FALSE;
        }

        public int Reset()
        {
            _Next = 0;
            return VSConstants.S_OK;
        }
    }
}
