/// <summary>
/// Prioritized factory that builds an argument parser from a name and a build context.
/// </summary>
internal interface IOutputProvider
{
    int Priority
    {
        get;
    }

    IArgumentParser Build(string name, BuildContext context);
}
