/*
 * Registers the GNU Make kernel build subsystem under a fixed type ID and turns a project's build
 * settings into a CustomKernelBuilder. Resolve accepts only
 * CustomLinuxKernelBuildSubsystemSettings and throws for any other settings type. Convert ignores
 * its input and returns default settings; the makefile updater and settings factory both return
 * null.
 */
using System;
using GalleRio;
using VisualGDB.Backend.Subsystems;
using VisualGDB.LinuxKernel.Subsystems;

internal class GnuMakeKernelSubsystem : IRequestHandler, IValueConverter2, IBuildSettingsProvider
{
    /// <summary>
    /// Equals the XmlType name on CustomLinuxKernelBuildSubsystemSettings, which links serialized
    /// settings to this subsystem.
    /// </summary>
    public const string SubsystemTypeId = "com.visualgdb.build.linux.kernel.custom_kernel";

    public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
    {
        var set = project.ProjectConfiguration.Build as CustomLinuxKernelBuildSubsystemSettings;
        if (set == null)
            throw new Exception("Invalid VisualKernel settings - expected " + typeof(CustomLinuxKernelBuildSubsystemSettings).Name);

        // The builder throws too unless the session is a LinuxKernelProjectSubsystem.
        return new CustomKernelBuilder(set, session);
    }

    public string Name => SubsystemTypeId;

    public Type[] SupportedTypes => new[] { typeof(CustomLinuxKernelBuildSubsystemSettings) };

    public Type TargetType => null;

    public object Convert(object propertyBag)
    {
        // The property bag is not read; callers always get a new object with the field defaults.
        return new CustomLinuxKernelBuildSubsystemSettings();
    }

    public MakeProject GetMakefileUpdater(IVCProject project, string subsystemPrefix, string config, ProjectTargetType targetType, string makeFilePath = "Makefile")
    {
        return null;
    }

    public BuildSubsystemSettingsBase CreateSettings(ProjectContext3 context, IProjectConfiguration configuration, IMakeConfiguration makeConfiguration)
    {
        return null;
    }

    public string Key
    {
        get
        {
            return "VisualKernel will build your kernel using GNU Make.";
        }
    }

    public override string ToString()
    {
        return "Linux Kernel Project (GNU Make)";
    }
}
