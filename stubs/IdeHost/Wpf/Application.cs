// Stands for WPF's Application class (PresentationFramework), which Mono lacks. The example IDE
// host is not a WPF application, so there is no current application: the IDE SDK's thread helper
// then takes the dispatcher of the thread that the host marks as the IDE's main thread.
using System.Windows.Threading;

namespace System.Windows
{
    public class Application : DispatcherObject
    {
        public static Application Current => null;
    }
}
