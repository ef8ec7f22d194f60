// The namespace that callers import as "VisualGDB.Utils"; the files that spelled it
// "VisualGDB.Utils" now import it under this name. Its callers take no type from it yet, so it
// only needs to exist.
namespace VisualGDB.Utils
{
}

// Sub-namespaces and other "Utils" namespaces that files import but take no type from: the
// importing files use none of their names, so they only need to exist.
namespace VisualGDB.Utils.ActionsLog
{
}

namespace VisualGDB.Utils.CallWrappers
{
}

namespace VisualGDB.Utils.Connections.Linux
{
}

namespace VisualGDB.Utils.DebuggerCore.Gdb.MIParsing
{
}

namespace VisualGDB.Utils.ExternalTools
{
}

namespace VisualGDB.Utils.Global_settings
{
}

namespace VisualGDB.Utils.Paths
{
}

namespace VisualGDB.Utils.buildLogging.impl
{
}

namespace VisualGDB.Core.Utils
{
}

namespace VisualGDB.LinuxKernel.Utils
{
}

namespace GalleRio.Utils
{
}
