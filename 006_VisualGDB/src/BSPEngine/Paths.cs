using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBUtils;

namespace BSPEngine
{
}
