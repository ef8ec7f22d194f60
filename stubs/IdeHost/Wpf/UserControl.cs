// Stands for the base classes of WPF's controls (PresentationFramework's FrameworkElement, Control,
// ContentControl and UserControl), which Mono lacks, so that the package's control classes can be
// loaded in the example IDE host; no control is shown there.
namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
    }

    public class UserControl : ContentControl
    {
    }
}
