using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Connections;
using VisualGDB.Connections.Subsystems;
using VisualGDB.LinuxKernel;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using VisualGDB.Utils;
using WinSCP;
using static VisualGDB.Connections.Subsystems.RemoteFileSystem;

namespace BSPEngine
{
}
