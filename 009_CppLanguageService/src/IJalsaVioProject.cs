/// <summary>
/// The code engine of one project, as the components that only need to know which project's
/// engine something belongs to refer to it.
/// </summary>
public interface IJalsaVioProject
{
}
