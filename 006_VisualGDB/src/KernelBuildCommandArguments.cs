/// <summary>
/// What a kernel builder's build command line is made for: the project context whose host runs
/// it, whether it cleans instead of building, and the parts of the usual command that are left
/// out for this run.
/// </summary>
internal class KernelBuildCommandArguments
{
    public ProjectContext4 Context;

    public bool Clean;

    /// <summary>
    /// Leaves out the -j option, e.g. when install targets run in the same make call.
    /// </summary>
    public bool SkipParallel;

    /// <summary>
    /// Builds the make command even where the settings give a build or clean command of their own.
    /// </summary>
    public bool SkipCustomOverrides;

    /// <summary>
    /// True or false asks for verbose make output or none for this run only; null keeps the
    /// project's setting.
    /// </summary>
    public bool? VerboseMake;
}
