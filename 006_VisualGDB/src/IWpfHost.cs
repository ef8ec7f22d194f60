/// <summary>
/// A property page that exposes its content as a WPF element.
/// </summary>
internal interface IWpfHost : IPropertyPage
{
    System.Windows.UIElement WPFControl
    {
        get;
    }
}
