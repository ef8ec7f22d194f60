/*
 * Builds pinned live-watch variables for enum and array types. An array variable stands for one
 * dimension of a possibly multidimensional array. LookupChildren yields one child per index of
 * that dimension, each at Address + index * Sizeof. At the last dimension these are plain element
 * variables; otherwise they are nested array variables for the next dimension. LookupSpecificChild
 * indexes into that same result.
 */
using MeldeTia.Tools;
using System;
using VisualGDBExtensibility.LiveWatch;

public partial class LiveSymbolParser : ILiveSymbolParser, IValueProvider, IDisposable, IVariableContainer
{
	private class EnumPinnedVariable : PinnedVariableBase, IPinnedEnumVariable, IPinnedVariable
	{
		public EnumPinnedVariable(IVariableContainer owner, PinnedVariableExpression expression,
			ulong address, TypeDescriptor.EnumType e, TypeDescriptor.PointerType tm, ChildLabel parameters)
			: base(owner, expression, address, tm, parameters)
		{
			// Null when the enum type's value list is null; otherwise there is one SimpleEnumValue
			// per entry.
			EnumValues = e.b?.ArraySelect(v => new SimpleEnumValue(v.b, v.a));
		}

		public SimpleEnumValue[] EnumValues { get; }
	}


	private class PinnedArrayVariable : PinnedRecordBase, IPinnedVariable
	{
		ModelAccessor array;
		readonly ModelAccessor Constructor;
		readonly int Dimension, RequestedDimension, Sizeof;

		public PinnedArrayVariable(IVariableContainer owner, PinnedVariableExpression expression,
			ulong address, TypeDescriptor.ArrayType array, TypeDescriptor t, ArrayLayout type, ChildLabel parameters)
			: base(owner, address, type.a, expression, type.d, parameters)
		{
			this.array = array.i1();
			Dimension = type.f;
			RequestedDimension = type.c;
			Sizeof = type.b;
			Type = PinnedVariableType.Array;
			// Marked as a string only for a one-dimensional layout at its last requested dimension
			// whose element descriptor is a PointerType.
			if (Dimension == 1 && t is TypeDescriptor.PointerType && RequestedDimension == array.a.Count - 1)
				Subtype = ScalarVariableType.String;
			else
				Subtype = ScalarVariableType.None;

			Constructor = t.i1();
		}

		public PinnedVariableType Type { get; }
		public ScalarVariableType Subtype { get; }

		public override string ToString()
		{
			return Expression.ToString();
		}

		public IPinnedVariable[] LookupChildren(ulong offset)
		{
			var array = this.array.GetItem<TypeDescriptor.ArrayType>();
			var elementType = Constructor.GetItem<TypeDescriptor>();


			var derivedRange = array.e(RequestedDimension);
			var result = new IPinnedVariable[derivedRange.f];


			bool isPlainItems = RequestedDimension >= array.a.Count - 1;
			bool hadAllocFailures = false;

			for (int i = 0; i < result.Length; i++)
			{
				var expr = this.Expression;
				// The doubled braces leave a literal placeholder, so index 2 gives the key
				// "{0}[2]" for Derive.
				var key = $"{{0}}[{i}]";
				var derivedExpr = expr.Derive(key);
				// With Sizeof 12, element 3 starts at Address + 36.
				var derivedAddr = Address + (uint)(i * Sizeof);

				if (isPlainItems)
				{
					result[i] = LiveSymbolParser.v(h, elementType, derivedAddr, derivedExpr, new ChildLabel { c = $"[{i}]" });
				}
				else
					result[i] = new PinnedArrayVariable(h, derivedExpr, derivedAddr, array, elementType, ArrayLayout.e(array, elementType, Dimension, RequestedDimension + 1), new ChildLabel { c = $"[{i}]" });

				if (result[i] == null)
					hadAllocFailures = true;
			}

			// Children that could not be created are dropped, so the result may be shorter than
			// the dimension's count.
			if (hadAllocFailures)
				result = result.WhereNotNullArray();

			return result;
		}

		protected override bool AcceptVisitor(PinnedVariableVisitor list)
		{
			return list.a(Constructor);
		}

		public IPinnedVariable LookupSpecificChild(string name, ulong offset = 0, bool caseSensitive = false)
		{
			// "[3]" trims to "3" and selects the fourth child. Non-numeric names throw, and an
			// index past the end fails on the array access.
			if (!int.TryParse(name.Trim('[', ']'), out var index))
				throw new Exception("Array expressions only support the [<number>] syntax");

			return LookupChildren(offset)[index];
		}
	}
}
