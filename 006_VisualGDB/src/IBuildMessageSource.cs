/// <summary>
/// Exposes its build message regex set, handles output providers and registers symbol resolvers.
/// </summary>
internal interface IBuildMessageSource
{
    VisualGDB.Backend.RegularExpressionCollection.BuildMessageRegexes Regexes
    {
        get;
    }
    void Handle(IOutputProvider provider);
    void Register(ISymbolResolver resolver);
}
