/// <summary>
/// Holds the units that are attached for debugging.
/// </summary>
public interface IUnitContainer
{
}
