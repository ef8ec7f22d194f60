// Namespaces under MeldeTia that files import but take no type from yet; they only need to
// exist for those imports to resolve.
namespace MeldeTia.ANSI
{
}

namespace MeldeTia.API.Errors
{
}

namespace MeldeTia.Algorithms
{
}

namespace MeldeTia.Caching
{
}

namespace MeldeTia.CompilationFlags
{
}

namespace MeldeTia.Controls
{
}

namespace MeldeTia.EventAnalysis
{
}

namespace MeldeTia.Extensions
{
}

namespace MeldeTia.IO
{
}

namespace MeldeTia.Interfaces
{
}

namespace MeldeTia.Logic
{
}

namespace MeldeTia.MVVM
{
}

namespace MeldeTia.Serialization
{
}

namespace MeldeTia.Templates
{
}

namespace MeldeTia.Threading
{
}

namespace MeldeTia.Tools.IncludeParser
{
}

namespace MeldeTia.Tools.Interaction
{
}

namespace MeldeTia.Tools.Serialization
{
}

namespace MeldeTia.Tools.Streams
{
}

namespace MeldeTia.ToonStrudel
{
}

namespace MeldeTia.VisualStudioTasks
{
}

namespace MeldeTia.WPF
{
}

namespace MeldeTia.Window
{
}
