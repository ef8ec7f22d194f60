/*
 * A growable array whose logical Length is tracked apart from its allocated buffer. ProvideSlot is
 * the single growth path: Add, AddRange and the lazy subclass all call it, and it raises Length to
 * cover any index it hands out. The indexer and the raw buffer check only the buffer's bounds,
 * while TryGet and enumeration stop at Length.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MeldeTia.Collections
{
	public class CompactArray<Ty> : IEnumerable<Ty>
	{
		protected Ty[] _Data;
		protected int _Length;
		int _IncrementMultiplier;
		int _IncrementDivider;

		public ref Ty this[int index]
		{
			get { return ref _Data[index]; }
		}

		public int Length
		{
			get { return _Length; }
		}

		public CompactArray(int initialAllocatedSize = 1024, int incrementMultiplier = 4, int incrementDivider = 3)
		{
			if (initialAllocatedSize > 0)
				_Data = new Ty[initialAllocatedSize];
			_IncrementMultiplier = incrementMultiplier;
			_IncrementDivider = incrementDivider;
			if (incrementDivider == 0)
				throw new DivideByZeroException();
		}

		public ref Ty ProvideSlot(int index)
		{
			if (_Data == null || index >= _Data.Length)
			{
				// The new size is the larger of index+1 and the old size times multiplier over
				// divider. With the defaults, touching index 1024 of a 1024 buffer gives max(1025,
				// 4096/3 = 1365) = 1365.
				int newSize = Math.Max(index + 1, (_Data?.Length ?? 0) * _IncrementMultiplier / _IncrementDivider);
				Array.Resize(ref _Data, newSize);
			}
			_Length = Math.Max(_Length, index + 1);
			return ref _Data[index];
		}

		public int Add(Ty obj)
		{
			int index = _Length;
			ProvideSlot(index) = obj;
			return index;
		}

		public IEnumerator<Ty> GetEnumerator()
		{
			if (_Data != null && _Length > 0)
				for (int i = 0; i < _Length; i++)
					yield return _Data[i];
		}

		public int AddRange(Ty[] data)
		{
			int index = _Length;
			if (data.Length == 0)
				return index;
			// One ProvideSlot call for the last target index grows the buffer once for the whole
			// range, and it also sets Length past the copied block.
			ProvideSlot(index + data.Length - 1);
			for (int i = 0; i < data.Length; i++)
				_Data[index + i] = data[i];
			return index;
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}

		/// <summary>
		/// Array.Resize swaps in a new array on growth, so a buffer returned here goes stale after
		/// the next growth and may be longer than Length.
		/// </summary>
		public Ty[] GetUnderlyingBuffer()
		{
			return _Data;
		}

		public void Sort(IComparer<Ty> comparer, int start = 0, int length = -1)
		{
			if (_Data == null || _Length == 0)
				return;
			if (length < 0)
				length = _Length - start;
			Array.Sort(_Data, start, length, comparer);
		}

		public bool TryGet(int index, out Ty result)
		{
			if (index < 0 || index >= _Length)
			{
				result = default(Ty);
				return false;
			}

			result = _Data[index];
			return true;
		}

		public override string ToString()
		{
			return string.Format("{0}[{1}] ({2} allocated)", typeof(Ty), _Length, _Data?.Length);
		}
	}
}
