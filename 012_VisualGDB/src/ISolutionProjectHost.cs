/// <summary>
/// A project hierarchy that belongs to the add-in and is hosted in the IDE's solution.
/// </summary>
public interface ISolutionProjectHost
{
}
