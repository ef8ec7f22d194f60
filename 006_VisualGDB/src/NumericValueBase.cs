public partial class NumericValues
{
	public abstract partial class NumericValue
	{
		/// <summary>
		/// Base of the kinds of numeric values (stored, constant, computed): each gives its number
		/// and the text it shows for it.
		/// </summary>
		public abstract class NumericValueBase : NumericValue
		{
			public abstract double Number { get; }

			public abstract string Text { get; }

			public override string ToString() => Text;
		}
	}
}
