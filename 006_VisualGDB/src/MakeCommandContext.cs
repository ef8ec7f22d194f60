/// <summary>
/// What a kernel module's make command line is made for: the build context whose host runs it,
/// whether it cleans instead of building the modules, and the verbosity asked for this run.
/// </summary>
internal class MakeCommandContext
{
    public ProjectContext4 BuildContext;

    public bool IsCleanOperation;

    /// <summary>
    /// True or false asks for verbose make output or none for this run only; null keeps the
    /// module's setting.
    /// </summary>
    public bool? VerboseBuild;
}
