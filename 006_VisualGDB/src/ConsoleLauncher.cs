/// <summary>
/// Registry of the managed virtual machines the host can start and connect to. The machine
/// providers are not part of the build yet; the host keeps one shared instance of it.
/// </summary>
internal class ConsoleLauncher
{
}
