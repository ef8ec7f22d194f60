/*
 * Exposes two component settings in the property grid: include directories and linker flags that
 * carry over to projects that include the component. Both properties read from the container
 * passed to the constructor on every access, keyed by setting kind, so nothing is cached here.
 */
using VisualGDB.LinuxKernel.AdvancedProjectSubsystem;
using static VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
    class ExportedPublic : TargetSettingsObject
    {
        ProjectSettingsContainer _Container;
        public ExportedPublic(ProjectSettingsContainer container) : base(container) { _Container = container; }

        [PropertyDescription("Additional Include Directories", "Specifies include directories that will apply for all components when this component is included in the project.")]
        public CompilerOption IncludeDirectories => _Container.Get(SettingKeys.SettingKind.IncludeDirectories);

        [PropertyDescription("Additional LDFLAGS", "Specifies LDFLAGS for the final ELF file that references this component.")]
        public CompilerOption LinkerFlags => _Container.Get(SettingKeys.SettingKind.LinkerFlags);
    }
}
