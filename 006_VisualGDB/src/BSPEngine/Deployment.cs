using BSPEngine;
using VisualGDB;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDB.Utils;
using VisualGDB.Utils.Paths;

namespace BSPEngine
{
}
