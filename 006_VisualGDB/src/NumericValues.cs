public partial class NumericValues
{
	public abstract partial class NumericValue
	{
		public partial class DoubleValue : NumericValueBase
		{
			// The stored number
			public double b;

			/// <summary>
			/// Number and Text both read the same stored field; Text uses the current culture's
			/// formatting.
			/// </summary>
			public override double Number => b;

			public override string Text => b.ToString();

			public DoubleValue()
			{
			}
		}

		public partial class ConstantValue : NumericValueBase
		{
			// The constant's value
			public double gez;

			public override double Number => gez;

			public override string Text => gez.ToString();

			public ConstantValue()
			{
			}
		}

		public partial class ComputedValue : NumericValueBase
		{
			// The last computed result
			public double a;

			public override double Number => a;

			public override string Text => a.ToString();

			public ComputedValue()
			{
			}
		}
	}
}
