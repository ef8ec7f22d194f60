using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Utils;

namespace BSPEngine
{
}
