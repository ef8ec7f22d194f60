public static partial class ArgumentModel
{
	/// <summary>
	/// A value of a settings statement as the property editors see it; the interfaces derived from
	/// it say what kind of value it is (a single value, a list, a flag, a set of commands).
	/// </summary>
	public interface IListValues
	{
	}
}
