/// <summary>
/// Decides for each stop record whether it is delivered, by the boolean Deliver returns.
/// </summary>
public interface IFilterMatcher
{
	bool Deliver(StopRecord record);
}
