public partial class NumericValues
{
	public abstract partial class NumericValue
	{
		public partial class DoubleValue : NumericValueBase
		{
			// The stored number
			public double Value;

			/// <summary>
			/// Number and Text both read the public Value field, so a change to it shows on the
			/// next access.
			/// </summary>
			public override double Number => Value;

			/// <summary>
			/// Uses the default double formatting of the current culture.
			/// </summary>
			public override string Text => Value.ToString();

			public DoubleValue()
			{
			}
		}

		public partial class ConstantValue : NumericValueBase
		{
			// The constant's value
			public double Value;

			public override double Number => Value;

			public override string Text => Value.ToString();

			public ConstantValue()
			{
			}
		}

		public partial class ComputedValue : NumericValueBase
		{
			// The last computed result
			public double Value;

			/// <summary>
			/// Reports whatever was last stored; nothing here recomputes it.
			/// </summary>
			public override double Number => Value;

			public override string Text => Value.ToString();

			public ComputedValue()
			{
			}
		}
	}
}
