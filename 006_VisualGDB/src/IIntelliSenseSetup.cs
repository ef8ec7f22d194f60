/// <summary>
/// The IntelliSense set-up of a project: what the engine needs to parse its sources.
/// </summary>
public interface IIntelliSenseSetup
{
}
