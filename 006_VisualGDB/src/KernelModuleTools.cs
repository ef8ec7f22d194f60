/*
 * Names the module load and unload commands and finds where a tool lives on the target.
 */
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Connections.DeploymentSubsystems.Linux.AutoDetect;
using VisualGDB.Connections.DeploymentSubsystems.Linux.Core;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDB.Utils;
using VisualGDB.Utils.buildLogging.impl;
using VisualGDB.Utils.ExternalTools;
using VisualGDB.Utils.Global_settings;

class KernelModuleTools
{
    public const string InsmodCommand = "insmod";
    public const string RmmodCommand = "rmmod";

    /// <summary>
    /// Uses the bare name when the target reports it available. Otherwise it uses /sbin/name if
    /// test -f finds it there, and falls back to the bare name when neither check succeeds.
    /// </summary>
    internal static string ResolveToolPath(TargetController controller, string name)
    {
        if (controller.IsCommandAvailable(name) == true)
            return name;
        else if (controller.Succeeds("test", "-f /sbin/" + name, null, null, null, -1))
            return "/sbin/" + name;
        else
            return name;
    }
}
