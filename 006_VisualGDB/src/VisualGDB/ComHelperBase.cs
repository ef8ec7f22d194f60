/*
 * Provides COM-visible building blocks for enumeration objects in the style of the COM IEnumXxx
 * interfaces. Their Next, Skip, Reset and, where present, Clone and GetCount methods return
 * HRESULT values as ints. One wrapper walks any IEnumerable, one walks an array by index, and one
 * yields a single object once. Each keeps its own cursor, so the Clone methods copy the cursor
 * along with the data.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VisualGDB
{
    [ComVisible(true)]
    public partial class ComHelperBase
    {
        /// <summary>
        /// S_OK and S_FALSE; Next and Skip return S_FALSE when nothing more was available.
        /// </summary>
        internal const int ResultOk = 0;
        internal const int ResultFalse = 1;

        /// <summary>
        /// E_NOTIMPL and E_FAIL; unchecked lets these high-bit HRESULT values be stored in an int.
        /// </summary>
        internal const int ResultNotImplemented = unchecked((int)0x80004001);
        internal const int ResultFail = unchecked((int)0x80004005);

        /// <summary>
        /// Wraps an IEnumerable <<_ObjType>> and implements T[] enumeration interfaces based on it
        /// </summary>
        /// <typeparam name="_ObjIface">VS enumeration interface to support</typeparam>
        /// <typeparam name="_ObjType">Specific object type returned by the enumerable object</typeparam>
        public class ComEnumerator<_ObjIface, _ObjType> where _ObjType : _ObjIface
        {
            IEnumerable<_ObjType> _InputEnumerable;
            /// <summary>
            /// Always positioned on the next item to hand out, because Reset advances once right
            /// after getting the enumerator.
            /// </summary>
            IEnumerator<_ObjType> _CurrentEnumerator;

            public ComEnumerator(IEnumerable<_ObjType> enumerable)
            {
                _InputEnumerable = enumerable;
                Reset();
            }

            public int Next(uint celt, _ObjIface[] rgelt, ref uint actual)
            {
                actual = 0;
                for (uint i = 0; i < celt; i++)
                {
                    // A null element is treated as the end, so items after it are never returned.
                    if (_CurrentEnumerator.Current == null) break;
                    rgelt[i] = _CurrentEnumerator.Current;
                    actual++;
                    if (!_CurrentEnumerator.MoveNext())
                        break;
                }

                // S_OK whenever at least one item was copied, even if fewer than celt. For [a, b,
                // c], Next(2) gives a and b and leaves c current; Next(5) then gives only c, with
                // actual 1.
                return actual > 0 ? ResultOk : ResultFalse;
            }

            /// <summary>
            /// Asks the source for a new enumerator, so a lazily computed sequence is evaluated
            /// again.
            /// </summary>
            public int Reset()
            { _CurrentEnumerator = _InputEnumerable.GetEnumerator(); _CurrentEnumerator.MoveNext(); return ResultOk; }

            public int Skip(uint celt)
            {
                // With a current, Skip(1) makes b current; running off the end returns S_FALSE.
                for (uint i = 0; i < celt; i++)
                    if (!_CurrentEnumerator.MoveNext())
                        return ResultFalse;
                return ResultOk;
            }
        }

        /// <summary>
        /// Implements a T[] enumeration interface wrapping the specified array
        /// </summary>
        /// <typeparam name="_ObjIface">VS enumeration interface to support</typeparam>
        /// <typeparam name="_ObjType">Specific object type stored in the enumerator array</typeparam>
        /// <typeparam name="_ClonedIface">Alternative enumeration interface that Clone needs to return as well</typeparam>
        public class ComArrayEnumerator<_ObjIface, _ObjType, _ClonedIface> where _ObjType : _ObjIface where _ClonedIface: class
        {
            /// <summary>
            /// Must be assigned before use, since Next reads its Length.
            /// </summary>
            public _ObjType[] items;

            private int Pos = 0;

            public int Next(uint celt, _ObjIface[] rgelt, ref uint actual)
            {
                actual = 0;
                for (uint i = 0; i < celt; i++)
                {
                    if (Pos >= items.Length) break;
                    rgelt[i] = items[Pos++];
                    actual++;
                }

                return actual > 0 ? ResultOk : ResultFalse;
            }

            public int Reset()
            { Pos = 0; return ResultOk; }

            /// <summary>
            /// Not bounds-checked; moving past the end makes later Next calls return S_FALSE.
            /// </summary>
            public int Skip(uint celt)
            { Pos += (int)celt; return ResultOk; }

            /// <summary>
            /// Array.Clone copies the array shallowly, so both enumerators share the elements but
            /// keep separate positions; as yields null if this type does not implement
            /// _ClonedIface.
            /// </summary>
            public int Clone(out _ClonedIface ppenum)
            { ppenum = new ComArrayEnumerator<_ObjIface, _ObjType, _ClonedIface>() { items = (_ObjType[])items.Clone(), Pos = Pos } as _ClonedIface; return ResultOk; }

            /// <summary>
            /// Reports the total length, not the items remaining after Pos.
            /// </summary>
            public int GetCount(out uint pceltCount)
            { pceltCount = (uint)items.Length; return ResultOk; }
        }

        /// <summary>
        /// Wraps a single object as a T[] enumeration
        /// </summary>
        /// <typeparam name="_ObjIface">Enumerated interface</typeparam>
        /// <typeparam name="_ClonedInterface">Interface returned by the Clone method</typeparam>
        public class ComSingleEnumerator<_ObjIface, _ClonedInterface> where _ObjIface : class where _ClonedInterface : class
        {
            /// <summary>
            /// True once the item has been returned or skipped; only Reset clears it.
            /// </summary>
            bool Skipped;
            public _ObjIface singleItem;

            public int Next(uint celt, _ObjIface[] rgelt, ref uint actual)
            {
                // A celt of 0 returns S_FALSE without consuming the item.
                if (Skipped || celt == 0)
                {
                    actual = 0;
                    return ResultFalse;
                }

                actual = 1;
                Skipped = true;
                rgelt[0] = singleItem;
                return ResultOk;
            }

            public int Reset()
            { Skipped = false; return ResultOk; }

            public int Skip(uint celt)
            {
                // Any celt, even 0, consumes the item.
                if (Skipped) return ResultFalse;
                Skipped = true;
                return ResultOk;
            }

            public int Clone(out _ClonedInterface ppenum)
            { ppenum = new ComSingleEnumerator<_ObjIface, _ClonedInterface>() { singleItem = singleItem, Skipped = Skipped } as _ClonedInterface; return ResultOk; }

            /// <summary>
            /// Always 1, even after the item has been consumed.
            /// </summary>
            public int GetCount(out uint pceltCount)
            { pceltCount = 1; return ResultOk; }
        }
    }
}
