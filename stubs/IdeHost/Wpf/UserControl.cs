// Stands for the base classes of WPF's controls and windows (PresentationFramework's
// FrameworkElement, Control, ContentControl, UserControl and Window), which Mono lacks, so that the
// package's control classes can be loaded in the example IDE host; nothing is shown there.
namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
    }

    public class Window : Controls.ContentControl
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
