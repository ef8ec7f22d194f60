// Stands for the base classes of WPF's visual elements (PresentationCore's Visual and UIElement),
// which Mono lacks, so that the package's control classes can be loaded in the example IDE host;
// no control is shown there.
using System.Windows.Threading;

namespace System.Windows.Media
{
    public abstract class Visual : DependencyObject
    {
    }
}

namespace System.Windows
{
    public class UIElement : Media.Visual
    {
    }
}
