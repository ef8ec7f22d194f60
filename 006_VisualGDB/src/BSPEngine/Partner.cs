using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBProjectHelpers;
using VisualGDB.Utils;
using VisualGDB.Utils.Connections.Linux;
using VisualGDB.Utils.Paths;

namespace BSPEngine
{
}
