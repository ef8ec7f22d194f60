using System.Runtime.InteropServices;

namespace VisualGDB
{
    public partial class ComHelperBase
    {
        /// <summary>
        /// Enumerates an array (m_Objects) through a VS enumeration interface. A class deriving
        /// from it and declaring the interface gets the interface's methods from here.
        /// </summary>
        /// <typeparam name="_ObjIface">Type the interface hands out</typeparam>
        /// <typeparam name="_ObjType">Type stored in the array</typeparam>
        /// <typeparam name="_EnumIface">The enumeration interface, which Clone returns</typeparam>
        public class Enumerator<_ObjIface, _ObjType, _EnumIface> where _ObjType : _ObjIface where _EnumIface : class
        {
            public _ObjType[] m_Objects;

            /// <summary>The same array, under the name the process lists of the debug ports use.</summary>
            public _ObjType[] processes
            {
                get { return m_Objects; }
                set { m_Objects = value; }
            }

            int m_Position;

            int Count => m_Objects?.Length ?? 0;

            /// <summary>S_FALSE when fewer than celt items were left.</summary>
            public int Next(uint celt, _ObjIface[] rgelt, ref uint pceltFetched)
            {
                uint fetched = 0;
                while (fetched < celt && m_Position < Count)
                    rgelt[fetched++] = m_Objects[m_Position++];
                pceltFetched = fetched;
                return fetched == celt ? ResultOk : ResultFalse;
            }

            /// <summary>S_FALSE when fewer than celt items were left to skip.</summary>
            public int Skip(uint celt)
            {
                int left = Count - m_Position;
                if (celt > left)
                {
                    m_Position = Count;
                    return ResultFalse;
                }
                m_Position += (int)celt;
                return ResultOk;
            }

            public int Reset()
            {
                m_Position = 0;
                return ResultOk;
            }

            /// <summary>A copy of the same enumerator class over the same items, at the same position.</summary>
            public int Clone(out _EnumIface ppEnum)
            {
                ppEnum = MemberwiseClone() as _EnumIface;
                return ppEnum != null ? ResultOk : ResultFail;
            }

            public int GetCount(out uint pcelt)
            {
                pcelt = (uint)Count;
                return ResultOk;
            }
        }

        /// <summary>
        /// Enumerates one object (Item) through a VS enumeration interface; Clone returns a copy of
        /// the same enumerator class.
        /// </summary>
        public class SingleItemEnumerator<_ObjIface, _EnumIface> where _EnumIface : class
        {
            public _ObjIface Item;

            bool m_Done;

            public int Next(uint celt, _ObjIface[] rgelt, ref uint pceltFetched)
            {
                if (m_Done || celt == 0)
                {
                    pceltFetched = 0;
                    return celt == 0 ? ResultOk : ResultFalse;
                }

                rgelt[0] = Item;
                pceltFetched = 1;
                m_Done = true;
                return celt == 1 ? ResultOk : ResultFalse;
            }

            public int Skip(uint celt)
            {
                if (celt == 0)
                    return ResultOk;
                bool wasDone = m_Done;
                m_Done = true;
                return !wasDone && celt == 1 ? ResultOk : ResultFalse;
            }

            public int Reset()
            {
                m_Done = false;
                return ResultOk;
            }

            public int Clone(out _EnumIface ppEnum)
            {
                ppEnum = MemberwiseClone() as _EnumIface;
                return ppEnum != null ? ResultOk : ResultFail;
            }

            public int GetCount(out uint pcelt)
            {
                pcelt = 1;
                return ResultOk;
            }
        }

        /// <summary>The single-object enumerator under the name the program objects use.</summary>
        public class Enumerator<_ObjIface, _EnumIface> : SingleItemEnumerator<_ObjIface, _EnumIface> where _EnumIface : class
        {
        }
    }
}
