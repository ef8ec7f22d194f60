/// <summary>
/// Debug settings provider that also resolves trace debug parameters from a context.
/// </summary>
internal interface IDebugParamProvider : IDebugSettingsProvider, IAddressResolver2, IValueConverter2
{
    VisualGDB.GDBSessionLaunchOptions.TraceDebugParameters ResolveParameters(object context);
}
