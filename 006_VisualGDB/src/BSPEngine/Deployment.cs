using BSPEngine;
using VisualGDB;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDBUtils;
using VisualGDBUtils.Paths;

namespace BSPEngine
{
}
