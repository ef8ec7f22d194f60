/// <summary>
/// Adds property page providers to a sink: one method adds the path mapping provider, the other the
/// two GDB page stubs.
/// </summary>
internal class SubsystemRegistrar
{
    public static void RegisterPathMapping(IDataSink sink)
    {
        sink.Add(new PathMappingPage.PathMappingPageProvider());
    }

    public static void RegisterGdbPages(IDataSink sink)
    {
        sink.Add(new VisualGDB.Common_GUI.WPF.Property_pages.AdvancedGDBSettingsPage.Stub());
        sink.Add(new VisualGDB.Common_GUI.WPF.Property_pages.AdditionalGDBCommandsPage.Stub());
    }
}
