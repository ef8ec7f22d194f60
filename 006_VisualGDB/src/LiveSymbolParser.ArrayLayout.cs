public partial class LiveSymbolParser
{
	/// <summary>
	/// How one dimension of a (possibly multi-dimensional) array is laid out: for int x[3][4],
	/// dimension 0 has a = 3 elements of b = 16 bytes each (the int[4] rows), type name
	/// "int[3][4]", and dimension 1 has 4 elements of 4 bytes, type name "int[4]".
	/// </summary>
	public class ArrayLayout
	{
		/// <summary>The number of elements at this dimension.</summary>
		public readonly int a;
		/// <summary>The size of one element at this dimension, in bytes (0 when the element size is unknown).</summary>
		public readonly int b;
		/// <summary>The dimension this layout describes (0 is the outermost).</summary>
		public readonly int c;
		/// <summary>The type name of the (sub)array at this dimension.</summary>
		public readonly string d;
		/// <summary>The dimension the array was first shown at, passed on to the inner layouts.</summary>
		public readonly int f;

		ArrayLayout(int count, int stride, int requestedDimension, string typeName, int dimension)
		{
			a = count;
			b = stride;
			c = requestedDimension;
			d = typeName;
			f = dimension;
		}

		/// <summary>The layout of dimension <paramref name="requestedDimension"/> of the array.</summary>
		public static ArrayLayout e(TypeDescriptor.ArrayType array, TypeDescriptor elementType, int dimension, int requestedDimension)
		{
			int dimensions = array.a.Count;
			int elementSize = elementType?.f_2() ?? 0;
			long stride = elementSize;
			var suffix = new System.Text.StringBuilder();
			for (int i = dimensions - 1; i > requestedDimension; i--)
				stride *= array.e(i).f;
			for (int i = requestedDimension; i < dimensions; i++)
				suffix.Append("[").Append(array.e(i).f).Append("]");
			int count = requestedDimension < dimensions ? array.e(requestedDimension).f : 0;
			string typeName = (elementType?.k ?? "?") + suffix;
			return new ArrayLayout(count, (int)System.Math.Min(int.MaxValue, stride), requestedDimension, typeName, dimension);
		}

		public override string ToString() => d;
	}
}
