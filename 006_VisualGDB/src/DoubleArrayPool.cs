using System.Collections.Generic;
using System;

sealed class DoubleArrayPool {
	public static readonly DoubleArrayPool Shared = new DoubleArrayPool(17, 31, 1024);

	int minLog, maxLog, maxCount;

	Stack<WeakReference>[] buckets;

	DoubleArrayPool(int minLog, int maxLog, int maxCount) {
		this.minLog = minLog;
		this.maxLog = maxLog;
		this.maxCount = maxCount;

		buckets = new Stack<WeakReference>[maxLog - minLog + 1];

		for (int i = 0; i < buckets.Length; i++)
			buckets[i] = new Stack<WeakReference>();
	}

	/// <summary>
	/// Buckets group lengths by their floor log2; renting looks in the bucket of the rounded-up log2,
	/// so a pooled array can be longer than asked but never shorter.
	/// </summary>
	public double[] Rent(uint length) {
		int i = BitOperations.CeilingLog2(length);
	
		if (i >= minLog && i <= maxLog) {
			var st = buckets[i - minLog];

			while (st.Count > 0) {
				WeakReference wr;

				lock (st){
					if (st.Count > 0)
						wr = st.Pop();
					else
						break;
				}
				
				// Target is read before IsAlive, so ret already holds the array once it tests
				// alive.
				var ret = (double[]) wr.Target;
				
				if (wr.IsAlive)
					return ret;
			}
		}

		return new double[(int) length];
	}

	public void Return(double[] array) {
		int i = BitOperations.Log2Floor((uint) array.Length);

		if (i >= minLog && i <= maxLog) {
			var st = buckets[i - minLog];

			if (st.Count <= maxCount) {
				lock (st)
					if (st.Count <= maxCount)
						st.Push(new WeakReference(array));
			}
		}
	}
}
