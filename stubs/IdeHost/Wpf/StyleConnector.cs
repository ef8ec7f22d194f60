// Stands for WPF's IStyleConnector (PresentationFramework), which Mono lacks: the classes that the
// XAML compiler writes for the package's controls implement it, so that those classes can be
// loaded in the example IDE host; no style is connected there.
namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
    }
}
