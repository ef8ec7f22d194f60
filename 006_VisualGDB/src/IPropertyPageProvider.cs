/// <summary>
/// A build subsystem that hands its Android part to the project context.
/// </summary>
internal interface IPropertyPageProvider
{
    AndroidExtension GetAndroidExtension();
}
