/*
 * Adds lazy element creation to the growable array: the factory builds a slot's value only while
 * that slot holds null.
 */
using System;
using MeldeTia.Collections;

public class LazyCompactArray<Ty> : CompactArray<Ty> where Ty : class
{
	public LazyCompactArray(int initialAllocatedSize = 1024, int incrementMultiplier = 4, int incrementDivider = 3) : base(initialAllocatedSize, incrementMultiplier, incrementDivider) { }

	public Ty GetOrCreate(int index, Func<int, Ty> factory)
	{
		ProvideSlot(index);
		if (_Data[index] == null)
			_Data[index] = factory(index);
		return _Data[index];
	}
}
