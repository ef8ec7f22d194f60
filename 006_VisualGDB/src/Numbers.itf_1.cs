public partial class Numbers
{
	public abstract partial class ReportRecord
	{
		public class NumericValue : NumericRecord
		{
			/// <summary>
			/// The stored number is returned unchanged as a double.
			/// </summary>
			public override double TextValue
			{
				get
				{
					return c;
				}
			}

			public override string NumericValue2
			{
				get
				{
					// Formatting follows the current culture, because no format provider is
					// passed.
					return c.ToString();
				}
			}

			public NumericValue()
			{
			}
		}
	}
}
