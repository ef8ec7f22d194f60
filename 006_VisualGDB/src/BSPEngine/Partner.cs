using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBProjectHelpers;
using VisualGDBUtils;
using VisualGDBUtils.Connections.Linux;
using VisualGDBUtils.Paths;

namespace BSPEngine
{
}
