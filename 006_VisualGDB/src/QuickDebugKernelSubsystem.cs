/*
 * Registers the quick-debug kernel subsystem by ID and resolves a project's KernelProjectConfig
 * into a QuickDebugKernelBuildSubsystem, throwing for any other settings type. Convert ignores its
 * input and returns default settings.
 */
using System;

internal class QuickDebugKernelSubsystem : IRequestHandler, IValueConverter2
{
    public const string QuickDebugSubsystemId = "com.visualgdb.build.linux.kernel.quickdebug";

    public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
    {
        var set = project.ProjectConfiguration.Build as KernelProjectConfig;
        if (set == null)
            throw new Exception("Invalid VisualKernel settings - expected " + typeof(KernelProjectConfig).Name);

        return new QuickDebugKernelBuildSubsystem(set);
    }

    public string Name => QuickDebugSubsystemId;

    public Type[] SupportedTypes => new[] { typeof(KernelProjectConfig) };

    public Type TargetType => null;

    public object Convert(object propertyBag)
    {
        return new KernelProjectConfig();
    }
}
