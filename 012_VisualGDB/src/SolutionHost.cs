/// <summary>
/// The solution as the add-in's tool windows see it.
/// </summary>
public interface SolutionHost
{
}
