namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// Describes one reference a traced data view needs (for example the element count of a
	/// dynamic array): whether it names another scalar item or a constant, and its prompt.
	/// </summary>
	public abstract class TraceableDataItemReferenceDescriptor
	{
		public readonly string Name;

		protected TraceableDataItemReferenceDescriptor(string name)
		{
			Name = name;
		}

		public override string ToString() => Name;

		/// <summary>
		/// The reference names a scalar variable or field (or holds a number) whose traced value is
		/// used.
		/// </summary>
		public class ScalarItem : TraceableDataItemReferenceDescriptor
		{
			public ScalarItem(string name)
				: base(name)
			{
			}
		}

		/// <summary>
		/// The reference is a number typed in by the user; it starts at DefaultValue.
		/// </summary>
		public class Constant : TraceableDataItemReferenceDescriptor
		{
			public readonly long DefaultValue;

			public Constant(string name, long defaultValue)
				: base(name)
			{
				DefaultValue = defaultValue;
			}
		}
	}
}
