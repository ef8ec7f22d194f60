using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.LinuxKernel;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using VisualGDB.Utils;

namespace BSPEngine
{
}
