public partial class Numbers
{
	public abstract partial class ReportRecord
	{
		public class NumericValue : NumericRecord
		{
			public uint Value;

			/// <summary>
			/// Widens the unsigned value to a double; every uint fits exactly, e.g. 4294967295
			/// gives 4294967295.0.
			/// </summary>
			public override double NumericValue2
			{
				get
				{
					return Value;
				}
			}

			public override string TextValue
			{
				get
				{
					return Value.ToString();
				}
			}

			public NumericValue()
			{
			}
		}
	}
}
