/// <summary>
/// Creates and wraps the IDE's C++ projects for the project wizards.
/// </summary>
public interface IVCProjectWrapperFactory
{
}
