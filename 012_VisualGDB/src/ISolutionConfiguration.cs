/// <summary>
/// A configuration of the solution (name and platform).
/// </summary>
public interface ISolutionConfiguration
{
}
