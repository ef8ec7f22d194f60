/// <summary>
/// A tree node that stands for a board's boot or start-up part.
/// </summary>
public interface IBootItem
{
}
